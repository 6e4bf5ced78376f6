/*
 * Checks the numbering and packaging rules only by their outputs: system names reduced to short
 * codes, package and pill numbers that resume after ones already used, level numbers, pipe spool
 * grouping, pipe size parsing and duct package partitioning. Each test builds its input inline and
 * calls a static service or a fresh allocator. The Pipe, Link and Duct helpers build the small
 * parts, edges and nodes that the planner tests chain together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services;
using Xunit;

namespace FentaRel.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// Trailing numbers and punctuation drop away, and some names take a code other than their
        /// initials (Outside Return gives RA, DHR gives DHWR). A name with no letters, or null,
        /// falls back to SYS.
        /// </summary>
        [Theory]
        [InlineData("Heating Hot Water Return 2", "HHWR")]
        [InlineData("Supply Air /", "SA")]
        [InlineData("Glycol Supply 2", "GLS")]
        [InlineData("Lab Waste", "LABW")]
        [InlineData("Lab Vac", "LABVAC")]
        [InlineData("Outside Return", "RA")]
        [InlineData("NAT-GAS MAIN", "GAS")]
        [InlineData("DHR", "DHWR")]
        [InlineData("Zone-01a", "ZONE")]
        [InlineData("--", "SYS")]
        [InlineData(null, "SYS")]
        public void SystemNamesBecomeTheirShortCode(string name, string code) => Assert.Equal(code, SystemCode.Normalize(name));

        [Fact]
        public void PackageNumbersContinueAfterTheHighestExistingOnePerPrefix()
        {
            // Existing and reserved numbers both count, matched without case or outer spaces. For
            // SA on level 2 the highest plain number is the reserved 009, so the next is 010.
            // SA-L3-010 and junk do not count, and A003 feeds only the KIT series, which resumes
            // at 004.
            var numbers = new PackageNumberingAllocator(new[] { "sa-L2-007", "SA-L2-KIT-A003", "SA-L3-010", "junk" }, new PackageNumberingOptions(null, new[] { " SA-L2-009 " }));
            Assert.Equal("SA-L2-010", numbers.NextPackage(" sa ", 2));
            Assert.Equal("SA-L2-011", numbers.NextPackage("SA", 2));
            Assert.Equal("SA-L2-KIT-004", numbers.NextLoosePackage("SA", 2));
            Assert.Equal("RA-L2-001", numbers.NextPackage("RA", 2));
            // An area of 3 adds an A3 segment. SA-L2-007 lacks that segment and so belongs to
            // another series, which is why numbering restarts at 001.
            var area = new PackageNumberingAllocator(new[] { "SA-L2-007" }, new PackageNumberingOptions(3));
            Assert.Equal("SA-L2-A3-001", area.NextPackage("SA", 2));
        }

        [Fact]
        public void PillNumbersContinueAfterAPillAlreadyWrittenInTheModel()
        {
            // The pill exists only as an FF_PillNumber value in the model, so P2 below can only
            // come from SeedCounters reading it back into the first map.
            string pill = DuctPackageService.NextPill(new Dictionary<string, int>(), "SA", 2);
            var doc = ModelJobTests.Open(@"{ ""info"": {}, ""elements"": [
                { ""id"": 10, ""class"": ""FamilyInstance"", ""category"": ""OST_DuctCurves"", ""parameters"": { ""FF_PillNumber"": """ + pill + @""" } } ] }");
            var seeded = new Dictionary<string, int>();
            DuctPackageService.SeedCounters(doc, seeded, new Dictionary<string, int>());
            Assert.Equal("SA-L2-P2", DuctPackageService.NextPill(seeded, "SA", 2));
        }

        [Fact]
        public void PackageNumbersRefuseBadSystemsLevelsAreasAndHugeCounters()
        {
            var numbers = new PackageNumberingAllocator(null);
            Assert.Throws<ArgumentException>(() => numbers.NextPackage("S A", 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => numbers.NextPackage("SA", -1));
            Assert.Throws<ArgumentOutOfRangeException>(() => new PackageNumberingOptions(0));
            // 99999999999 does not fit in an int, so construction fails. int.MaxValue is read, but
            // the number after it would overflow, so that failure waits for NextPackage.
            Assert.Throws<InvalidOperationException>(() => new PackageNumberingAllocator(new[] { "SA-L1-99999999999" }));
            Assert.Throws<InvalidOperationException>(() => new PackageNumberingAllocator(new[] { "SA-L1-" + int.MaxValue }).NextPackage("SA", 1));
        }

        [Fact]
        public void LevelsKeepTheirNamedNumberAndTheRestFillGapsByElevation()
        {
            var levels = new[]
            {
                new PackageLevel { Id = 1, Name = "Level 2 - Office", Elevation = 12 },
                new PackageLevel { Id = 2, Name = "Mezzanine", Elevation = 6 },
                new PackageLevel { Id = 3, Name = "L2", Elevation = 24 },
                new PackageLevel { Id = 4, Name = "Roof", Elevation = double.NaN },
                new PackageLevel { Id = 5, Name = "Ground", Elevation = 0 },
            };
            // Id 1 keeps the 2 in its name; id 3's L2 also names 2 but does not get it. The free
            // numbers 1, 3, 4 and 5 go by rising elevation: Ground (0) gets 1, Mezzanine (6) gets
            // 3, id 3 (24) gets 4, and Roof, with a NaN elevation, comes last at 5.
            var numbers = PackageLevelNumbering.Build(levels);
            Assert.Equal(new[] { 2, 3, 4, 5, 1 }, new long[] { 1, 2, 3, 4, 5 }.Select(id => numbers[id]));
        }

        /// <summary>
        /// Each part spans one unit along X from x, so positions double as lengths in the length
        /// limits below.
        /// </summary>
        static PipePackagePlanner.Part Pipe(long id, double x, string bucket = "CHWS-4") => new PipePackagePlanner.Part
        {
            Id = id, Bucket = bucket, Envelope = new PipePackagePlanner.Bounds { MinX = x, MaxX = x + 1, MaxY = 0.5, MaxZ = 0.5 }
        };

        static PipePackagePlanner.Edge Link(long a, long b, bool blocked = false) => new PipePackagePlanner.Edge { A = a, B = b, Blocked = blocked };

        [Fact]
        public void PipeSpoolsStayWithinPartsAndTransportLength()
        {
            var run = Enumerable.Range(0, 6).Select(i => Pipe(i, i)).ToList();
            var links = Enumerable.Range(0, 5).Select(i => Link(i, i + 1)).ToList();
            var byCount = PipePackagePlanner.Create(run, links, 3, 40);
            Assert.Equal(new[] { "0,1,2", "3,4,5" }, byCount.Packages.Select(p => string.Join(",", p.OrderBy(i => i))));
            // With a 2.5 limit, two adjacent parts span 2 but three would span 3, so every spool
            // holds two.
            var byLength = PipePackagePlanner.Create(run, links, 10, 2.5);
            Assert.All(byLength.Packages, p => Assert.Equal(2, p.Count));
            Assert.Throws<ArgumentOutOfRangeException>(() => PipePackagePlanner.Create(run, links, 0, 40));
        }

        [Fact]
        public void PipeSpoolsBreakAtBlockedLinksBucketsAndUnmeasuredParts()
        {
            var parts = new List<PipePackagePlanner.Part> { Pipe(1, 0), Pipe(2, 1), Pipe(3, 2, "CHWS-3"), Pipe(4, 3), Pipe(5, 4), Pipe(6, 5) };
            parts[4].Envelope = null;
            // The blocked 1-2 link parts 1 and 2 despite the unblocked 2-1 link. Part 3 is cut off
            // by its bucket, unmeasured 5 stands alone, and 4 joins 6 through the direct 4-6 link.
            var plan = PipePackagePlanner.Create(parts, new[] { Link(1, 2, true), Link(2, 1), Link(2, 3), Link(3, 4), Link(4, 5), Link(5, 6), Link(4, 6) }, 10, 40);
            Assert.Equal(new[] { "1", "2", "3", "4,6", "5" }, plan.Packages.Select(p => string.Join(",", p.OrderBy(i => i))).OrderBy(s => s));
            Assert.Single(plan.ReviewMessages);
            var tooLong = Pipe(7, 0);
            tooLong.Envelope.MaxX = 50;
            Assert.Contains("exceeds the transport envelope", PipePackagePlanner.Create(new[] { tooLong }, new PipePackagePlanner.Edge[0], 10, 40).ReviewMessages[0]);
        }

        /// <summary>
        /// A size pair gives its first dimension. Anything not understood, including a zero
        /// denominator or a DN size, reads as 0.
        /// </summary>
        [Theory]
        [InlineData("1-1/2\"", 1.5)]
        [InlineData("1 1/2 in", 1.5)]
        [InlineData("3/4", 0.75)]
        [InlineData("50 mm", 50 / 25.4)]
        [InlineData("1'", 12)]
        [InlineData("4 x 2 in", 4)]
        [InlineData("4 x ?", 0)]
        [InlineData("1/0", 0)]
        [InlineData("DN50", 0)]
        public void PipeSizesAreReadConservatively(string text, double inches) => Assert.Equal(inches, PipePackagePlanner.ParseInches(text), 9);

        [Fact]
        public void FieldJointsAndValveAndFlexRules()
        {
            Assert.True(PipePackagePlanner.IsFieldBoundary("welded", "grooved", false));
            Assert.False(PipePackagePlanner.IsFieldBoundary("threaded", "welded", false));
            Assert.True(PipePackagePlanner.IsFieldBoundary("welded", "threaded", true));
            // Small means up to and including 2 in; 0, which is what an unread size parses to, is
            // not small.
            Assert.True(PipePackagePlanner.IsSmallIsolationValve(2));
            Assert.False(PipePackagePlanner.IsSmallIsolationValve(2.5));
            Assert.False(PipePackagePlanner.IsSmallIsolationValve(0));
            Assert.True(PipePackagePlanner.IsFlexIdentity("Flex Connector"));
            Assert.False(PipePackagePlanner.IsFlexIdentity("Flexonic Tee"));
        }

        static DuctPackageNode Duct(long id, params long[] neighbors) => new DuctPackageNode { Id = id, System = "SA", Level = 1, ServiceId = 7, Neighbors = neighbors };

        [Fact]
        public void DuctPackagesGrowFromRunEndsWithinTheCapAndBoundary()
        {
            var other = Duct(5, 4);
            other.Level = 2;
            // Chain 1-2-3-4 under a cap of 2 grows from both run ends, so 4's package lists 4
            // before 3. Node 5 on level 2 stays alone though linked to 4, and the null entry is
            // skipped.
            var packages = DuctPackagePlanner.Partition(new[] { Duct(1, 2), Duct(2, 3), Duct(3, 4), Duct(4), other, null }, 2);
            Assert.Equal(new[] { "1,2", "4,3", "5" }, packages.Select(p => string.Join(",", p)));
            // A cap of 0 sets no limit here, and the two entries with id 1 combine their
            // neighbours, so all four nodes form one package. Entries that share an id but differ
            // in system throw instead.
            Assert.Single(DuctPackagePlanner.Partition(new[] { Duct(1, 2), Duct(2), Duct(1, 3), Duct(3) }, 0));
            var conflict = Duct(1);
            conflict.System = "RA";
            Assert.Throws<InvalidOperationException>(() => DuctPackagePlanner.Partition(new[] { Duct(1), conflict }, 0));
        }
    }
}
