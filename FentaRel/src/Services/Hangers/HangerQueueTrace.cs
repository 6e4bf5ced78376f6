/*
 * Adds the current UTC time, the origin, the change's operation and at most eight transaction
 * names to the caller's JSON object, then logs it as one compact trace line. The caller's object
 * is changed in place. Regeneration failures propagate, and any other exception, including one
 * from null details, is swallowed so tracing never stops change handling.
 */
using System.Linq;
using Autodesk.Revit.DB.Events;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.Exceptions;

namespace FentaRel.Services.Hangers
{
    internal static class HangerQueueTrace
    {
        internal static void Record(string origin, DocumentChangedEventArgs change, JObject details)
        {
            try
            {
                details["utc"] = System.DateTime.UtcNow.ToString("o");
                details["origin"] = origin;
                details["operation"] = change.Operation.ToString();
                details["transactions"] = new JArray(change.GetTransactionNames().Take(8));
                HangerTrace.Log("HANGER_QUEUE_ORIGIN " + details.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch (RegenerationFailedException) { throw; }
            catch { }
        }
    }
}
