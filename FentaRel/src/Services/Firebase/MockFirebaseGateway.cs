/*
 * Stands in for the gateway with fixed, in-memory answers. Health reports a disconnected state,
 * and the dashboard is a constant demo tenant with counts, activity and tag locations. The part
 * and spool lists are generated from their loop index. Write calls ignore or echo their input and
 * always report success, and nothing is kept between calls, so repeated calls give the same data
 * except for the random activity ids.
 */
using System;
using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Firebase
{
    /// <summary>Firebase- or backend-free mock—returns the dashboard's seed data.</summary>
    public sealed class MockFirebaseGateway : IFabFirebaseGateway
    {
        public JObject GetHealth() => new JObject { ["connected"] = false, ["tenant"] = null, ["lastSync"] = null };

        public JObject GetDashboard() => new JObject
        {
            ["tenant"] = new JObject { ["name"] = "LandeTo Demo", ["id"] = "tenant-demo", ["plan"] = "Studio" },
            ["counts"] = new JObject { ["parts"] = 1248, ["spools"] = 86, ["assemblies"] = 32, ["shipped"] = 18, ["installed"] = 12 },
            ["recent"] = new JArray {
                Activity("8m ago", "SPL-027 marked Fabricated"),
                Activity("32m ago", "RFID 0xA12 → Spool SPL-024 (location: Yard B-2)"),
                Activity("1h ago", "12 hangers tagged in Mech 102"),
                Activity("2h ago", "Run \"MEP × Structure\" found 48 clashes"),
            },
            ["locations"] = new JArray {
                Loc("0xA12", "SPL-024", "Yard B-2", "Staged"),
                Loc("0xA13", "SPL-025", "Truck 7", "Transit"),
                Loc("0xA14", "SPL-026", "Mech 102", "Installed"),
            },
        };

        /// <summary>
        /// The filter is ignored and twelve parts come back. Multiples of 4 are Installed, other
        /// multiples of 3 are Shipped and the rest are Designed, so i = 0, 4, 8 are Installed and i
        /// = 3, 6, 9 are Shipped. The uid is 0xA00 + i in three upper-case hex digits, so i = 11
        /// gives "0xA0B" on "SPL-012".
        /// </summary>
        public JArray ListParts(string filter)
        {
            var arr = new JArray();
            for (int i = 0; i < 12; i++)
                arr.Add(new JObject { ["id"] = "p-" + i, ["uid"] = "0x" + (0xA00 + i).ToString("X3"), ["spool"] = "SPL-" + (i + 1).ToString("D3"), ["status"] = i % 4 == 0 ? "Installed" : (i % 3 == 0 ? "Shipped" : "Designed") });
            return arr;
        }

        /// <summary>
        /// The part is not read or stored.
        /// </summary>
        public JObject UpsertPart(JObject part) => new JObject { ["ok"] = true };

        /// <summary>
        /// Ten spools whose fields cycle through the arrays by index. For i = 7 this gives SPL-008,
        /// area B, 11 parts, 19.5 feet, Fabricated, assigned to Kim, updated "8h ago".
        /// </summary>
        public JArray ListSpools()
        {
            var statuses = new[] { "Designed", "Approved", "Fabricated", "Shipped", "Installed" };
            var areas = new[] { "A", "B", "C" };
            var people = new[] { "Alex", "Dana", "Robin", "Kim" };
            var arr = new JArray();
            for (int i = 0; i < 10; i++)
                arr.Add(new JObject
                {
                    ["id"] = "s-" + i, ["number"] = "SPL-" + (i + 1).ToString("D3"), ["area"] = areas[i % areas.Length],
                    ["partCount"] = 4 + i % 9, ["lengthFeet"] = 12 + i % 15 + 0.5, ["status"] = statuses[i % statuses.Length],
                    ["assignedTo"] = people[i % people.Length], ["updated"] = (i + 1) + "h ago",
                });
            return arr;
        }

        /// <summary>
        /// Echoes the arguments without checking that the spool exists.
        /// </summary>
        public JObject UpdateSpoolStatus(string spoolId, string status) => new JObject { ["ok"] = true, ["spoolId"] = spoolId, ["status"] = status };

        /// <summary>
        /// The id is the first six hex characters of a new GUID, so it differs on every call.
        /// </summary>
        private static JObject Activity(string when, string text) => new JObject { ["id"] = Guid.NewGuid().ToString("N").Substring(0, 6), ["when"] = when, ["text"] = text };
        private static JObject Loc(string tag, string spool, string site, string state) => new JObject { ["tag"] = tag, ["spool"] = spool, ["site"] = site, ["state"] = state };
    }
}
