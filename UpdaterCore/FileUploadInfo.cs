/*
 * FileUploadInfo tracks an upload split into parts. PartCount sizes a bit array with one flag per
 * part, FinishPart sets flags and refreshes a text preview, and IsFullDone reports when every flag
 * is set. PartStatus is not serialized, so when PartCount is assigned during JSON reading a fresh
 * all-false array is made; only LastPart, the times and StatusPreview carry earlier state.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace UpdaterCore
{
    /// <summary>
    /// 上传文件，存于uploader的目录
    /// </summary>
    public class FileUploadInfo
    {
        int partCount;
        /// <summary>
        /// 总片段个数
        /// </summary>
        public int PartCount {
            get {
                return partCount;
            }
            set {
                // Every assignment goes through SetPartCount, which also resets StartTime to now.
                SetPartCount(value);
            }
        }
        /// <summary>
        /// 目标路径，以 Data 为基础的相对路径
        /// </summary>
        public string? Path { get; set; }
        /// <summary>
        /// 总 Hash 值，用于校验
        /// </summary>
        public string? Hash { get; set; }
        /// <summary>
        /// 总文件大小，用于计算每一段大小
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// 上次完成的片段序号
        /// </summary>
        public int LastPart { get; set; }
        /// <summary>
        /// 片段是否已完成，顺序按索引排列
        /// </summary>
        [JsonIgnore]
        public BitArray? PartStatus { get; set; }
        public string StatusPreview { get; set; } = "";
        /// <summary>
        /// 开始更新时间
        /// </summary>
        public DateTime? StartTime { get; set; }
        /// <summary>
        /// 上次更新时间
        /// </summary>
        public DateTime? LastTime { get; set; }
        /// <summary>
        /// 是否全部更新完毕
        /// </summary>
        public bool IsFullDone {
            get {
                // False when no parts are set up or there is no PartStatus; otherwise true only
                // when all PartCount flags are set.
                if (PartCount < 1 || PartStatus == null) return false;
                for(int i=0; i<PartCount; i++)
                {
                    if (!PartStatus[i]) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// 设置片段个数，会设置 StartTime 为当前时间，
        /// 且片段个数限制为 1 - 1000000 个
        /// </summary>
        /// <param name="count">片段个数，限制为 1 - 1000000 个</param>
        public void SetPartCount(int count)
        {
            StartTime = DateTime.Now;
            partCount = Math.Clamp(count, 1, 1000000);
            // The array is replaced only when its length changes, keeping the flags that still
            // fit: shrinking from 10 parts to 4 keeps the first 4. A count of 0 is clamped to 1
            // part.
            if (PartStatus == null || PartStatus.Length != partCount) {
                var lastStatus = PartStatus;
                // 原状态继续 copy
                PartStatus= new BitArray(partCount);
                if(lastStatus != null)
                {
                    int copyLength = Math.Min(lastStatus.Length, partCount);
                    for(int i=0; i<copyLength; i++)
                    {
                        PartStatus[i] = lastStatus[i];
                    }
                }
            }
        }

        /// <summary>
        /// 完成一个片段
        /// </summary>
        /// <param name="part">片段序号</param>
        public void FinishPart(int part)
        {
            // An out-of-range part clears the preview and leaves LastPart and LastTime unchanged.
            if(PartStatus == null || part < 0 || part >= PartStatus.Length)
            {
                StatusPreview = "";
                return;
            }

            PartStatus.Set(part, true);
            StringBuilder sb = new StringBuilder();
            // The preview covers at most the first 100 parts, '+' for done and '-' for pending.
            // With 5 parts and parts 0 and 2 done, it reads "+-+--".
            int len = Math.Clamp(PartStatus.Length, 0, 100);
            for(int i=0; i<len; i++)
            {
                sb.Append(PartStatus[i] ? "+" : "-");
            }
            StatusPreview = sb.ToString();
            LastPart = part;
            LastTime = DateTime.Now;
        }
    }
}
