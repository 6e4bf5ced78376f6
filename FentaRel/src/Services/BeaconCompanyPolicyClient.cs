/*
 * Fetches a company policy document over HTTPS and maps its spool and spool-sheet sections onto a
 * SpoolSettings object. Load takes the key from its argument or else from
 * MomentumBeaconCredential, sends one blocking GET, and hands the parsed JSON to
 * BeaconCompanyPolicy.Parse. Any failure, including a non-success status, surfaces as a single
 * user-facing InvalidOperationException. CreateSpoolSettings either calls Load itself or uses a
 * policy the caller passes in, and returns default SpoolSettings when there is no policy.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using FentaRel.Models;

namespace FentaRel.Services
{
    internal static class BeaconCompanyPolicyClient
    {
        private const string Endpoint =
            "https://beacon-settings.example/getBeaconSettings";
        public static BeaconCompanyPolicy Load(string key = null)
        {
            key = key ?? MomentumBeaconCredential.Read();
            // With no key no request is made, and callers get null; CreateSpoolSettings treats
            // that null as "use defaults" rather than as an error.
            if (string.IsNullOrEmpty(key)) return null;
            // The |= adds TLS 1.2 to the process-wide protocol flags and keeps whatever protocols
            // were already enabled.
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls12;
            try
            {
                using (var http = new HttpClient())
                {
                    http.Timeout = System.TimeSpan.FromSeconds(8);
                    http.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue(
                            "Bearer", key);
                    // GetAwaiter().GetResult() blocks until the response arrives, so Load is
                    // synchronous and exceptions arrive unwrapped rather than as
                    // AggregateException.
                    using (var response = http.GetAsync(Endpoint)
                        .GetAwaiter().GetResult())
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new System.InvalidOperationException(
                                "HTTP " + ((int)response.StatusCode));
                        string payload = response.Content.ReadAsStringAsync()
                            .GetAwaiter().GetResult();
                        return BeaconCompanyPolicy.Parse(
                            JObject.Parse(payload));
                    }
                }
            }
            catch (System.Exception)
            {
                throw new System.InvalidOperationException(
                    "Could not verify company Beacon settings. Check Momentum access and connection, then retry.");
            }
        }
        // policy is optional so code paths already holding one can pass it in
        // with fetch off and share this mapping
        public static SpoolSettings CreateSpoolSettings(
            BeaconCompanyPolicy policy = null, bool fetch = true)
        {
            // When fetch is true, any policy passed in is replaced by Load's result, and Load's
            // exception propagates from here.
            if (fetch) policy = Load(null);
            var settings = new SpoolSettings();
            if (policy == null) return settings;
            var spool = policy.Settings["spool"];
            settings.NamePrefix = (string)spool["namePrefix"];
            // numberDigits becomes a standard numeric format string: 4 gives "D4", so 7 formats as
            // "0007".
            settings.NumberFormat = "D" + ((int)spool["numberDigits"]).ToString();
            settings.DisciplineCode = (string)spool["disciplineCode"];
            settings.SchedulePrefix = (string)spool["schedulePrefix"];
            settings.MaxPartsPerSpool = (int)spool["maxPartsPerSpool"];
            settings.MinFittingsForSpool = (int)spool["minFittingsForSpool"];
            settings.CreateAssembly = (bool)spool["createAssembly"];
            settings.CreateColorMapView = (bool)spool["createColorMapView"];
            settings.CreateSummarySchedule = (bool)spool["createSummarySchedule"];
            var sheet = policy.Settings["spoolSheet"];
            settings.IncludePlanView = (bool)sheet["includePlanView"];
            settings.IncludeIsoView = (bool)sheet["includeIsoView"];
            settings.IncludeBOM = (bool)sheet["includeBOM"];
            settings.AutoDimension = (bool)sheet["autoDimension"];
            settings.AutoTag = (bool)sheet["autoTag"];
            // The scale is stored as 12 over the denominator: a denominator of 48 gives 0.25, and
            // 96 gives 0.125.
            settings.PlanViewScale = 12.0 / (int)sheet["planScaleDenominator"];
            settings.IsoViewScale = 12.0 / (int)sheet["isoScaleDenominator"];
            settings.TitleBlockFamily = (string)sheet["titleBlockFamily"];
            settings.TitleBlockType = (string)sheet["titleBlockType"];
            return settings;
        }
    }
}
