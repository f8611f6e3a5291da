using System.Text.Json.Serialization;

namespace UpdaterCore
{
    /// <summary>
    /// 单条更新日志记录
    /// </summary>
    public class ChangeLogInfo
    {
        /// <summary>
        /// 版本号
        /// </summary>
        public int VerId { get; set; }

        /// <summary>
        /// 版本描述
        /// </summary>
        public string? Version { get; set; }

        /// <summary>
        /// 单次更新涉及字节数
        /// </summary>
        public long UpdateBytesSize { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime? UpdateTime { get; set; }

        /// <summary>
        /// 强制更新
        /// </summary>
        public bool ForceUpdate { get; set; }

        /// <summary>
        /// 更新说明内容
        /// </summary>
        public string? Comment { get; set; }

        /// <summary>
        /// Derived from UpdateBytesSize and kept out of JSON.
        /// </summary>
        [JsonIgnore]
        public string SizeString
        {
            get { return UpdaterUtil.GetFileSizeString(UpdateBytesSize); }
        }
    }

    /// <summary>
    /// 完整版本信息
    /// </summary>
    public class ChangeLog : ChangeLogInfo
    {
        /// <summary>
        /// 单次变动详情
        /// </summary>
        public List<DifferenceItem>? ChangeItems { get; set; }
    }

    /// <summary>
    /// 精简版本信息队列
    /// </summary>
    public class ChangeLogSetCompact
    {
        /// <summary>
        /// 累计记录个数
        /// </summary>
        public int TotalVersions { get; set; }

        /// <summary>
        /// 最新版本号 VerId
        /// </summary>
        public int LatestVersionId { get; set; }

        /// <summary>
        /// 总更新字节数
        /// </summary>
        public long UpdateBytesSize { get; set; }

        /// <summary>
        /// 记录列表
        /// </summary>
        public List<ChangeLogInfo> VersionList { get; set; } = new();
    }

    /// <summary>
    /// 完整版本信息队列
    /// </summary>
    public class ChangeLogSet
    {
        /// <summary>
        /// 累计记录个数
        /// </summary>
        public int TotalVersions { get; set; }

        /// <summary>
        /// 最新版本号 VerId
        /// </summary>
        public int LatestVersionId { get; set; }

        /// <summary>
        /// 总更新字节数
        /// </summary>
        public long UpdateBytesSize { get; set; }

        /// <summary>
        /// 记录列表
        /// </summary>
        public List<ChangeLog> VersionList { get; set; } = new();

        /// <summary>
        /// Totals are copied as stored, not recomputed from the list. Entries are the same
        /// ChangeLog instances typed as ChangeLogInfo; System.Text.Json writes list elements by
        /// declared type, so ChangeItems are left out of the compact JSON.
        /// </summary>
        public ChangeLogSetCompact GetCompactVersion()
        {
            var compact = new ChangeLogSetCompact();
            compact.TotalVersions = this.TotalVersions;
            compact.LatestVersionId = this.LatestVersionId;
            compact.UpdateBytesSize = this.UpdateBytesSize;

            // No copies are made: an edit to a compact entry shows in this set too.
            foreach (var item in VersionList)
            {
                compact.VersionList.Add(item);
            }

            return compact;
        }
    }
}
