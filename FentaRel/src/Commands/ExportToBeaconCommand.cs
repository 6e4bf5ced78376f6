using System;
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace FentaRel.Commands
{
    /// <summary>
    /// Shared pieces of the Export to Beacon job that other services use: the project name and
    /// its slug (the Beacon project id), the trade category ids, and connection classes read
    /// from fabrication connector names.
    /// </summary>
    public partial class ExportToBeaconCommand
    {
        internal static readonly ElementId PipeworkCatId = new ElementId(BuiltInCategory.OST_FabricationPipework);
        internal static readonly ElementId DuctworkCatId = new ElementId(BuiltInCategory.OST_FabricationDuctwork);
        internal static readonly ElementId MechEquipCatId = new ElementId(BuiltInCategory.OST_MechanicalEquipment);
        internal static readonly ElementId FlexPipeCatId = new ElementId(BuiltInCategory.OST_FlexPipeCurves);
        internal static readonly ElementId FlexDuctCatId = new ElementId(BuiltInCategory.OST_FlexDuctCurves);

        private static readonly Regex NonSlug = new Regex(@"[^a-z0-9]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The project's name: Project Information's name when set, else the document title, else
        /// the file name. Empty when none can be read.
        /// </summary>
        internal static string GetRevitProjectName(Document doc)
        {
            try
            {
                if (doc == null) return "";
                string name = doc.ProjectInformation?.Name;
                if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
                if (!string.IsNullOrWhiteSpace(doc.Title)) return Path.GetFileNameWithoutExtension(doc.Title.Trim());
                return Path.GetFileNameWithoutExtension(doc.PathName ?? "");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Lower-case letters and digits, with every other run of characters turned into one
        /// hyphen and no hyphen at either end: "Tower B – Level 3" becomes "tower-b-level-3".
        /// </summary>
        internal static string SlugifyDocTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return "";
            return NonSlug.Replace(title.Trim().ToLowerInvariant(), "-").Trim('-');
        }

        /// <summary>
        /// The part type Beacon's material and cost reports group by: "hanger", "pipe" or
        /// "pipe-fitting", "duct" or "duct-fitting", "equipment", "flex"; null for anything else.
        /// </summary>
        internal static string GuessPartType(Element e)
        {
            var cat = e?.Category?.Id;
            if (cat == null) return null;
            var fab = e as FabricationPart;
            if (fab != null && fab.IsAHanger()) return "hanger";
            if (cat == PipeworkCatId) return fab != null && fab.IsAStraight() ? "pipe" : "pipe-fitting";
            if (cat == DuctworkCatId) return fab != null && fab.IsAStraight() ? "duct" : "duct-fitting";
            if (cat == MechEquipCatId) return "equipment";
            if (cat == FlexPipeCatId || cat == FlexDuctCatId) return "flex";
            return null;
        }

        /// <summary>
        /// The fabrication connector's name from the configuration, or null when the connector
        /// has no fabrication reading.
        /// </summary>
        internal static string ResolveConnectorName(Connector connector, FabricationConfiguration cfg)
        {
            if (connector == null || cfg == null) return null;
            try
            {
                var info = connector.GetFabricationConnectorInfo();
                return info == null ? null : cfg.GetFabricationConnectorName(info.BodyConnectorId);
            }
            catch { return null; }
        }

        /// <summary>
        /// The joint class of a connector name, as the spool boundary rule reads it: "flanged",
        /// "grooved", "threaded", "welded", or "other" (also for a missing name).
        /// </summary>
        internal static string ClassifyConnection(string connectorName)
        {
            if (string.IsNullOrWhiteSpace(connectorName)) return "other";
            string name = connectorName.ToLowerInvariant();
            if (name.Contains("flange")) return "flanged";
            if (name.Contains("groove")) return "grooved";
            if (name.Contains("thread") || Regex.IsMatch(name, @"\b(npt|mpt|fpt)\b")) return "threaded";
            if (name.Contains("weld")) return "welded";
            return "other";
        }
    }
}
