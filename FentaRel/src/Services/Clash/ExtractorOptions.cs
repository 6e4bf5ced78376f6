/*
 * Holds the settings for clash geometry extraction, with defaults set in the property
 * initialisers. Clone gives an independent copy, and Describe turns the settings into a one-line
 * summary.
 */
using System.Security.Cryptography;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using FentaRel.Services.Clash.Core;
using Newtonsoft.Json;

namespace FentaRel.Services.Clash
{
    public sealed class ExtractorOptions
    {
        /// <summary>
        /// Printed with two decimals by Describe; the default gives "0.50".
        /// </summary>
        public double TriLevel { get; set; } = 0.5;

        public bool FabIncludeNonVisible { get; set; } = true;

        public bool RetryMediumForFab { get; set; } = true;

        public bool ProxyFabWhenEmpty { get; set; } = true;

        public bool DropClearanceSolids { get; set; } = true;

        /// <summary>
        /// Describe does not include this value.
        /// </summary>
        public int MaxNotes { get; set; } = 6;

        public bool OtherIncludeNonVisible { get; set; }

        /// <summary>
        /// Every property is a value type or bool, so the memberwise copy shares no state with the
        /// original.
        /// </summary>
        public ExtractorOptions Clone() => (ExtractorOptions)MemberwiseClone();

        /// <summary>
        /// "detail Fine" and "open-shell solids kept" are fixed text and do not depend on any
        /// property.
        /// </summary>
        public string Describe() => "triLevel " + TriLevel.ToString("0.00")
            + "; detail Fine; fab non-visible " + (FabIncludeNonVisible ? "on" : "off")
            + "; other non-visible " + (OtherIncludeNonVisible ? "on" : "off")
            + "; fab Medium retry " + (RetryMediumForFab ? "on" : "off")
            + "; fab cuboid proxy " + (ProxyFabWhenEmpty ? "on" : "off")
            + "; clearance solids " + (DropClearanceSolids ? "dropped" : "kept")
            + "; open-shell solids kept (not closed)";
    }
}
