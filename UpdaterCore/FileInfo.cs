/*
 * FileInfo is a node of an in-memory file tree; a directory's Size is the sum of its descendants.
 * The Add, Update, Delete and ExecuteSubFileInfo methods take an item whose Path starts with a
 * separator. They walk down from this node, creating any missing directories for that path, then
 * change the parent's Children and push the size difference up through Parent links. FileInfoIndex
 * flattens such a tree into a lookup by path.
 */
using System;
using System.Text.Json.Serialization;

namespace UpdaterCore
{
    /// <summary>
    /// 单条文件变更记录
    /// </summary>
    public class FileInfo
    {
        /// <summary>
        /// 文件/文件夹名称
        /// </summary>
        public string? Name { get; set; }
        /// <summary>
        /// 文件字节大小（文件夹为累计子项大小）
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// 文件 hash 值
        /// </summary>
        public string? Hash { get; set; }
        /// <summary>
        /// 文件相对路径
        /// </summary>
        public string? Path { get; set; }
        /// <summary>
        /// 创建时间（文件夹无此项，null）
        /// </summary>
        public DateTime? CreateTime { get; set; }
        /// <summary>
        /// 修改时间（文件夹无此项，null）
        /// </summary>
        public DateTime? UpdateTime { get; set; }
        /// <summary>
        /// 是否文件夹
        /// </summary>
        public bool IsDirectory { get; set; }
        /// <summary>
        /// 文件夹子项（文件夹有此项，否则 null）
        /// </summary>
        public List<FileInfo>? Children { get; set; }
        /// <summary>
        /// 文件夹父项
        /// </summary>
        [JsonIgnore]
        public FileInfo? Parent { get; set; }

        [JsonIgnore]
        public string SizeStr
        {
            get {
                return UpdaterUtil.GetFileSizeString(this.Size);
            }
        }

        public override string ToString()
        {
            return $"{this.Name,-32} " +
                $"size {UpdaterUtil.GetFileSizeString(this.Size),8}, children {this.Children?.Count ?? 0} {this.Path}";
        }

