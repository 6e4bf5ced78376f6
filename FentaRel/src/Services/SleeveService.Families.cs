using System;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        private FamilySymbol ResolveWallRoundSymbol() => ResolveFirstSleeveSymbolByName(WallRoundFamilyName);

        private FamilySymbol ResolveWallSquareSymbol() => ResolveFirstSleeveSymbolByName(WallSquareFamilyName);

        private FamilySymbol ResolveFloorRoundSymbol() => ResolveFirstSleeveSymbolByName(SplitSleeveFamilyRoundFloor);

        private FamilySymbol ResolveFloorSquareSymbol() => ResolveFirstSleeveSymbolByName(SplitSleeveFamilySquareFloor);

        /// <summary>The sleeve family that serves walls and floors alike.</summary>
        private FamilySymbol ResolveUnifiedRoundSymbol() => ResolveFirstSleeveSymbolByName(SplitSleeveFamilyRound);

        private FamilySymbol ResolveUnifiedSquareSymbol() => ResolveFirstSleeveSymbolByName(SplitSleeveFamilySquare);

        /// <summary>Whether the family was authored to stand in a wall (it needs no rotation to lie along a pipe).</summary>
        private static bool IsWallAuthoredSleeveFamily(string familyName)
        {
            if (string.IsNullOrEmpty(familyName)) return false;
            foreach (var name in new[] { WallRoundFamilyName, WallSquareFamilyName, "FentaRel_WallSleeve_Round", "FentaRel_WallSleeve_Rect" })
                if (string.Equals(familyName, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Whether the family is the shipped fire sleeve or the one the settings name.</summary>
        private bool IsHiltiFireSleeveFamily(string familyName)
        {
            if (string.IsNullOrEmpty(familyName)) return false;
            return string.Equals(familyName, HiltiFireSleeveFamilyName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(familyName, EffectiveHiltiFireSleeveFamily, StringComparison.OrdinalIgnoreCase);
        }
    }
}
