/*
 * Checks two things. ChangeLogSet must reduce to its compact form with totals, version ids and
 * force flags intact. A ChangeLog serialized with default settings must read back through the
 * shared serializer options.
 */
using System.Text.Json;
using UpdaterCore;

namespace UpdaterCore.Tests
{
    public class ChangeLogSetTests
    {
        [Fact]
        public void GetCompactVersion_KeepsTotalsAndVersionList()
        {
            var set = new ChangeLogSet() { TotalVersions = 2, LatestVersionId = 2, UpdateBytesSize = 30 };
            set.VersionList.Add(new ChangeLog() { VerId = 1, UpdateBytesSize = 10, ChangeItems = new() });
            set.VersionList.Add(new ChangeLog() { VerId = 2, UpdateBytesSize = 20, ForceUpdate = true });

            ChangeLogSetCompact compact = set.GetCompactVersion();

            Assert.Equal((2, 2, 30L), (compact.TotalVersions, compact.LatestVersionId, compact.UpdateBytesSize));
            Assert.Equal(new[] { 1, 2 }, compact.VersionList.Select(v => v.VerId));
            // Only the second version is forced, so this shows each compact entry keeps its own
            // version's flag.
            Assert.True(compact.VersionList[1].ForceUpdate);
        }

        [Fact]
        public void PlainJsonPiver_ReadsBackWithSerializerOptions()
        {
            var version = new ChangeLog() { VerId = 3, Comment = "更新", ChangeItems = new() { new DifferenceItem() { Path = "/sub/a.txt", Size = 5, Hash = "ab", Difference = FileDifferenceType.Remove } } };

            // Default serializer settings write the enum as a number, so the read also checks that
            // the shared options accept that form for Difference.
            string json = JsonSerializer.Serialize(version);
            ChangeLog read = JsonSerializer.Deserialize<ChangeLog>(json, UpdaterUtil.GetJsonSerializerOptions())!;

            Assert.Equal((3, "更新"), (read.VerId, read.Comment));
            DifferenceItem item = Assert.Single(read.ChangeItems!);
            Assert.Equal(("/sub/a.txt", 5L, "ab", FileDifferenceType.Remove), (item.Path, item.Size, item.Hash, item.Difference));
        }
    }
}
