/*
 * Pins BetaBuildPolicy's rules through its static methods: when a build counts as expired, how a
 * build-date stamp is parsed, and which channel name comes out. The expiry cases are built from
 * Stamp and BuildTtlDays, so they follow whatever TTL the policy declares.
 */
using System;
using FentaRel.Services;
using Xunit;

namespace FentaRel.Tests
{
    public class BetaBuildPolicyTests
    {
        /// <summary>
        /// DateTimeKind.Utc makes ToString("o") end in "Z", which is the form the strict parser in
        /// PublicBetaStampMustBeRoundTripUtc accepts.
        /// </summary>
        static readonly DateTime Stamp = new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void PublicBetaWithoutStampIsExpired()
        {
            // The build writes no build-date stamp, so the public beta stays closed.
            Assert.True(BetaBuildPolicy.IsExpired(true, true, null, DateTime.UtcNow));
            // A missing stamp expires the build only when both leading flags are true; clearing
            // either one keeps it alive.
            Assert.False(BetaBuildPolicy.IsExpired(true, false, null, DateTime.UtcNow));
            Assert.False(BetaBuildPolicy.IsExpired(false, true, null, DateTime.UtcNow));
        }

        [Fact]
        public void ExpiryInstantIsAliveAndOneTickLaterIsExpired()
        {
            DateTime expires = Stamp.AddDays(BetaBuildPolicy.BuildTtlDays);
            // The expiry instant itself still counts as alive. One tick later, or any clock
            // reading before the stamp, counts as expired.
            Assert.False(BetaBuildPolicy.IsExpired(true, true, Stamp, expires));
            Assert.True(BetaBuildPolicy.IsExpired(true, true, Stamp, expires.AddTicks(1)));
            Assert.True(BetaBuildPolicy.IsExpired(true, true, Stamp, Stamp.AddTicks(-1)));
            // Adding the TTL this close to DateTime.MaxValue would throw, and the method must
            // return null instead.
            Assert.Null(BetaBuildPolicy.BuildExpiresUtc(DateTime.MaxValue.AddDays(-1)));
        }

        [Fact]
        public void PublicBetaStampMustBeRoundTripUtc()
        {
            Assert.Equal(Stamp, BetaBuildPolicy.ParseBuildDateUtc(Stamp.ToString("o"), true));
            // In strict mode a +02:00 offset and a bare date are both refused, even though each
            // names a real instant.
            Assert.Null(BetaBuildPolicy.ParseBuildDateUtc("2026-11-01T00:00:00.0000000+02:00", true));
            Assert.Null(BetaBuildPolicy.ParseBuildDateUtc("2026-11-01", true));
            Assert.NotNull(BetaBuildPolicy.ParseBuildDateUtc("2026-11-01", false));
        }

        [Fact]
        public void ChannelResolution()
        {
            // A true first argument gives "beta" whatever channel is named; " Production " also
            // maps to "beta" despite its padding and capital.
            Assert.Equal("beta", BetaBuildPolicy.ResolveChannel(true, "development", null));
            Assert.Equal("beta", BetaBuildPolicy.ResolveChannel(false, " Production ", null));
            // Blank and unknown entries in the list, and a null list, all fall back to
            // "development".
            Assert.Equal("development", BetaBuildPolicy.ResolveChannel(false, null, new[] { " ", "nightly" }));
            Assert.Equal("development", BetaBuildPolicy.ResolveChannel(false, null, null));
        }
    }
}
