/*
 * Unit tests pin the pure sizing and text rules for sleeves and damper openings: opening
 * allowances, inch formatting, type names, round-size snapping, edit and size checks, type
 * compatibility, keys, stored-state round trips, tag text and crossing matching. The two helpers
 * take inches and divide by 12, so every spec reaches the rules in feet. Each test calls static
 * methods on SleeveTypeRules or DamperOpeningRules directly, with no model or host.
 */
using System;
using FentaRel.Services.Sleeves;
using Xunit;

namespace FentaRel.Tests
{
    public class SleeveRuleTests
    {
        /// <summary>
        /// Builds a round spec with a default length of 8 inches and kind Wall; width and height
        /// are left unset, so a test can set WidthFt later to show that round keys ignore it.
        /// </summary>
        static SleeveTypeSpec Round(double inches, double lengthIn = 8, SleeveTypeKind kind = SleeveTypeKind.Wall) =>
            new SleeveTypeSpec { Kind = kind, Round = true, DiameterFt = inches / 12, LengthFt = lengthIn / 12 };

        /// <summary>
        /// Rectangular counterpart; Round is never set here, and Fire stays false unless the caller
        /// passes true.
        /// </summary>
        static SleeveTypeSpec Rect(double w, double h, double lengthIn = 8, SleeveTypeKind kind = SleeveTypeKind.Wall, bool fire = false) =>
            new SleeveTypeSpec { Kind = kind, WidthFt = w / 12, HeightFt = h / 12, LengthFt = lengthIn / 12, Fire = fire };

        [Fact]
        public void DamperOpeningAddsAllowancesAndGrowsOnlyToAPlausibleBody()
        {
            // A 2 x 1 ft duct with 0.25 ft sides gives 2 + 2 × 0.25 = 2.5 ft wide; the height
            // comes out 1 + 0.5 = 1.5, so the negative bottom adds nothing, and the centre rises
            // by half of the top allowance, 0.25 ft.
            var rect = DamperOpeningRules.Compute(new DamperOpeningInput { DuctWidthFt = 2, DuctHeightFt = 1, SidesFt = 0.25, TopFt = 0.5, BottomFt = -1 });
            Assert.Equal(2.5, rect.WidthFt, 9);
            Assert.Equal(1.5, rect.HeightFt, 9);
            Assert.Equal(0.25, rect.CentreDzFt, 9);
            Assert.Equal("catalog-dims", rect.Reason);
            // A round duct with a measured 1.5 x 3.5 body takes the measured 1.5 width but keeps
            // the height at 1, so the tall measured height is not adopted.
            var measured = DamperOpeningRules.Compute(new DamperOpeningInput { Shape = DamperDuctShape.Round, DuctWidthFt = 1, DuctHeightFt = 5, MeasuredBodyWidthFt = 1.5, MeasuredBodyHeightFt = 3.5 });
            Assert.Equal(1.5, measured.WidthFt, 9);
            Assert.Equal(1, measured.HeightFt, 9);
            Assert.Equal("round-duct-square-body(measured)", measured.Reason);
            // With a measured width but no measured height, the body counts as not read.
            var unread = DamperOpeningRules.Compute(new DamperOpeningInput { Shape = DamperDuctShape.Round, DuctWidthFt = 1, DuctHeightFt = 1, MeasuredBodyWidthFt = 0.9 });
            Assert.Equal("round-duct-body-not-read", unread.Reason);
            // Clearance adds a quarter inch to the 2.5 ft width, written in feet as 0.25 / 12.
            Assert.Equal(2.5 + 0.25 / 12, DamperOpeningRules.WithClearance(rect).WidthFt, 9);
            // A zero duct width throws instead of giving an empty opening.
            Assert.Throws<ArgumentOutOfRangeException>(() => DamperOpeningRules.Compute(new DamperOpeningInput { DuctWidthFt = 0, DuctHeightFt = 1 }));
        }

        /// <summary>
        /// 2.53 in rounds to 2 8/16, which is shown reduced to 1/2. 0.01 rounds to 0, a negative
        /// keeps its sign, and NaN shows a question mark.
        /// </summary>
        [Theory]
        [InlineData(2.53, "2 1/2\"")]
        [InlineData(0.01, "0\"")]
        [InlineData(-0.75, "-3/4\"")]
        [InlineData(12.9375, "12 15/16\"")]
        [InlineData(double.NaN, "?\"")]
        public void InchesShowToTheNearestSixteenth(double inches, string shown) => Assert.Equal(shown, SleeveTypeRules.FormatInches(inches));

