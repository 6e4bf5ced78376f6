/*
 * Checks the duct and pipe sizing maths in DuctCalc and PipeCalc, and the default readouts of the
 * two calculator dialogs. The formula tests size a duct or pipe and feed the result back into the
 * forward formula, which must return the target. The dialog tests read the label texts that each
 * form computes when it is constructed.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using FentaRel.Services;
using FentaRel.UI;
using Xunit;

namespace FentaRel.Tests
{
    public class CalculatorTests
    {
        // The Ductulator and Pipeulator commands show these dialogs; each sizes its default inputs on opening.
        static string Shown(Form form)
        {
            // The using block disposes the form once its labels have been read. Only labels
            // directly on the form are collected, not labels inside panels. Joining them with " |
            // " lets Assert.Contains match any one label.
            using (form) return string.Join(" | ", form.Controls.OfType<Label>().Select(l => l.Text));
        }

        [Fact]
        public void DuctulatorSizesTheDefaultFlowByTheStricterLimit()
        {
            // 1000 cfm: 0.08 in.wg asks 14.84 in, 1500 fpm asks 11.06 in; the larger wins.
            string shown = Shown(new DuctulatorForm());
            Assert.Contains("Ø 14.84\" (15\" nominal)", shown);
            // 832 fpm is the velocity at the exact 14.84 in bore, not at 15 in. 1000 cfm over
            // π·(14.84/12)²/4 ≈ 1.201 ft² gives ≈ 832; a 15 in duct would give ≈ 815.
            Assert.Contains("832 fpm", shown);
            // Friction governs the size here, so the friction readout equals the 0.08 target.
            Assert.Contains("0.080 in.wg/100ft", shown);
        }

        [Fact]
        public void PipeulatorRoundsTheRequiredBoreUpToAStandardSize()
        {
            // 20 gpm in copper: 4 ft/100ft asks 1.460 in, 8 fps asks 1.011 in; 1-1/2" is the next size.
            string shown = Shown(new PipeulatorForm());
            Assert.Contains("1-1/2\"  (ID 1.505\")", shown);
            // 20 gpm is ≈ 0.0446 ft³/s; the 1.505 in bore has ≈ 0.01235 ft², so the velocity is ≈
            // 3.6 fps.
            Assert.Contains("3.6 fps", shown);
            // The standard bore is larger than the 1.460 in that 4 ft/100ft asks for, so the
            // actual head loss falls below the target.
            Assert.Contains("3.45 ft/100ft", shown);
            Assert.Contains("1.50 psi/100ft", shown);
        }

        [Fact]
        public void DuctSizingInvertsItsFrictionAndVelocityFormulas()
        {
            double d = DuctCalc.RoundDiameterForFriction(2000, 0.1);
            // The diameter solved for 0.1 in.wg gives back 0.1 to 9 places, so the two formulas
            // are exact inverses.
            Assert.Equal(0.1, DuctCalc.FrictionRoundInWgPer100(2000, d), 9);
            Assert.Equal(1000, DuctCalc.VelocityRoundFpm(2000, DuctCalc.RoundDiameterForVelocity(2000, 1000)), 6);
            // 12 × 12 in is 1 ft², so 1000 cfm moves at 1000 fpm.
            Assert.Equal(1000, DuctCalc.VelocityRectFpm(1000, 12, 12), 9);
            double width = DuctCalc.RectWidthForFrictionAtHeight(2000, 10, 0.1);
            // The rectangle's width is chosen so that its equivalent round diameter equals the
            // round duct's diameter at the same friction.
            Assert.Equal(d, DuctCalc.EquivalentRoundDiameter(width, 10), 6);
            // A flow far beyond what a 4 in height carries at 0.01 returns exactly 200, so the
            // width result is bounded there.
            Assert.Equal(200, DuctCalc.RectWidthForFrictionAtHeight(100000, 4, 0.01), 6);
        }

        [Fact]
        public void DuctSizesWithoutAreaOrFlowGiveZero()
        {
            // Zero, NaN or negative sizes and flows return 0 rather than NaN, infinity or an
            // exception.
            Assert.Equal(0, DuctCalc.VelocityRoundFpm(1000, 0));
            Assert.Equal(0, DuctCalc.VelocityRoundFpm(1000, double.NaN));
            Assert.Equal(0, DuctCalc.VelocityRectFpm(1000, 12, -1));
            Assert.Equal(0, DuctCalc.FrictionRoundInWgPer100(0, 12));
            Assert.Equal(0, DuctCalc.EquivalentRoundDiameter(0, 12));
            Assert.Equal(0, DuctCalc.RoundDiameterForFriction(1000, 0));
            Assert.Equal(0, DuctCalc.RoundDiameterForVelocity(-1, 1000));
            Assert.Equal(0, DuctCalc.RectWidthForFrictionAtHeight(1000, 0, 0.1));
        }

        [Fact]
        public void PipeSizingInvertsHeadLossAndVelocity()
        {
            double bore = PipeCalc.InsideDiameterForHeadLoss(30, 4, PipeCalc.Material.SteelSch40);
            Assert.Equal(4, PipeCalc.HeadLossFtPer100(30, bore, PipeCalc.Material.SteelSch40), 9);
            Assert.Equal(5, PipeCalc.VelocityFps(10, PipeCalc.InsideDiameterForVelocity(10, 5)), 9);
            // For the same flow and bore, cast iron must lose more head than copper.
            Assert.True(PipeCalc.HeadLossFtPer100(30, 2, PipeCalc.Material.CastIron) > PipeCalc.HeadLossFtPer100(30, 2, PipeCalc.Material.Copper));
            // The pressure drop is the head loss times 0.4331, held to 12 places.
            Assert.Equal(PipeCalc.HeadLossFtPer100(30, 2, PipeCalc.Material.Copper) * 0.4331, PipeCalc.PressureDropPsiPer100(30, 2, PipeCalc.Material.Copper), 12);
            Assert.Equal(0, PipeCalc.HeadLossFtPer100(0, 2, PipeCalc.Material.Copper));
            Assert.Equal(0, PipeCalc.InsideDiameterForHeadLoss(10, 0, PipeCalc.Material.Copper));
            Assert.Equal(0, PipeCalc.VelocityFps(10, 0));
        }

        [Fact]
        public void StandardSizeIsTheFirstBoreAtLeastAsLargeAndCapsAtTwelveInches()
        {
            Assert.Equal("1/2\"", PipeCalc.NextStandardSize(0).label);
            // The 1" bore is exactly 1.025 in and the lookup includes it; 1.0251 already steps up
            // to 1-1/4".
            Assert.Equal("1\"", PipeCalc.NextStandardSize(1.025).label);
            Assert.Equal("1-1/4\"", PipeCalc.NextStandardSize(1.0251).label);
            // A bore above every table entry returns the largest entry, whose ID is 11.94 in.
            Assert.Equal(11.94, PipeCalc.NextStandardSize(20).idIn);
        }
    }
}
