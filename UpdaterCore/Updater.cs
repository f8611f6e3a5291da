/*
 * Updater builds FileInfo trees of the local data directory, compares two trees into a
 * DirectoryDifference, and replays version change logs onto a tree. ParseDir scans the disk and
 * sums sizes, and CalcFileInfoHashAsync then fills in file hashes. Compare matches children by
 * name and hash. CalculateChangeList walks a version list in order, merging each version's items
 * by path into one difference while applying them to the tree, so later versions override earlier
 * ones.
 */
namespace UpdaterCore
{
    /// <summary>
    /// Updater 核心功能实现
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Absolute data directory fixed at construction, which GetRelativePath strips to build
        /// tree paths.
        /// </summary>
        private string DataPath;

        /// <summary>
        /// Updater 日志输出
        /// </summary>
        public Action<string>? OnLog { get; set; }
        /// <summary>
        /// 文件更新日志输出（文件对象，子进度）
        /// </summary>
        public Action<DifferenceItem, int>? OnFileProgress { get; set; }

        public UpdateStatus Status {
            get; set;
        }

        public Updater()
        {
            Status = new UpdateStatus();
            DataPath = UpdaterUtil.GetDataDirectoryPath();
        }

        public void Log(string msg)
        {
            // Nothing is formatted when no OnLog handler is attached.
            if (OnLog != null) OnLog(DateTime.Now.ToString("u") + " " + msg);
        }

        private string GetRelativePath(string fullPath)
        {
            // With DataPath ".../data", ".../data/sub/x.txt" becomes "/sub/x.txt". The prefix
            // match ignores case, and a path outside DataPath only has its backslashes turned into
            // '/'. DataPath has no trailing separator, so results start with '/', which FileInfo's
            // path walking relies on.
            if (fullPath.StartsWith(DataPath, StringComparison.OrdinalIgnoreCase))
            {
                return fullPath.Substring(DataPath.Length).Replace('\\', '/');
            }
            return fullPath.Replace('\\', '/');
        }

        /// <summary>
        /// 按目标路径解析文件目录
        /// </summary>
        /// <param name="directoryPath">文件夹路径</param>
        /// <returns>文件目录结构</returns>
        public FileInfo ParseDir(string directoryPath)
        {
            // Hashes are left empty here; run CalcFileInfoHashAsync before comparing. A missing
            // directory yields a folder node with null Children, and scanning the data directory
            // itself gives a root Path of "".
            FileInfo folder = new FileInfo();
            folder.IsDirectory = true;
            folder.Path = GetRelativePath(directoryPath);
            folder.Name = Path.GetFileName(directoryPath);

            if (System.IO.Directory.Exists(directoryPath))
            {
                // 递归解析文件夹
                DirectoryInfo dir = new DirectoryInfo(directoryPath);
                fillDirectoryToFileInfo(folder, dir);
            }

            return folder;
        }

        public async Task<int> CalcFileInfoHashAsync(FileInfo info)
        {
            // Files are hashed one after another, depth first, and an unreadable file gets an
            // empty Hash. The result is 1 for any non-null node and 0 for null.
            if (info == null) return 0;

            if (!info.IsDirectory)
            {
                // The full path is the data directory plus info.Path, so info.Path must start with
                // a separator, as GetRelativePath produces.
                info.Hash = await UpdaterUtil.GetFileMd5HashAsync(UpdaterUtil.GetDataDirectoryPath() + info.Path);
            }
            if (info.Children != null)
            {
                foreach (var item in info.Children)
                {
                    await CalcFileInfoHashAsync(item);
                }
            }

            return 1;
        }

