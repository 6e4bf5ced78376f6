using System;
using System.Collections.Generic;
using FentaRel.Services.Coordination;
using Xunit;

namespace FentaRel.Tests
{
    public class CoordinationPolicyTests
    {
        const string Uid = "0a1b2c3d-0000-4000-8000-00000000abcd-0001e240";
        /// <summary>
        /// Fixed clock so that the freshness window in the refusals below is deterministic.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        static readonly ModelReference Model = new ModelReference { Key = "m1", Revision = "life1:7" };

        static FocusRequest Click(Action<FocusRequest> change = null)
        {
            var request = new FocusRequest
            {
                Id = "r1", PackageId = "p1", IssueId = "i1", TargetHost = "Revit", TargetClientId = "w1", TargetModelKey = "m1",
                TargetRevision = "life1:7", CreatedUtc = "2026-12-01T11:59:00Z",
                Elements = new List<ElementReference> { new ElementReference { SourceModelId = "s1", RevitUniqueId = Uid } }
            };
            change?.Invoke(request);
            return request;
        }

        static string Refusal(Action<FocusRequest> change) =>
            Assert.ThrowsAny<InvalidOperationException>(() => CoordinationPolicy.ValidateFocus(Click(change), "w1", Model, Now)).Message;

        [Fact]
        public void AClashClickMustBeWholeRecentAndForTheModelInFront()
        {
            CoordinationPolicy.ValidateFocus(Click(), "w1", Model, Now);
            // An older revision within the same lifetime ("life1:6" against "life1:7") is still
            // accepted.
            CoordinationPolicy.ValidateFocus(Click(r => r.TargetRevision = "life1:6"), "w1", Model, Now);
            Assert.Contains("another Revit window", Refusal(r => r.TargetClientId = "w2"));
            Assert.Contains("not the one in front", Refusal(r => r.TargetModelKey = "m2"));
            // Created 2 min 1 s before Now is too old, while 1 min (the default click) passes.
            Assert.Contains("busy for too long", Refusal(r => r.CreatedUtc = "2026-12-01T11:57:59Z"));
            // Created 31 s after Now is refused as well, so future timestamps are not trusted.
            Assert.Contains("busy for too long", Refusal(r => r.CreatedUtc = "2026-12-01T12:00:31Z"));
            // A different lifetime prefix ("life2" against "life1") means the model was reopened.
            Assert.Contains("closed and opened again", Refusal(r => r.TargetRevision = "life2:7"));
            // Numeric ids are accepted only at the exact revision; an older revision refuses them
            // even when AllowNumericIds is set.
            Assert.Contains("element numbers were confirmed", Refusal(r => { r.TargetRevision = "life1:6"; r.AllowNumericIds = true; }));
            // Every element of one click must come from a single source model.
            Assert.Contains("different models", Refusal(r => r.Elements.Add(new ElementReference { SourceModelId = "s2", RevitUniqueId = Uid })));
            // A trailing newline makes the unique id invalid instead of being trimmed away.
            Assert.Contains("damaged identity", Refusal(r => r.Elements[0].RevitUniqueId = Uid + "\n"));
        }

        [Fact]
        public void ElementIdentityPrefersTheUniqueIdAndNumbersNeedConfirmation()
        {
            // When both ids are present, the unique id wins.
            Assert.Equal("uid:" + Uid, CoordinationPolicy.Identifier(new ElementReference { RevitUniqueId = Uid, RevitElementId = "5" }, true));
            Assert.Equal("id:42", CoordinationPolicy.Identifier(new ElementReference { RevitElementId = "42" }, true));
            // A bare element number needs the confirmation flag; without it the status is
            // "needs-review".
            Assert.Equal("needs-review", Assert.Throws<CoordinationResolutionException>(() => CoordinationPolicy.Identifier(new ElementReference { RevitElementId = "42" }, false)).Status);
            // Negative element numbers are refused even when confirmed.
            Assert.Equal("unproven-evidence", Assert.Throws<CoordinationResolutionException>(() => CoordinationPolicy.Identifier(new ElementReference { RevitElementId = "-42" }, true)).Status);
            // An "ambiguous" identity status overrides an otherwise valid unique id.
            Assert.Equal("ambiguous-candidates", Assert.Throws<CoordinationResolutionException>(() => CoordinationPolicy.Identifier(new ElementReference { RevitUniqueId = Uid, IdentityStatus = "ambiguous" }, true)).Status);
        }

        [Fact]
        public void PackagesMatchByHashBeforePathAndLiveOnesOnlyByFileHash()
        {
            var byPath = new CoordinationPolicy.RegisteredSource { SourcePath = "/models/a.nwd" };
            var byHash = new CoordinationPolicy.RegisteredSource { SourceSha256 = "ABC" };
            var package = new CoordinationPackage { Id = "p1", FileName = "/models/a.nwd", SourceHash = "abc", SourceFileHash = "def" };
            // Hashes compare case-insensitively ("ABC" against "abc"), and a hash match outranks a
            // path match.
            Assert.Equal("hash", CoordinationPolicy.Match(package, new[] { byPath, byHash }).MatchedBy);
            package.SourceKind = "NavisworksLive";
            // For a live package, SourceHash is ignored and only the file hash "def" counts; that
            // does not match "ABC", so the path decides.
            Assert.Equal("path", CoordinationPolicy.Match(package, new[] { byPath, byHash }).MatchedBy);
            // The package id compares case-insensitively ("P1" finds "p1"), and an unknown id
            // gives null.
            Assert.Equal("def", CoordinationPolicy.SavedFileHash(package, "P1"));
            Assert.Null(CoordinationPolicy.SavedFileHash(package, "p2"));
            // No registrations give "none" rather than an exception.
            Assert.Equal("none", CoordinationPolicy.Match(package, null).MatchedBy);
        }

        [Fact]
        public void KeysLifetimesAndFetchBackoff()
        {
            // The parts are kept apart, so "a"+"bc" and "ab"+"c" produce different keys. An empty
            // part yields no key.
            Assert.NotEqual(CoordinationPolicy.LinkedKey("a", "bc", "d"), CoordinationPolicy.LinkedKey("ab", "c", "d"));
            Assert.Null(CoordinationPolicy.LinkedKey("a", "", "d"));
            Assert.StartsWith("fentarel-v1:", CoordinationPolicy.ModelKey("x"));
            // The lifetime is the part before the colon, and an empty one never matches.
            Assert.False(CoordinationPolicy.SameLifetime(":1", ":2"));
            Assert.True(CoordinationPolicy.SameLifetime("a:1", "a:2"));
            // Backoff: no delay before the first retry, 60 s after three failures, and a cap of
            // 300 s that even int.MaxValue must not overflow.
            Assert.Equal(TimeSpan.Zero, CoordinationPolicy.FetchRetryDelay(0));
            Assert.Equal(TimeSpan.FromSeconds(60), CoordinationPolicy.FetchRetryDelay(3));
            Assert.Equal(TimeSpan.FromSeconds(300), CoordinationPolicy.FetchRetryDelay(int.MaxValue));
            // An unknown operation is permanent and is not retried.
            Assert.True(CoordinationPolicy.IsPermanentFetchError("Unknown local operation: x"));
        }
    }
}
