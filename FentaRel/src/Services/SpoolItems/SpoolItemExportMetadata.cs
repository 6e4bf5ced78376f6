/*
 * Adds identification fields for a Revit element to an export row: item number and catalog ID for
 * fabrication parts, and any stored equipment association, flagged as not verified now. A failed
 * read leaves a null or status object and adds a warning.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.SpoolItems;

internal static class SpoolItemExportMetadata
{
    internal static void Append(Element? element, JObject row)
    {
        if (element == null || row == null)
            return;

        var warnings = new JArray();

        if (element is FabricationPart fabricationPart)
        {
            try { row["itemNumber"] = fabricationPart.ItemNumber ?? ""; }
            catch { row["itemNumber"] = JValue.CreateNull(); warnings.Add("The fabrication Item Number could not be read."); }
            try { row["fabricationCatalogId"] = fabricationPart.ItemCustomId; }
            catch { row["fabricationCatalogId"] = JValue.CreateNull(); warnings.Add("The fabrication catalog ID could not be read."); }
        }

        try
        {
            var equipment = SpoolEquipmentStorage.Read(element);
            if (equipment != null)
            {
                // Cloned so that setting verifiedNow changes a copy, not the object Read returned.
                var descriptor = (JObject)equipment.DeepClone();
                descriptor["verifiedNow"] = false;
                row["equipmentAssociation"] = descriptor;
            }
        }
        catch
        {
            row["equipmentAssociation"] = new JObject
            {
                ["status"] = "unreadable-association",
                ["verifiedNow"] = false
            };
            warnings.Add("The reviewed equipment association could not be read.");
        }

        // The key is added only when some read failed, so rows without failures lack
        // identificationWarnings.
        if (warnings.Count > 0)
            row["identificationWarnings"] = warnings;
    }
}