        /// <summary>
        /// 递归填充信息
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <param name="dir"></param>
        private void fillDirectoryToFileInfo(FileInfo fileInfo, DirectoryInfo dir)
        {
            if (fileInfo.Children == null)
            {
                fileInfo.Children = new List<FileInfo>();
            }

            // Files are added before subdirectories, and each child's Size is added to this
            // directory, so every directory ends up with the total of its whole subtree.
            System.IO.FileInfo[] files = dir.GetFiles();
            foreach(var file in files)
            {
                FileInfo fileItem = new FileInfo();
                fileItem.Name = file.Name;
                fileItem.CreateTime = file.CreationTime;
                fileItem.UpdateTime = file.LastWriteTime;
                fileItem.Size = file.Length;
                fileItem.Path = GetRelativePath(file.FullName);
                fileItem.IsDirectory = false;
                
                fileItem.Hash = "";
                
                fileInfo.Children.Add(fileItem);
                fileInfo.Size += fileItem.Size;
            }

            DirectoryInfo[] dirs = dir.GetDirectories();
            foreach(var directory in dirs)
            {
                FileInfo dirItem = new FileInfo();
                dirItem.Name = directory.Name;
                dirItem.CreateTime = directory.CreationTime;
                dirItem.UpdateTime = directory.LastWriteTime;
                dirItem.Size = 0;
                dirItem.Path = GetRelativePath(directory.FullName);
                dirItem.IsDirectory = true;
                dirItem.Hash = ""; // 对文件夹计算 hash 没必要

                fileInfo.Children.Add(dirItem);
                
                // The subdirectory is filled before its Size is added; otherwise the parent would
                // add 0.
                fillDirectoryToFileInfo(dirItem, directory);

                fileInfo.Size += dirItem.Size;
            }
        }

        /// <summary>
        /// 校验并对比文件头，计算出两个目录下结构的单文件更新置列表
        /// </summary>
        /// <param name="source">原索引，可以传 null 表示一个空起点，也可以是带版本的子项目</param>
        /// <param name="target">目标索引，可以传 null 表示一个结束点，也可以是带版本的子项目</param>
        /// <param name="includeEqualItem">对比过程中是否包含 Equal 项目</param>
        /// <param name="baseDiff">使用原来的 Difference 进行类型判断，仅在等差核算时传入，默认直接创建新对比</param>
        /// <returns>单文件变更列表</returns>
        public DirectoryDifference Compare(FileInfo? source, FileInfo? target, bool includeEqualItem, DirectoryDifference? baseDiff=null)
        {
            // Passing baseDiff lets recursive calls collect into one shared difference.
            DirectoryDifference diff = baseDiff == null ? new DirectoryDifference() : baseDiff;
            if (diff.Items == null) diff.Items = new List<DifferenceItem>();

            // 不对比通用根目录并且两个都为空：无需对比
            if (source == null && target == null) return diff;

            // 两个文件或基础目录都为空：强制创建新目录
            if(source == null)
            {
                // A missing side becomes an empty node of the other side's kind. With source null
                // every target child becomes Remove, and with target null every source child
                // becomes Add.
                source = new FileInfo();
                source.IsDirectory = target?.IsDirectory ?? false;
            }

            if(target == null)
            {
                target = new FileInfo();
                target.IsDirectory = source?.IsDirectory ?? false;
            }

            // 两个文件目录不为空叶子节点
            if (source != null && target != null && !source.IsDirectory && !target.IsDirectory)
            {
                // For two plain files, the entry describes source and becomes Update when the
                // hashes differ. It goes into Items directly rather than through
                // GetOrCreateItemByPath.
                DifferenceItem item = UpdaterUtil.CreateItemFromFileInfo(source, FileDifferenceType.Equal);
                item.Difference = source.Hash == target.Hash ? FileDifferenceType.Equal : FileDifferenceType.Update;
                if(includeEqualItem || !includeEqualItem && item.Difference != FileDifferenceType.Equal)
                {
                    diff.Items.Add(item);
                }
                return diff;
            }

            // 两个都是目录或可能为空
            if(source != null && source.Children != null)
            {
                foreach(var item in source.Children)
                {
                    // A child present in source but not in target is marked Add. A name match,
                    // ignoring case, is Equal or Update by hash. Directories carry an empty Hash
                    // from ParseDir, so matched directories normally come out Equal.
                    var differItem = UpdaterUtil.CreateItemFromFileInfo(item, FileDifferenceType.Equal);

                    FileInfo? targetItem = null;
                    if (target != null && target.Children != null)
                    {
                        targetItem = target.FindDirectChildByName(item.Name);
                    }

                    if(targetItem != null)
                    {
                        differItem.Difference = targetItem.Hash == item.Hash
                            ? FileDifferenceType.Equal : FileDifferenceType.Update;
                    }
                    else
                    {
                        differItem.Difference = FileDifferenceType.Add;
                    }

                    if (includeEqualItem || !includeEqualItem && differItem.Difference != FileDifferenceType.Equal)
                    {
                        // Entries are merged by path, so meeting a path again in this shared
                        // difference overwrites the earlier entry's fields.
                        diff.GetOrCreateItemByPath(differItem.Path ?? "").CopyFrom(differItem);
                    }

                    // 若是目录的 同步进行目录对比
                    if (item.IsDirectory)
                    {
                        // targetItem may be null here, and then the whole subtree under a
                        // source-only directory is reported as Add.
                        Compare(item, targetItem, includeEqualItem, diff);
                    }
                }
            }
            // 发现多出来的项目
            if (target != null && target.Children != null)
            {
                foreach (var item in target.Children)
                {
                    // Target children with no same-named source child are marked Remove, and
                    // Compare(null, item) marks everything beneath them Remove as well.
                    if(source == null || source.Children == null || source.FindDirectChildByName(item.Name) == null)
                    {
                        DifferenceItem differItem = UpdaterUtil.CreateItemFromFileInfo(item, FileDifferenceType.Remove);
                        diff.GetOrCreateItemByPath(differItem.Path ?? "").CopyFrom(differItem);
                        // 若是目录的 同步进行目录对比
                        if (item.IsDirectory)
                        {
                            Compare(null, item, includeEqualItem, diff);
                        }
                    }
                }
            }

            return diff;
        }

