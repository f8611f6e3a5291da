/*
 * Exercises Updater on small trees. The tests index a real folder under the data directory,
 * compare two in-memory trees, merge a version history into one change list, and apply a
 * comparison onto the older tree. The File, Dir and Item helpers build the fixtures: folder sizes
 * are summed from children, and item hashes come from path plus size. xUnit creates a new instance
 * per test, so each test gets its own Updater.
 */
using UpdaterCore;
using FileInfo = UpdaterCore.FileInfo;

namespace UpdaterCore.Tests
{
    public class UpdaterTests
    {
        private readonly Updater updater = new Updater();

        private static FileInfo File(string path, long size, string hash)
        {
            return new FileInfo() { Name = Path.GetFileName(path), Path = path, Size = size, Hash = hash };
        }

        private static FileInfo Dir(string path, params FileInfo[] children)
        {
            return new FileInfo() { Name = Path.GetFileName(path), Path = path, IsDirectory = true, Hash = "", Children = children.ToList(), Size = children.Sum(c => c.Size) };
        }

        private static DifferenceItem Item(string path, long size, FileDifferenceType difference)
        {
            return new DifferenceItem() { Name = Path.GetFileName(path), Path = path, Size = size, Hash = path + size, Difference = difference };
        }

        [Fact]
        public async Task ParseDir_IndexesRelativePathsFolderSizesAndMd5()
        {
            // The folder is wiped and rebuilt so leftovers from an earlier run cannot change the
            // sizes checked below.
            string dir = Path.Combine(UpdaterUtil.GetDataDirectoryPath(), "index");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            System.IO.File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
            System.IO.File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "world!");
            System.IO.File.WriteAllText(Path.Combine(dir, "sub", "c.txt"), "abc");

            FileInfo root = updater.ParseDir(dir);
            await updater.CalcFileInfoHashAsync(root);

            Assert.Equal("/index", root.Path);
            // Sizes trace as 5 (a.txt) + 6 (b.txt) + 3 (c.txt) = 14 for the root and 6 + 3 = 9 for
            // sub. Paths are relative to the data directory and start with the folder name.
            Assert.Equal(14, root.Size);
            FileInfo sub = root.FindDirectChildByName("sub")!;
            Assert.True(sub.IsDirectory);
            Assert.Equal(9, sub.Size);
            FileInfo b = sub.FindDirectChildByName("b.txt")!;
            Assert.Equal("/index/sub/b.txt", b.Path);
            Assert.Equal("08cf82251c975a5e9734699fadf5e9c0", b.Hash, ignoreCase: true);
            Assert.Equal("5d41402abc4b2a76b9719d911017c592", root.FindDirectChildByName("a.txt")!.Hash, ignoreCase: true);
        }

        [Fact]
        public void Compare_ListsAddUpdateRemoveWithFolderContentsAndCounts()
        {
            FileInfo older = Dir("", File("/keep.txt", 10, "k"), File("/upd.txt", 20, "u1"),
                Dir("/gone", File("/gone/x.txt", 5, "x"), File("/gone/y.txt", 6, "y")));
            FileInfo newer = Dir("", File("/keep.txt", 10, "k"), File("/upd.txt", 25, "u2"),
                Dir("/added", File("/added/z.txt", 7, "z"), File("/added/w.txt", 8, "w")));

            // The arguments are newer first, then older. False leaves unchanged files out of the
            // items.
            DirectoryDifference diff = updater.Compare(newer, older, false);
            diff.CountNumbers();
            ChangeLog version = diff.ToChangeLog();

            var changes = diff.Items!.Select(i => $"{i.Difference} {i.Path}").ToList();
            // Each added or removed folder is listed before its own files.
            Assert.Equal(new[] { "Update /upd.txt", "Add /added", "Add /added/z.txt", "Add /added/w.txt",
                "Remove /gone", "Remove /gone/x.txt", "Remove /gone/y.txt" }, changes);
            Assert.Equal(25, diff.Items![0].Size);
            // Folders are not counted as files, so 2 added + 1 updated + 2 removed = 5. Bytes are
            // 15 added + 11 removed + 25 (the updated file's new size) = 51.
            Assert.Equal((2, 1, 2, 5), (diff.AddFiles, diff.UpdateFiles, diff.DeleteFiles, diff.ChangedFiles));
            Assert.Equal((15, 11, 51), (diff.AddSize, diff.DeleteSize, diff.ChangedBytes));
            // The change log shares the same item list, and its byte size equals ChangedBytes.
            Assert.Same(diff.Items, version.ChangeItems);
            Assert.Equal(51, version.UpdateBytesSize);

            DirectoryDifference withEqual = updater.Compare(newer, older, true);
            Assert.Contains(withEqual.Items!, i => i.Path == "/keep.txt" && i.Difference == FileDifferenceType.Equal);
        }

