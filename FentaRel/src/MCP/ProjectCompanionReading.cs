/*
 * Holds one captured reading: the preflight JSON, its UTC capture time, and the coordination
 * package, issue and model bindings read with it.
 */
namespace FentaRel.MCP
{
    internal sealed class ProjectCompanionReading
    {
        internal Newtonsoft.Json.Linq.JObject Preflight;
        internal System.DateTime CapturedUtc;
        internal FentaRel.Services.Coordination.CoordinationPackage Package;
        internal FentaRel.Services.Coordination.CoordinationIssue Issue;
        internal System.Collections.Generic.List<FentaRel.Services.Coordination.ModelBinding> Bindings;
    }
}
