using System.IO;
using System.Linq;
using FentaRel.Services.Coordination;
using Xunit;

namespace FentaRel.Tests
{
    public class DeclineStoreTests
    {
        [Fact]
        public void ADeclineLastsAcrossStoresOnOneFileAndRestoreUndoesOnlyItsOwnPart()
        {
            string path = Path.Combine(Path.GetTempPath(), "FentaRelTests_declines_" + System.Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                var first = new DeclineStore(path);
                // Two stores on one file see each other's additions.
                var second = new DeclineStore(path);
                first.Add("exact-1", "lasting-1");
                // Contains matches on the lasting key even when the exact key differs.
                Assert.True(second.Contains("other", "lasting-1"));
                Assert.False(second.ContainsExact("exact-1"));
                // Add returns what it changed, so Restore undoes only "lasting-2" and keeps
                // "exact-1" and "lasting-1" from the first add.
                var again = first.Add("exact-1", "lasting-2");
                first.Restore(again);
                Assert.True(first.ContainsExact("exact-1"));
                Assert.False(second.Contains(null, "lasting-2"));
                Assert.True(second.Contains(null, "lasting-1"));
                first.Remove("exact-1", "lasting-1");
                Assert.False(second.Contains("exact-1", "lasting-1"));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void OnlyTheNewestFiveHundredDeclinesAreKept()
        {
            // A null path keeps the store in memory only.
            var memory = new DeclineStore(null);
            // Cap + 1 keys evict only the oldest one, "k0".
            foreach (int i in Enumerable.Range(0, DeclineStore.Cap + 1)) memory.Add(null, "k" + i);
            Assert.False(memory.Contains(null, "k0"));
            Assert.True(memory.Contains(null, "k1"));
            Assert.True(memory.Contains(null, "k500"));
        }
    }
}