        [Fact]
        public void TypeNamesSayShapeFireAndLength()
        {
            // A damper drops the word Fire even when Fire is set, while a fire floor sleeve keeps
            // it.
            Assert.Equal("4\" Round Sleeve, 8\" long", SleeveTypeRules.TypeName(Round(4)));
            Assert.Equal("12\" x 6\" Fire Floor Sleeve, 10\" long", SleeveTypeRules.TypeName(Rect(12, 6, 10, SleeveTypeKind.Floor, true)));
            Assert.Equal("12\" x 6\" Damper Sleeve, 10\" long", SleeveTypeRules.TypeName(Rect(12, 6, 10, SleeveTypeKind.Damper, true)));
            // The refused string also contains 2HR, so the outcome depends on where a rating sits
            // in the text and not only on whether one appears.
            Assert.True(SleeveTypeRules.IsFireRating("1HR|X; 2HR|fsr"));
            Assert.False(SleeveTypeRules.IsFireRating("FR|2HR"));
        }

        /// <summary>
        /// Sizes up to 4 inches snap to whole inches, and larger ones go up to the next even inch
        /// (4.2 and 5 both give 6). 0.2 still gives 1, and a tiny excess over 6 stays at 6 instead
        /// of stepping up.
        /// </summary>
        [Theory]
        [InlineData(0.2, 1)]
        [InlineData(3, 3)]
        [InlineData(4.2, 6)]
        [InlineData(5, 6)]
        [InlineData(6.0000001, 6)]
        public void RoundSleevesSnapToOneTwoThreeFourThenEvenInches(double inches, int snapped) => Assert.Equal(snapped, SleeveTypeRules.SnapRoundInches(inches));

        [Fact]
        public void SizeEditsFollowTheKindAndTheStandardSizes()
        {
            // A length-only edit passes even at the non-standard 5 inches. Changing 4 to 5 is
            // refused with RoundSizes, while 4 to 6 is allowed.
            Assert.Null(SleeveTypeRules.CheckEdit(Round(5), Round(5, 10)));
            Assert.Equal(SleeveTypeRules.RoundSizes, SleeveTypeRules.CheckEdit(Round(4), Round(5)));
            Assert.Null(SleeveTypeRules.CheckEdit(Round(4), Round(6)));
            // Floor sleeves refuse a length change and dampers refuse any size change, each with
            // its own message constant.
            Assert.Equal(SleeveTypeRules.FloorLengthLocked, SleeveTypeRules.CheckEdit(Rect(6, 6, 8, SleeveTypeKind.Floor), Rect(8, 8, 9, SleeveTypeKind.Floor)));
            Assert.Equal(SleeveTypeRules.DamperLocked, SleeveTypeRules.CheckEdit(Rect(6, 6, 8, SleeveTypeKind.Damper), Rect(8, 8, 8, SleeveTypeKind.Damper)));
            // 241 inches is just over 20 ft (240 in). 0.4 in is too small, while 0.5 in in every
            // dimension passes. NaN is reported as not greater than 0.
            Assert.Equal("Keep each size under 20 ft.", SleeveTypeRules.CheckSize(Rect(241, 6)));
            Assert.StartsWith("Use at least", SleeveTypeRules.CheckSize(Rect(0.4, 6)));
            Assert.Null(SleeveTypeRules.CheckSize(Rect(0.5, 0.5, 0.5)));
            Assert.Equal("Enter sizes greater than 0.", SleeveTypeRules.CheckSize(Round(double.NaN)));
        }

        [Fact]
        public void PickedTypesMustSuitTheSleeve()
        {
            // The first flag asks for a rectangular type, a wall spec is refused for a floor
            // sleeve, an 8 inch floor spec is refused against a 9 inch length in feet, and a null
            // pick has its own message.
            Assert.Null(SleeveTypeRules.CheckCompat(SleeveTypeKind.Wall, false, false, Round(4), 0));
            Assert.Equal(SleeveTypeRules.PickRectangular, SleeveTypeRules.CheckCompat(SleeveTypeKind.Wall, true, false, Round(4), 0));
            Assert.Equal("Pick a floor sleeve type.", SleeveTypeRules.CheckCompat(SleeveTypeKind.Floor, false, false, Round(4), 0));
            Assert.Equal(SleeveTypeRules.PickFloorLength, SleeveTypeRules.CheckCompat(SleeveTypeKind.Floor, false, false, Rect(4, 4, 8, SleeveTypeKind.Floor), 9.0 / 12));
            Assert.Equal(SleeveTypeRules.PickFentaRelType, SleeveTypeRules.CheckCompat(SleeveTypeKind.Wall, false, false, null, 0));
            // The third value may fall 1/4000 ft short of 0.5 and still pass, while 0.51 with a
            // zero second value is refused.
            Assert.True(SleeveTypeRules.DimensionOk(0.5, 0.6, 0.5 - 1.0 / 4000));
            Assert.False(SleeveTypeRules.DimensionOk(0.5, 0, 0.51));
        }

