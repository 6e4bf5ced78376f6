/*
 * Holds the limits used when resolving clashes, all in inches: clearances to structure, ceilings
 * and other ducts, the largest allowed raise, drop and sideways shift, and an ordered list of
 * clash categories.
 */
using System.Collections.Generic;

namespace FentaRel.Models {
    public class ClashResolutionSettings {
        public double ClearanceToStructureInches { get; set; } = 2.0;
        public double ClearanceToCeilingInches { get; set; } = 1.0;
        public double ClearanceToOtherDuctsInches { get; set; } = 1.0;

        public double MaxRaiseInches { get; set; } = 12.0;
        public double MaxDropInches { get; set; } = 6.0;
        public double MaxHorizontalShiftInches { get; set; } = 6.0;

        public List<string> ClashPriority { get; set; } = new List<string> {
            "Structure", "Ceiling", "Duct", "Pipe", "CableTray"
        };
    }
}
