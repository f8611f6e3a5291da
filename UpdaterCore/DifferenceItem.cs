/*
 * DifferenceItem adds a change type, a byte count to transfer and a progress value to the FileInfo
 * tree node. It raises PropertyChanged only when a value really changes. DirectoryDifference holds
 * the flat list of these items that Updater.Compare and Updater.CalculateChanges produce. It keeps
 * a path index so that repeated merges for one path land on a single item. CountNumbers turns the
 * list into per-kind file and byte totals, and ToChangeLog packages it; call CountNumbers first,
 * because ChangedBytes is only filled there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using System.Text.Json.Serialization;

namespace UpdaterCore
{
    /// <summary>
    /// 单条更新记录
    /// </summary>
    public class DifferenceItem : FileInfo, INotifyPropertyChanged
    {
        /// <summary>
        /// One cached event-args instance per property is reused for every notification, so raising
        /// PropertyChanged allocates nothing.
        /// </summary>
        private static readonly PropertyChangedEventArgs L_UpdateSize = new PropertyChangedEventArgs(nameof(UpdateSize));
        private static readonly PropertyChangedEventArgs L_Difference = new PropertyChangedEventArgs(nameof(Difference));
        private static readonly PropertyChangedEventArgs L_Progress = new PropertyChangedEventArgs(nameof(Progress));
        private static readonly PropertyChangedEventArgs L_Status = new PropertyChangedEventArgs(nameof(Status));

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void PropChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        #region scale 计算比例尺
        /// <summary>
        /// 需要更新的字节数
        /// </summary>
        public long UpdateSize {
            get => _UpdateSize;
            // Assigning the current value again returns early, so a no-op assignment raises no
            // event.
            set {
                if (_UpdateSize == value) return;
                _UpdateSize = value;
                PropChanged(L_UpdateSize);
            }
        }
        private long _UpdateSize;

        /// <summary>
        /// 更新状态
        /// </summary>
        public FileDifferenceType Difference {
            get => _Difference;
            set {
                if (_Difference == value) return;
                _Difference = value;
                PropChanged(L_Difference);
            }
        }
        private FileDifferenceType _Difference;

        /// <summary>
        /// 更新进度
        /// </summary>
        public int Progress {
            get => _Progress;
            set {
                if (_Progress == value) return;
                _Progress = value;
                PropChanged(L_Progress);
            }
        }
        private int _Progress;
        #endregion

        #region status 状态
        public string? Status {
            get => _Status;
            set {
                // The ordinal comparison is case-sensitive and treats two nulls as equal, so only
                // a real change of text notifies.
                if (String.Equals(_Status, value, StringComparison.Ordinal)) return;
                _Status = value;
                PropChanged(L_Status);
            }
        }
        private string? _Status;
        #endregion

        public override string ToString()
        {
            // Difference is left-aligned in 16 columns, Name in 32, and the size string is
            // right-aligned in 8, giving one fixed-column line per item.
            return $"{this.Difference,-16} {this.Name,-32} " +
                $"size {UpdaterUtil.GetFileSizeString(this.Size),8}, children {this.Children?.Count ?? 0} {this.Path}";
        }

        /// <summary>
        /// 拷贝基本状态和属性
        /// </summary>
        /// <param name="other"></param>
        public override void CopyFrom(FileInfo other)
        {
            // The base copy takes the plain file fields, including the Children list reference.
            // The change-specific fields follow only when the source is itself a DifferenceItem,
            // and Status is never copied. Each assignment goes through its setter, so changed
            // values raise PropertyChanged.
            base.CopyFrom(other);
            if (other is DifferenceItem item)
            {
                this.UpdateSize = item.UpdateSize;
                this.Difference = item.Difference;
                this.Progress = item.Progress;
            }
        }
    }

    /// <summary>
    /// 文件变更记录列表
    /// </summary>
    public class DirectoryDifference
    {
        /// <summary>
        /// 索引基础路径 /data 的绝对路径
        /// </summary>
        public string? SourceDirectory { get; set; }

        /// <summary>
        /// 索引基础路径 /data 的绝对路径
        /// </summary>
        public string? TargetDirectory { get; set; }

        /// <summary>
        /// 增加的字节数
        /// </summary>
        public long AddSize { get; set; }

        /// <summary>
        /// 更新的字节数
        /// </summary>
        public long UpdateSize { get; set; }

        /// <summary>
        /// 删除的字节数
        /// </summary>
        public long DeleteSize { get; set; }

        /// <summary>
        /// 增加的文件数
        /// </summary>
        public long AddFiles { get; set; }

        /// <summary>
        /// 更新的文件数
        /// </summary>
        public long UpdateFiles { get; set; }

        /// <summary>
        /// 删除的文件数
        /// </summary>
        public long DeleteFiles { get; set; }

        /// <summary>
        /// 变动总文件数
        /// </summary>
        public long ChangedFiles { get; set; }

        /// <summary>
        /// 变动总字节数
        /// </summary>
        public long ChangedBytes { get; set; }

        /// <summary>
        /// 差异记录
        /// </summary>
        public List<DifferenceItem>? Items { get; set; }

        /// <summary>
        /// Resets every counter, then rebuilds them from Items, skipping directories; Equal and
        /// Execute items count nowhere. Example: an Add of 100 bytes, an Update with Size 300 and
        /// UpdateSize 50, and a Remove of 20 give AddSize 100, UpdateSize 50, DeleteSize 20,
        /// ChangedFiles 3 and ChangedBytes 420.
        /// </summary>
        public void CountNumbers()
        {
            AddSize = 0;
            UpdateSize = 0;
            DeleteSize = 0;

            AddFiles = 0;
            UpdateFiles = 0;
            DeleteFiles = 0;

            ChangedFiles = 0;
            ChangedBytes = 0;

            if(Items == null) return;

            foreach(var item in Items)
            {
                if (item.IsDirectory) continue;

                if(item.Difference == FileDifferenceType.Add)
                {
                    AddSize += item.Size;
                    AddFiles ++;
                    ChangedFiles++;
                    ChangedBytes += item.Size;
                }
                else if(item.Difference == FileDifferenceType.Update)
                {
                    // For updates the per-kind total takes UpdateSize, while ChangedBytes takes
                    // the full file Size.
                    UpdateSize += item.UpdateSize;
                    UpdateFiles ++;
                    ChangedFiles++;
                    ChangedBytes += item.Size;
                }
                else if (item.Difference == FileDifferenceType.Remove)
                {
                    DeleteSize += item.Size;
                    DeleteFiles ++;
                    ChangedFiles++;
                    ChangedBytes += item.Size;
                }
            }
        }

        /// <summary>
        /// UpdateTime is the local clock at the time of the call. VerId, Version and Comment keep
        /// their defaults, and the Items list is shared rather than copied.
        /// </summary>
        public ChangeLog ToChangeLog()
        {
            return new ChangeLog()
            {
                ChangeItems = this.Items,
                UpdateTime = DateTime.Now,
                UpdateBytesSize = this.ChangedBytes,
            };
        }

        /// <summary>
        /// Path-to-item lookup built lazily by GetOrCreateItemByPath. It knows only items created
        /// through that method, not ones put into Items by deserialization or a direct Items.Add.
        /// </summary>
        [JsonIgnore]
        private Dictionary<string, DifferenceItem>? _ItemMap;
        /// <summary>
        /// Returns the item already registered for this exact, case-sensitive path. Otherwise it
        /// creates one with only Path set, adds it to both the map and Items, and returns it.
        /// Callers then CopyFrom onto the result, which is how a later change to the same path
        /// replaces an earlier one.
        /// </summary>
        public DifferenceItem GetOrCreateItemByPath(string path)
        {
            if(_ItemMap == null)
            {
                _ItemMap = new Dictionary<string, DifferenceItem>();
            }
            if(Items == null)
            {
                Items= new List<DifferenceItem>();
            }
            if (_ItemMap.ContainsKey(path))
            {
                return _ItemMap[path];
            }
            var item = new DifferenceItem();
            item.Path = path;
            _ItemMap.Add(path, item);
            Items.Add(item);
            return item;
        }
    }
}