        [Fact]
        public void KeysIgnoreUnusedDimensionsAndSubStepNoise()
        {
            // b differs by 1/1024 inch and carries a stray width, yet it shares a's key, so keys
            // drop sub-step noise and the dimensions a round spec does not use.
            var a = Round(4);
            var b = Round(4 + 1.0 / 1024);
            b.WidthFt = 3;
            Assert.Equal(SleeveTypeRules.Key(a), SleeveTypeRules.Key(b));
            // Fire separates wall rectangle keys but not damper keys, matching the names that drop
            // Fire on dampers.
            Assert.NotEqual(SleeveTypeRules.Key(Rect(4, 4, 8, fire: true)), SleeveTypeRules.Key(Rect(4, 4)));
            Assert.Equal(SleeveTypeRules.Key(Rect(4, 4, 8, SleeveTypeKind.Damper, true)), SleeveTypeRules.Key(Rect(4, 4, 8, SleeveTypeKind.Damper)));
        }

        [Fact]
        public void StoredStatesRoundTripAndBadRecordsAreRefused()
        {
            // A width of 1/3 inch is not exact in binary, so the exact equality after the round
            // trip shows that full precision is kept. The name contains ';' and '=', which shows
            // that separators inside values survive.
            var state = new SleeveTypeState { Spec = Rect(1.0 / 3, 6, 8, SleeveTypeKind.Floor, true), UserSized = true, AutoName = "a;b=c" };
            Assert.True(SleeveTypeRules.TryParse(SleeveTypeRules.Serialize(state), out SleeveTypeState back));
            Assert.Equal(state.Spec.WidthFt, back.Spec.WidthFt);
            Assert.Equal("a;b=c", back.AutoName);
            Assert.True(back.Spec.Fire && back.UserSized);
            // Refused records: an unknown kind number 99, version 2, and a NaN diameter.
            Assert.False(SleeveTypeRules.TryParse("v=1;k=99;s=R;d=1;w=0;h=0;l=1", out SleeveTypeState _));
            Assert.False(SleeveTypeRules.TryParse("v=2;k=Wall;s=R;d=1;w=0;h=0;l=1", out SleeveTypeState _));
            Assert.False(SleeveTypeRules.TryParse("v=1;k=Wall;s=R;d=NaN;w=0;h=0;l=1", out SleeveTypeState _));
            // UserPicked is never set, so it reads back false beside a true Apart; the uid
            // contains '|'.
            var occurrence = new SleeveOccurrenceState { TypeUid = "t|1", DiameterFt = 0.5, LengthFt = 1, HostDepthFt = 0.9, Apart = true };
            Assert.True(SleeveTypeRules.TryParse(SleeveTypeRules.Serialize(occurrence), out SleeveOccurrenceState read));
            Assert.Equal("t|1", read.TypeUid);
            Assert.True(read.Apart && !read.UserPicked);
        }

        [Fact]
        public void TagsKeepTheirStyleAndExtraLines()
        {
            // The size line keeps the old 'Ø' style with no space, the elevation line is replaced,
            // and the extra line X is kept.
            Assert.Equal("Ø4\"\nB+ 10'\nX", SleeveTypeRules.ReplaceTagLines("Ø3\"\nB+ 9'\nX", SleeveTypeRules.OccurrenceSizeLine(Round(4), 0, "Ø3\""), "B+ 10'"));
            // An old 'Ø ' line makes a 6 inch rectangle show as a spaced diameter, while an old '6
            // x 6' line gives width by height. With null old text, only the size line is written
            // and the elevation line is dropped.
            Assert.Equal("Ø 6\"", SleeveTypeRules.OccurrenceSizeLine(Rect(6, 6), 0.5, "Ø 5\""));
            Assert.Equal("6\" x 6\"", SleeveTypeRules.ReplaceTagLines(null, SleeveTypeRules.OccurrenceSizeLine(Rect(6, 6), 0.5, "6 x 6"), "B+ 1'"));
            Assert.True(SleeveTypeRules.TagUsesBottomElevation("x\nB+ 1'"));
            // Counting starts at 2 and skips taken names, so with Base and Base (2) taken the
            // result is Base (3).
            Assert.Equal("Base (3)", SleeveTypeRules.UniqueName("Base", n => n == "Base" || n == "Base (2)"));
        }

        [Fact]
        public void ACrossingIsTheSameWhenAxesAgreeAndItStaysInPlane()
        {
            // Opposite axes 5 ft apart sideways and 0.01 off the plane still match at a 0.02
            // tolerance. An offset of 0.05 along the axis, a tilted axis, or a zero axis do not
            // match.
            double[] z = { 0, 0, 1 };
            Assert.True(SleeveTypeRules.SameCrossing(new double[] { 0, 0, 0 }, z, new double[] { 5, 5, 0.01 }, new double[] { 0, 0, -1 }, 0.02));
            Assert.False(SleeveTypeRules.SameCrossing(new double[] { 0, 0, 0 }, z, new double[] { 0, 0, 0.05 }, z, 0.02));
            Assert.False(SleeveTypeRules.SameCrossing(new double[] { 0, 0, 0 }, z, new double[] { 0, 0, 0 }, new double[] { 0, 1, 0.1 }, 0.02));
            Assert.False(SleeveTypeRules.SameCrossing(new double[] { 0, 0, 0 }, new double[] { 0, 0, 0 }, new double[] { 0, 0, 0 }, z, 0.02));
        }
    }
}
