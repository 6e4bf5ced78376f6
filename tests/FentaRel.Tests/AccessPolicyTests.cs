/*
 * Checks the rules that decide whether a licence server answer or a cached beta approval still
 * grants use of the add-in. Each test starts from one valid input, built by the Answer helper or
 * written as a literal object, and changes a single field, so each assertion isolates one rule.
 */
using System;
using System.IO;
using FentaRel.Services.Auth;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FentaRel.Tests
{
    public class AccessPolicyTests
    {
        /// <summary>
        /// The expiry sits leaseMinutes after the fixed server time, and the trial window spans
        /// seven days.
        /// </summary>
        static JObject Answer(string state, bool allowed, int leaseMinutes, string minimumVersion = null) => new JObject
        {
            ["ok"] = true, ["allowed"] = allowed, ["state"] = state,
            ["serverNow"] = "2026-12-01T10:00:00Z",
            ["effectiveExpiresUtc"] = DateTime.Parse("2026-12-01T10:00:00Z").ToUniversalTime().AddMinutes(leaseMinutes).ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["trialStartedUtc"] = "2026-11-28T00:00:00Z", ["trialEndsUtc"] = "2026-12-05T00:00:00Z",
            ["minBuildVersion"] = minimumVersion
        };

        [Fact]
        public void AllowedAnswerNeedsAShortLeaseAndAPayingState()
        {
            // Fifteen minutes is the longest lease accepted; 16 fails, and so does 0, an expiry
            // equal to the server time.
            Assert.Equal("paid", (string)AddinAccessPolicy.Validate(Answer("paid", true, 15))["state"]);
            Assert.Throws<InvalidDataException>(() => AddinAccessPolicy.Validate(Answer("paid", true, 16)));
            Assert.Throws<InvalidDataException>(() => AddinAccessPolicy.Validate(Answer("paid", true, 0)));
            Assert.Throws<InvalidDataException>(() => AddinAccessPolicy.Validate(Answer("expired", true, 10)));
            var longTrial = Answer("trial", true, 10);
            // Starting the trial a week earlier stretches its window to fifteen days, which is
            // refused.
            longTrial["trialStartedUtc"] = "2026-11-20T00:00:00Z";
            Assert.Throws<InvalidDataException>(() => AddinAccessPolicy.Validate(longTrial));
            var localTime = Answer("paid", true, 10);
            // Without the trailing Z the server time is not marked as UTC.
            localTime["serverNow"] = "2026-12-01T10:00:00";
            Assert.Throws<InvalidDataException>(() => AddinAccessPolicy.Validate(localTime));
        }

        [Fact]
        public void IsAllowedWithinLeaseOnlyAndNeverOnAnExpiredBuild()
        {
            var paid = Answer("paid", true, 10, "2.1");
            Assert.True(AddinAccessPolicy.IsAllowed(paid, TimeSpan.FromMinutes(9), false, "2.1.0.0"));
            Assert.False(AddinAccessPolicy.IsAllowed(paid, TimeSpan.FromMinutes(10), false, "2.1.0.0"));
            Assert.False(AddinAccessPolicy.IsAllowed(paid, TimeSpan.FromMinutes(1), true, "2.1.0.0"));
            Assert.False(AddinAccessPolicy.IsAllowed(paid, TimeSpan.FromMinutes(-1), false, "2.1.0.0"));
            Assert.False(AddinAccessPolicy.IsAllowed(paid, TimeSpan.FromMinutes(1), false, "2.0.9"));
            Assert.False(AddinAccessPolicy.IsAllowed(paid, TimeSpan.FromMinutes(1), false, null));
            Assert.False(AddinAccessPolicy.IsAllowed(Answer("denied", false, 10), TimeSpan.Zero, false, "3.0"));
        }

        [Fact]
        public void CachedApprovalLapsesWithTheBuildOrItsExpiry()
        {
            var now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
            var cached = new JObject { ["betaApproved"] = true, ["expiresUtc"] = "2026-12-02T00:00:00Z" };
            Assert.True((bool)BetaAccessCachePolicy.Revalidate(cached, now, false)["betaApproved"]);
            var expiredBuild = BetaAccessCachePolicy.Revalidate(cached, now, true);
            Assert.False((bool)expiredBuild["betaApproved"]);
            Assert.Contains("beta build has expired", (string)expiredBuild["message"]);
            // Revalidate leaves its input alone: the cached object keeps its approval after the
            // expired-build call.
            Assert.True((bool)cached["betaApproved"]);
            cached["expiresUtc"] = "not a date";
            Assert.False((bool)BetaAccessCachePolicy.Revalidate(cached, now, false)["betaApproved"]);
            // A future check time is not recent, one exactly a full window old still is, and a
            // false last argument makes it not recent either way.
            Assert.False(BetaAccessCachePolicy.IsRecent(now.AddMinutes(1), now, TimeSpan.FromHours(1), true));
            Assert.True(BetaAccessCachePolicy.IsRecent(now.AddHours(-1), now, TimeSpan.FromHours(1), true));
            Assert.False(BetaAccessCachePolicy.IsRecent(now.AddHours(-1), now, TimeSpan.FromHours(1), false));
        }
    }
}
