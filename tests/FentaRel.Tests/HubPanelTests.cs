/*
 * Covers two routing policies. PanelNavigationPolicy.Evaluate turns a hub route, a panel path and
 * a tool into a navigation kind plus a normalised section and target. The TerminalDropRoutePolicy
 * geometry helpers handle transitions, arcs and face extents, including the fallbacks for NaN and
 * equal sizes.
 */
using FentaRel.Services.Routing;
using FentaRel.UI;
using Xunit;

namespace FentaRel.Tests
{
    public class HubPanelTests
    {
        static PanelNavigationKind Open(string path, string tool, out string section, out string target) =>
            PanelNavigationPolicy.Evaluate("hub/open-panel", path, tool, out section, out target);

        [Fact]
        public void OpenPanelNamesAKnownSectionInAnySpelling()
        {
            // Slashes, the panel/ prefix, case and padding are stripped, giving section clash and
            // target detect.
            Assert.Equal(PanelNavigationKind.Popup, Open("/panel/Clash/", " detect ", out var section, out var target));
            Assert.Equal("clash", section);
            Assert.Equal("detect", target);
            // A blank tool gives a null target.
            Assert.Equal(PanelNavigationKind.Popup, Open("sheets", " ", out section, out target));
            Assert.Null(target);
            Assert.Equal(PanelNavigationKind.ApiRequired, Open("Properties", null, out section, out _));
            Assert.Equal(PanelNavigationKind.Invalid, Open("panel/", null, out _, out _));
            Assert.Equal(PanelNavigationKind.Invalid, Open("settings", null, out section, out _));
            Assert.Null(section);
            // Only the exact route counts as navigation; a near spelling gives NotNavigation.
            Assert.Equal(PanelNavigationKind.NotNavigation, PanelNavigationPolicy.Evaluate("hub/open-panels", "clash", null, out _, out _));
        }

        [Fact]
        public void TerminalDropTransitionsAndArcs()
        {
            // The expected length is 0.25 / tan(π/8), about 0.604 ft, while equal sizes or NaN
            // fall back to TransitionMinFt.
            Assert.Equal(0.25 / System.Math.Tan(System.Math.PI / 8), TerminalDropRoutePolicy.RevitTransitionFt(1, 0.5, 0.5), 12);
            Assert.Equal(TerminalDropRoutePolicy.TransitionMinFt, TerminalDropRoutePolicy.RevitTransitionFt(0.5, 0.5, 0.5));
            Assert.Equal(TerminalDropRoutePolicy.TransitionMinFt, TerminalDropRoutePolicy.RevitTransitionFt(double.NaN, 1, 0.5));
            // The values agree with θ / (2 sin(θ/2)) for arc over chord: its limit 1 at 0 and
            // exactly π/2 at π. Separately, 2.5 rad, about 1.59 quarter turns, snaps to 2 quarter
            // turns, which is π.
            Assert.Equal(1, TerminalDropRoutePolicy.ArcPerChord(0));
            Assert.Equal(System.Math.PI / 2, TerminalDropRoutePolicy.ArcPerChord(System.Math.PI), 12);
            Assert.Equal(System.Math.PI, TerminalDropRoutePolicy.SnapToQuarterTurn(2.5), 12);
            Assert.Equal(1.0, TerminalDropRoutePolicy.FaceExtentFt("Round", 0, 0, 0.5, false));
            Assert.True(double.IsNaN(TerminalDropRoutePolicy.FaceExtentFt("Rectangular", 1, 0, 0, true)));
        }
    }
}
