/*
 * Holds one stored verdict about a build identity; NativeGate reads State as Refused, Tripped or
 * Verified.
 */
namespace FentaRel.Services.TypeIcons.NativePreview;

// One stored verdict about a Revit build identity.
internal sealed class VerdictEntry
{
    internal string Key;
    internal string KeyText;
    internal string Code;
    internal string Detail;
    internal string Version;
    internal string Utc;
    internal string Reported;
    internal string Noted;
    internal int Strikes;
    internal int CleanSessions;
    /// <summary>
    /// "None" until a verdict has been recorded.
    /// </summary>
    internal string State = "None";
}
