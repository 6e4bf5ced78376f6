/*
 * Client contract returning Newtonsoft JSON for health, dashboard, part list and upsert, and spool
 * list and status updates.
 */
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Firebase
{
    /// <summary>Client contract for the FentaRel Firebase gateway.</summary>
    public interface IFabFirebaseGateway
    {
        JObject GetHealth();
        JObject GetDashboard();
        JArray ListParts(string filter);
        JObject UpsertPart(JObject part);
        JArray ListSpools();
        JObject UpdateSpoolStatus(string spoolId, string status);
    }
}