        [Fact]
        public void CalculateChangeList_KeepsLatestDifferenceSkipsEqualAndSizesFollow()
        {
            var set = new ChangeLogSet();
            set.VersionList.Add(new ChangeLog() { VerId = 1, ChangeItems = new() { Item("/a.txt", 10, FileDifferenceType.Add), Item("/d/b.txt", 20, FileDifferenceType.Add) } });
            set.VersionList.Add(new ChangeLog() { VerId = 2, ChangeItems = new() { Item("/a.txt", 15, FileDifferenceType.Update), Item("/d/b.txt", 20, FileDifferenceType.Equal) } });
            set.VersionList.Add(new ChangeLog() { VerId = 3, ChangeItems = new() { Item("/d/b.txt", 20, FileDifferenceType.Remove), Item("/d/c.txt", 5, FileDifferenceType.Add) } });
            var index = new FileInfo() { IsDirectory = true };

            // For each path the latest entry that is not Equal wins. /a.txt ends as Update 15 from
            // version 2. /d/b.txt ends as Remove from version 3, and its Equal entry is skipped.
            // /d/c.txt ends as Add 5.
            DirectoryDifference diff = updater.CalculateChangeList(index, set, false);

            var changes = diff.Items!.Select(i => $"{i.Difference} {i.Path} {i.Size}").ToList();
            Assert.Equal(new[] { "Update /a.txt 15", "Remove /d/b.txt 20", "Add /d/c.txt 5" }, changes);
            // The index is filled alongside the list: a.txt (15) plus folder d holding only c.txt
            // (5) gives 20.
            Assert.Equal(20, index.Size);
            FileInfo d = index.FindDirectChildByName("d")!;
            Assert.Equal(5, d.Size);
            Assert.Equal(new[] { "c.txt" }, d.Children!.Select(c => c.Name));
        }

        [Fact]
        public void ExecuteDiffernce_AppliesChangesToTheIndex()
        {
            FileInfo older = Dir("", File("/upd.txt", 20, "u1"), File("/gone.txt", 6, "g"), Dir("/sub", File("/sub/k.txt", 3, "k")));
            FileInfo newer = Dir("", File("/upd.txt", 25, "u2"), Dir("/sub", File("/sub/k.txt", 3, "k"), File("/sub/n.txt", 4, "n")));

            // The comparison rewrites older in place: gone.txt goes, upd.txt grows from 20 to 25,
            // and sub gains n.txt. That makes sub 3 + 4 = 7 and both roots 32.
            updater.ExecuteDiffernce(older, updater.Compare(newer, older, false));

            Assert.Equal(newer.Size, older.Size);
            Assert.Null(older.FindDirectChildByName("gone.txt"));
            Assert.Equal(25, older.FindDirectChildByName("upd.txt")!.Size);
            FileInfo sub = older.FindDirectChildByName("sub")!;
            Assert.Equal(7, sub.Size);
            Assert.NotNull(sub.FindDirectChildByName("n.txt"));
        }
    }
}
