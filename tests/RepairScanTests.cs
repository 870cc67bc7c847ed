/*
 * Checks FileHashInfo's rules for matching and orphans and FileHashList's lookups, building each
 * entry with only the hash fields its case needs.
 */
using NewRepairTool;
using Xunit;

namespace JaltevoTests
{
    /// <summary>
    /// The repair tool's rules for what a scan found: an empty hash stands for a side that has no
    /// file.
    /// </summary>
    public class RepairScanTests
    {
        [Fact]
        public void IsMatchedCountsOneSidedEntriesOnlyWithoutOrphans()
        {
            FileHashInfo localOnly = new FileHashInfo { LocalHash = "ab12" };
            FileHashInfo remoteOnly = new FileHashInfo { RemoteHash = "ab12" };
            FileHashInfo differing = new FileHashInfo { LocalHash = "ab12", RemoteHash = "cd34" };
            FileHashInfo same = new FileHashInfo { LocalHash = "ab12", RemoteHash = "ab12" };

            // A one-sided entry counts as matched only when the argument is false. Two different
            // hashes do not match with false, and two equal hashes match with true.
            Assert.True(localOnly.IsMatched(false));
            Assert.True(remoteOnly.IsMatched(false));
            Assert.False(differing.IsMatched(false));
            Assert.False(localOnly.IsMatched(true));
            Assert.False(remoteOnly.IsMatched(true));
            Assert.True(same.IsMatched(true));

            // A local orphan has a local hash and no remote one, and a remote orphan is the
            // reverse; an entry with both hashes is neither.
            Assert.True(localOnly.IsLocalOrphan());
            Assert.False(localOnly.IsRemoteOrphan());
            Assert.True(remoteOnly.IsRemoteOrphan());
            Assert.False(same.IsLocalOrphan() || same.IsRemoteOrphan());
        }

        [Fact]
        public void FileHashListFindsByPathIgnoringCaseAndListsLocalOrphans()
        {
            FileHashInfo pak = new FileHashInfo { RelativePath = @"Game\Data.pak", RemoteHash = "ab12" };
            FileHashInfo orphan = new FileHashInfo { RelativePath = @"game\old.pak", LocalHash = "LocalOrphan" };
            FileHashList list = new FileHashList { pak, orphan };

            // The lookup ignores case in the path, returns the stored instance itself and gives
            // null when no entry matches.
            Assert.Same(pak, list.GetByRelativePath(@"game\data.pak"));
            Assert.Null(list.GetByRelativePath(@"game\missing.pak"));
            Assert.Equal(new[] { orphan }, list.GetLocalOrphans());
        }
    }
}
