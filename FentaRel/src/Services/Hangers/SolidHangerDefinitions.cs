namespace FentaRel.Services.Hangers;

/// <summary>Names of the hanger fields current schedules read.</summary>
internal static class SolidHangerDefinitions
{
    /// <summary>The rod length field (legacy definitions may carry the name FentaRel_RodLength).</summary>
    internal const string RodLength = "FF_RodLength";
}
