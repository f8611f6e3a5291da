using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace UpdaterCore
{
    /// <summary>
    /// 配置文件存储，顶层配置，与客户端通用
    /// </summary>
    public class ServerConfig
    {
        /// <summary>
        /// 监听端口
        /// </summary>
        public int ListenPort { get; set; }

        /// <summary>
        /// 客户端的主题
        /// </summary>
        public string? ClientTheme { get; set; }

        /// <summary>
        /// 客户端强调主题颜色
        /// </summary>
        public string? ClientAccentColor { get; set; }

        /// <summary>
        /// 窗口大标题
        /// </summary>
        public string? ClientTitle { get; set; }

        /// <summary>
        /// 或许，可能，是不是自动启动一波
        /// </summary>
        public bool AutoLaunch { get; set; }

        /// <summary>
        /// 是否启动时检查是否有新的更新
        /// </summary>
        public bool AutoUpdate { get; set; }

        /// <summary>
        /// 启动游戏后是否关闭客户端
        /// </summary>
        public bool ExitAfterLaunch { get; set; }

        /// <summary>
        /// 启动的游戏位于 Data 目录的相对路径
        /// </summary>
        public string? LaunchPath { get; set; }

        /// <summary>
        /// 剩余磁盘空间不足提示，单位 GB
        /// </summary>
        public int ClientMinFreeSizeInGB { get; set; }

        /// <summary>
        /// 关于列表
        /// </summary>
        public List<ProductAboutLink>? AboutList { get; set; }

        /// <summary>
        /// 自定义CDN目录，按需要实现
        /// </summary>
        public string? CdnDir { get; set; }
    }

    /// <summary>
    /// 系统状态，与客户端通用
    /// </summary>
    public class ServerStatus
    {
        /// <summary>
        /// 监听端口
        /// </summary>
        public int ListenPort { get; set; }

        /// <summary>
        /// 总空间
        /// </summary>
        public long TotalSize { get; set; }

        /// <summary>
        /// 剩余空间
        /// </summary>
        public long FreeSize { get; set; }

        /// <summary>
        /// Storage 空间
        /// </summary>
        public long StorageSize { get; set; }

        /// <summary>
        /// Data 已使用空间百分比（使用空间 / 总空间）
        /// </summary>
        public int UsedSpacePercent { get; set; }

        /// <summary>
        /// 历史记录个数
        /// </summary>
        public int VersionCount { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public string? Status { get; set; }

        /// <summary>
        /// 状态颜色
        /// </summary>
        public string? StatusColor { get; set; }

        /// <summary>
        /// 状态时间
        /// </summary>
        public DateTime? StatusTime { get; set; }

        /// <summary>
        /// 是否可Commit新版本
        /// </summary>
        public bool CanCommit { get; set; }

        /// <summary>
        /// 当前最新版本
        /// </summary>
        public ChangeLog? LatestVersion { get; set; }
    }
}