        /// <summary>
        /// Merges one version's changes into diff and applies them to directory in the same pass,
        /// skipping Equal items. Each item is copied onto the entry for its path. Example: if
        /// version 1 adds "/a.txt" and version 2 removes it, the final entry is a single Remove,
        /// while the tree gets the file added and then removed.
        /// </summary>
        private DirectoryDifference CalculateChanges(FileInfo directory, ChangeLog? changes, bool includeEqualItem, DirectoryDifference? baseDiff=null)
        {
            DirectoryDifference diff = baseDiff == null ? new DirectoryDifference() : baseDiff;
            if (diff.Items == null) diff.Items = new List<DifferenceItem>();

            if (changes == null || changes.ChangeItems == null) return diff;

            // 对文件列表进行逐项 复杂 计算
            foreach(var item in changes.ChangeItems)
            {
                // Equal 项目跳过
                if(item.Difference == FileDifferenceType.Equal)
                {
                    continue;
                }

                if(includeEqualItem || !includeEqualItem && item.Difference != FileDifferenceType.Equal)
                {
                    diff.GetOrCreateItemByPath(item.Path ?? "").CopyFrom(item);
                }

                // Add appends, Update replaces a same-named child, Remove deletes it, and Execute
                // only makes sure the item's directories exist. All but Execute adjust ancestor
                // sizes.
                switch(item.Difference)
                {
                    case FileDifferenceType.Equal:
                        break;
                    case FileDifferenceType.Add:
                        directory.AddSubFileInfo(item);
                        break;
                    case FileDifferenceType.Update:
                        directory.UpdateSubFileInfo(item);
                        break;
                    case FileDifferenceType.Remove:
                        directory.DeleteSubFileInfo(item);
                        break;
                    case FileDifferenceType.Execute:
                        directory.ExecuteSubFileInfo(item);
                        break;
                    default:
                        break;
                }
            }

            return diff;
        }

        /// <summary>
        /// 计算一系列版本 changes.json 下载队列
        /// </summary>
        /// <param name="directory">目录基础</param>
        /// <param name="changes">版本基础</param>
        /// <param name="includeEqualItem">是否将 Equal 项目也添加到差异列表中</param>
        /// <returns>下载/更新队列列表</returns>
        public DirectoryDifference CalculateChangeList(FileInfo directory, ChangeLogSet changes, bool includeEqualItem)
        {
            DirectoryDifference diff = new DirectoryDifference();

            if (changes == null || changes.VersionList == null) return diff;

            // 逐个合并版本修改队列，计算最终差异列表
            foreach(var item in changes.VersionList)
            {
                // Versions are applied in VersionList order, so the last version in the list that
                // touches a path decides that path's final entry.
                CalculateChanges(directory, item, includeEqualItem, diff);
            }

            return diff;
        }

        public void ExecuteDiffernce(FileInfo directory, DirectoryDifference diff)
        {
            // Replays the difference's non-Equal items onto directory through the same steps as a
            // version log; only the tree is changed.
            CalculateChanges(directory, diff.ToChangeLog(), false);
        }
    }
}
