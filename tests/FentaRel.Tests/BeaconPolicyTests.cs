/*
 * Checks BeaconCompanyPolicy, which turns the company settings answer into a policy or refuses it,
 * and the helpers that apply that policy during export: parameter selection, scale and
 * sheet-number formatting, the replace decision, and reading the shared project origin. Response
 * gives one complete valid answer; Refusal breaks one setting in it and returns the error from
 * Parse, whose message ends with the offending field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FentaRel.Tests
{
    public class BeaconPolicyTests
    {
        /// <summary>
        /// Parse accepts this as given, including maxPartsPerSpool 0, a null title block family
        /// beside an empty type, and a colour written as #rrggbb.
        /// </summary>
        static JObject Response() => JObject.Parse(@"{ ""configured"": true, ""schemaVersion"": 1, ""revision"": 4, ""settings"": {
            ""export"": { ""manifestScope"": ""view"", ""includeSheets"": true, ""includeElementParameters"": true, ""parameterNames"": [""Size"", ""Mark""] },
            ""spool"": { ""namePrefix"": ""SP"", ""disciplineCode"": ""M"", ""schedulePrefix"": ""S-1"", ""numberDigits"": 3, ""maxPartsPerSpool"": 0, ""minFittingsForSpool"": 2,
                ""createAssembly"": true, ""createColorMapView"": false, ""createSummarySchedule"": false },
            ""spoolSheet"": { ""includePlanView"": true, ""includeIsoView"": true, ""includeBOM"": true, ""autoDimension"": false, ""autoTag"": false,
                ""planScaleDenominator"": 48, ""isoScaleDenominator"": 24, ""titleBlockFamily"": null, ""titleBlockType"": """" },
            ""systemColors"": { ""CHWS"": ""#0055ff"" } } }");

        static string Refusal(Action<JObject> change)
        {
            var response = Response();
            // The edit lands in a fresh response, so each call starts from valid input.
            change((JObject)response["settings"]);
            return Assert.Throws<InvalidOperationException>(() => BeaconCompanyPolicy.Parse(response)).Message;
        }

        [Fact]
        public void CompanySettingsAreReadOnlyWhenWholeAndKnown()
        {
            var policy = BeaconCompanyPolicy.Parse(Response());
            Assert.Equal(4, policy.Revision);
            Assert.Equal("view", policy.ManifestScope);
            // An unconfigured company yields no policy, but a configured flag that is not a
            // boolean is an error.
            Assert.Null(BeaconCompanyPolicy.Parse(new JObject { ["configured"] = false }));
            Assert.Throws<InvalidOperationException>(() => BeaconCompanyPolicy.Parse(new JObject { ["configured"] = "yes" }));
            var newer = Response();
            newer["schemaVersion"] = 2;
            Assert.Contains("newer add-in", Assert.Throws<InvalidOperationException>(() => BeaconCompanyPolicy.Parse(newer)).Message);
            Assert.EndsWith("manifestScope", Refusal(s => s["export"]["manifestScope"] = "all"));
            Assert.EndsWith("namePrefix", Refusal(s => s["spool"]["namePrefix"] = "S/P"));
            Assert.EndsWith("numberDigits", Refusal(s => s["spool"]["numberDigits"] = 7));
            // Setting a family while the type stays empty breaks the pair.
            Assert.EndsWith("title block family/type pair", Refusal(s => s["spoolSheet"]["titleBlockFamily"] = "Titles"));
            Assert.EndsWith("systemColors", Refusal(s => s["systemColors"]["HW"] = "red"));
            Assert.EndsWith("parameterNames", Refusal(s => s["export"]["parameterNames"] = new JArray(" ")));
        }

        [Fact]
        public void ExportedParametersFollowTheListSortedAndCapped()
        {
            var values = new[] { "Size", "Area", "Mark" }.Select(k => new KeyValuePair<string, string>(k, "v")).ToList();
            // Area is not in the policy list, so only Mark and Size remain, sorted by name; with
            // no policy every parameter passes, still sorted.
            Assert.Equal(new[] { "Mark", "Size" }, BeaconCompanyPolicy.SelectParameters(values, BeaconCompanyPolicy.Parse(Response())).Select(p => p.Key));
            Assert.Equal(new[] { "Area", "Mark", "Size" }, BeaconCompanyPolicy.SelectParameters(values, null).Select(p => p.Key));
            var off = Response();
            off["settings"]["export"]["includeElementParameters"] = false;
            Assert.Empty(BeaconCompanyPolicy.SelectParameters(values, BeaconCompanyPolicy.Parse(off)));
            // Without a policy, ninety parameters are cut to 80.
            Assert.Equal(80, BeaconCompanyPolicy.SelectParameters(Enumerable.Range(0, 90).Select(i => new KeyValuePair<string, string>("p" + i, "")), null).Count);
        }

        [Fact]
        public void SheetNumbersScalesAndReplaceNeedACompleteExport()
        {
            // 0.125 maps to 96 and 0.001 to 1000; a zero scale throws.
            Assert.Equal(96, BeaconCompanyPolicy.ScaleDenominator(0.125));
            Assert.Equal(1000, BeaconCompanyPolicy.ScaleDenominator(0.001));
            Assert.Throws<InvalidOperationException>(() => BeaconCompanyPolicy.ScaleDenominator(0));
            // A number that already begins with the prefix, here in lower case, is kept as it is;
            // otherwise the trimmed prefix is joined on with a hyphen, and no prefix leaves the
            // number alone.
            Assert.Equal("m-12", BeaconCompanyPolicy.SheetNumber("M", "m-12"));
            Assert.Equal("M-12", BeaconCompanyPolicy.SheetNumber(" M ", "12"));
            Assert.Equal("12", BeaconCompanyPolicy.SheetNumber(null, "12"));
            // Replacing needs matching non-zero counts and no error, so dropping the fourth
            // argument to 2, zeroing the counts or passing a timeout each forbids it.
            Assert.True(BeaconCompanyPolicy.CanReplace(true, 3, 3, 3, 0, null, true));
            Assert.False(BeaconCompanyPolicy.CanReplace(true, 3, 3, 2, 0, null, true));
            Assert.False(BeaconCompanyPolicy.CanReplace(true, 0, 0, 0, 0, null, true));
            Assert.False(BeaconCompanyPolicy.CanReplace(true, 3, 3, 3, 0, "timeout", true));
        }

        [Fact]
        public void ProjectOriginIsTakenOnlyFromAVerifiedAnswer()
        {
            // Integer and decimal JSON numbers both read; a 404, or an answer with no spools,
            // gives no origin.
            Assert.Equal(new[] { 1.0, 2, 3 }, BeaconCompanyPolicy.ReadProjectOrigin(200, JObject.Parse(@"{ ""modelOriginFt"": { ""x"": 1, ""y"": 2.0, ""z"": 3 } }")));
            Assert.Null(BeaconCompanyPolicy.ReadProjectOrigin(404, null));
            Assert.Null(BeaconCompanyPolicy.ReadProjectOrigin(200, JObject.Parse(@"{ ""spoolCount"": 0 }")));
            // Spools without an origin, a body with neither, a conflict, a server error and a
            // coordinate sent as a string all throw instead of returning no origin.
            Assert.Contains("no shared origin", Assert.Throws<InvalidOperationException>(() => BeaconCompanyPolicy.ReadProjectOrigin(200, JObject.Parse(@"{ ""spoolCount"": 2 }"))).Message);
            Assert.Contains("could not be verified", Assert.Throws<InvalidOperationException>(() => BeaconCompanyPolicy.ReadProjectOrigin(200, new JObject())).Message);
            Assert.Contains("drift", Assert.Throws<InvalidOperationException>(() => BeaconCompanyPolicy.ReadProjectOrigin(409, JObject.Parse(@"{ ""error"": ""drift"" }"))).Message);
            Assert.Throws<InvalidOperationException>(() => BeaconCompanyPolicy.ReadProjectOrigin(500, new JObject()));
            Assert.Throws<InvalidOperationException>(() => BeaconCompanyPolicy.ReadProjectOrigin(200, JObject.Parse(@"{ ""modelOriginFt"": { ""x"": 1, ""y"": ""2"", ""z"": 3 } }")));
        }
    }
}
