using System;
namespace FentaRel.Services.Electrical;
/// <summary>Pure reviewed entry-axis math. No Revit, UI, RPC, database or file access.</summary>
public static class ConduitEntryAxisPolicy {
    /// <summary>
    /// Null counts as overhead, so an unset mode keeps the overhead default; any other text,
    /// including different casing, throws rather than guessing a face.
    /// </summary>
    public static int PanelFaceSign(string installationMode) {
        if (installationMode == null || installationMode == "overhead") return 1;
        if (installationMode == "underground") return -1;
        throw new InvalidOperationException("Choose explicit overhead or underground installation mode.");
    }

    /// <summary>Return a unit vertical sign for a measured top/bottom panel entry.</summary>
    public static int VerticalFaceSign(string mode) {
        if (mode == "top") return 1;
        if (mode == "bottom") return -1;
        throw new InvalidOperationException("A vertical measured entry requires top or bottom mode.");
    }

    /// <summary>Measurements are taken from the actual face, not the origin.</summary>
    public static double OutsideFaceZ(double actualFaceZ, double standoffFt, int sign) {
        if (double.IsNaN(actualFaceZ) || double.IsInfinity(actualFaceZ) ||
            double.IsNaN(standoffFt) || double.IsInfinity(standoffFt) || standoffFt <= 0d || (sign != 1 && sign != -1))
            throw new InvalidOperationException("Actual face, positive standoff and unit vertical sign required.");
        // A sign of 1 places the point above the face and -1 below it; for example face 12.0 with
        // standoff 0.5 and sign -1 gives 11.5.
        return actualFaceZ + sign * standoffFt;
    }

    /// <summary>Revit internally adds exactly twice Application.ShortCurveTolerance to a connector's horizontal
    /// limit-point tolerance before calling GetVertex. Do not add or round any gap here.</summary>
    public static bool WithinNativeShortCurveBound(double dx, double dy, double shortCurveTolerance) {
        // Any NaN or infinite input, or a tolerance outside (0, 0.01], makes the check fail
        // instead of passing by accident.
        bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
        if (!Finite(dx) || !Finite(dy) || !Finite(shortCurveTolerance) || shortCurveTolerance <= 0d || shortCurveTolerance > 0.01)
            return false;
        // Strictly less than twice the tolerance; for example with tolerance 0.003 an offset of dx
        // 0.003, dy 0.004 (length 0.005) passes and 0.006 does not.
        return Math.Sqrt(dx * dx + dy * dy) < 2d * shortCurveTolerance;
    }
}