        /// <summary>
        /// Name matching ignores case, so "A.txt" and "a.txt" are the same child, and the first
        /// match in list order wins.
        /// </summary>
        public FileInfo? FindDirectChildByName(string name)
        {
            if(Children == null || string.IsNullOrEmpty(name)) return null;
            return Children.Find(item =>
            {
                return item.Name != null && item.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Splits the first segment off a path such as "/a/b": IndexOf('/', 1) is 2, so the segment
        /// is "a" and lastPath becomes "/b". With no further slash, as in "/b", the segment is "b"
        /// and lastPath is "". The child for the segment is found or created under dir, and the
        /// caller loops until lastPath is empty.
        /// </summary>
        private FileInfo GetOrCreateRootDirInPath(FileInfo dir, string? path, out string lastPath)
        {
            lastPath = path ?? "";
            // An empty path returns this, the node the method was called on, rather than dir.
            if(string.IsNullOrEmpty(path) || path.Length < 1) {
                return this;
            }

            // A lone separator, which GetDirectoryName yields for a file directly under the root,
            // ends the walk at dir.
            if(path == "/" || path == "\\")
            {
                lastPath = "";
                return dir;
            }

            var next = path.IndexOf('/', 1);
            string rootName;
            if (next < 0)
            {
                rootName = path.Substring(1);
                lastPath = "";
            }
            else
            {
                rootName = path.Substring(1, next - 1);
                lastPath = path.Substring(next);
            }

            if(dir.Children == null)
            {
                dir.Children = new List<FileInfo>();
            }

            // A Path of "" or "/" is normalised to "", so a new child's Path becomes "/a" rather
            // than "//a".
            if(string.IsNullOrEmpty(dir.Path) || dir.Path == "/")
            {
                dir.Path = "";
            }

            var rootDir = dir.FindDirectChildByName(rootName);
            if(rootDir == null)
            {
                rootDir= new FileInfo();
                rootDir.IsDirectory = true;
                rootDir.Name = rootName;
                rootDir.Path = dir.Path + "/" + rootName;
                dir.Children.Add(rootDir);
            }
            // Parent is set even on an existing child, so a tree that arrives without Parent
            // links, as after JSON reading where Parent is ignored, gets linked along every walked
            // path.
            rootDir.Parent = dir;

            return rootDir;
        }

        private FileInfo GetOrCreateParentDirectoryInPath(FileInfo dir, string path)
        {
            if(string.IsNullOrEmpty(path) || path.Length < 1)
            {
                return this;
            }

            // On Windows, GetDirectoryName returns backslashes, so separators are turned back into
            // '/'. "/a/b/c.txt" becomes "/a/b", which the loop walks as "a" and then "b". The walk
            // starts from this; a file at the root yields "/", which returns this.
            string? dirPath = System.IO.Path.GetDirectoryName(path);
            string lastPath = dirPath == null ? "": dirPath.Replace('\\', '/');
            FileInfo curDir = this;

            while(lastPath.Length > 0)
            {
                curDir = GetOrCreateRootDirInPath(curDir, lastPath, out lastPath);
            }

            return curDir;
        }

        /// <summary>
        /// 更新上级元素的字节大小
        /// </summary>
        /// <param name="file">使用 Parent 链接进行查找</param>
        /// <param name="sizeChange">元素变化字节数</param>
        private void UpdateParentSize(FileInfo file, long sizeChange)
        {
            // Adds sizeChange to every ancestor but not to file itself. Example: adding a 100-byte
            // "/a/b/c.txt" under the root raises b, a and the root by 100 each.
            if (file == null) return;
            if(file.Parent != null)
            {
                file.Parent.Size += sizeChange;
                UpdateParentSize(file.Parent, sizeChange);
            }
        }

        /// <summary>
        /// 添加新元素
        /// </summary>
        /// <param name="file"></param>
        /// <returns>返回添加目录</returns>
        public FileInfo AddSubFileInfo(FileInfo file)
        {
            // Items without a Path are ignored. Otherwise the item is appended even if a
            // same-named child exists; UpdateSubFileInfo is the method that replaces one.
            if (file == null || string.IsNullOrEmpty(file.Path))
            {
                return this;
            }
            // 这里返回的是 file.Path 的父级目录
            FileInfo parentFile = this.GetOrCreateParentDirectoryInPath(this, file.Path);
            if(parentFile.Children == null)
            {
                parentFile.Children = new List<FileInfo>();
            }
            // 添加
            parentFile.Children.Add(file);
            // Parent must be linked before UpdateParentSize, which starts its walk from
            // file.Parent.
            file.Parent = parentFile;

            // 更新目标以及目录计数
            UpdateParentSize(file, file.Size);
            return parentFile ?? this;
        }
        
        /// <summary>
        /// 更新元素
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public FileInfo UpdateSubFileInfo(FileInfo file)
        {
            if (file == null || string.IsNullOrEmpty(file.Path))
            {
                return this;
            }
            // 这里返回的是 file.Path 的父级目录
            FileInfo parentFile = this.GetOrCreateParentDirectoryInPath(this, file.Path);
            if (parentFile.Children == null)
            {
                parentFile.Children = new List<FileInfo>();
            }
            // 删除
            var oldFile = parentFile.FindDirectChildByName(file.Name);
            var sizeChange = file.Size;
            if (oldFile != null)
            {
                // Ancestors move by the difference: replacing a 300-byte file with a 350-byte one
                // adds 50 to each. With no old child, the whole new size is added, as for an add.
                sizeChange = file.Size - oldFile.Size;
                parentFile.Children.Remove(oldFile);
            }
            // 添加
            parentFile.Children.Add(file);
            file.Parent = parentFile;

            // 更新目标以及目录计数
            UpdateParentSize(file, sizeChange);
            return parentFile ?? this;
        }

        /// <summary>
        /// 删除元素
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public FileInfo DeleteSubFileInfo(FileInfo file)
        {
            if (file == null || string.IsNullOrEmpty(file.Path))
            {
                return this;
            }
            // 这里返回的是 file.Path 的父级目录
            FileInfo parentFile = this.GetOrCreateParentDirectoryInPath(this, file.Path);
            if (parentFile.Children == null)
            {
                parentFile.Children = new List<FileInfo>();
            }

            // Directories on the path are created even when nothing is removed, and sizeChange
            // stays 0 if no child matches. The amount subtracted is the passed item's Size.
            var oldFile = parentFile.FindDirectChildByName(file.Name);
            long sizeChange = 0;
            if (oldFile != null)
            {
                // 减去元素大小（累加到上级目录）
                sizeChange = 0 - file.Size;
                parentFile.Children.Remove(oldFile);
            }

            // Linking the removed item's Parent lets UpdateParentSize walk upward from its
            // directory.
            file.Parent = parentFile;

            // 更新目标以及目录计数
            UpdateParentSize(file, sizeChange);
            return parentFile ?? this;
        }

        /// <summary>
        /// 检查元素存在
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public FileInfo ExecuteSubFileInfo(FileInfo file)
        {
            if (file == null || string.IsNullOrEmpty(file.Path))
            {
                return this;
            }
            // 这里返回的是 file.Path 的父级目录
            FileInfo parentFile = this.GetOrCreateParentDirectoryInPath(this, file.Path);
            if (parentFile.Children == null)
            {
                parentFile.Children = new List<FileInfo>();
            }
            // Only makes sure the directory chain for the path exists; Children is left unchanged.
            var oldFile = parentFile.FindDirectChildByName(file.Name);

            return parentFile ?? this;
        }

        /// <summary>
        /// Children is copied as a reference, so both nodes share one list. Parent is not copied,
        /// and a null source leaves this node unchanged.
        /// </summary>
        public virtual void CopyFrom(FileInfo other)
        {
            if(other == null) return;

            this.Name = other.Name;
            this.Size = other.Size;
            this.Hash = other.Hash;
            this.Path = other.Path;
            this.CreateTime = other.CreateTime;
            this.UpdateTime = other.UpdateTime;
            this.IsDirectory = other.IsDirectory;
            this.Children = other.Children;
        }
    }

    /// <summary>
    /// 文件缓存，用于进行文件名和hash查找
    /// </summary>
    class FileInfoIndex
    {
        Dictionary<string, FileInfo> _files = new Dictionary<string, FileInfo>();
        
        public FileInfoIndex()
        {
        }

        /// <summary>
        /// Registers the node and then its descendants depth-first, keyed by Path with null stored
        /// as "". A later node with the same path overwrites the earlier one.
        /// </summary>
        public void ParseFileInfo(FileInfo info)
        {
            if(info == null) return;

            _files[info.Path ?? ""] = info;
            if (info.Children != null) {
                foreach(var item in info.Children)
                {
                    ParseFileInfo(item);
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive lookup that returns null for a path never indexed.
        /// </summary>
        public FileInfo? GetFileByPath(string path)
        {
            FileInfo? item;
            _files.TryGetValue(path, out item);
            return item;
        }
    }

}
