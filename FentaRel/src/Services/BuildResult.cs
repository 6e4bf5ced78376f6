/*
 * Collects counts, placed-item labels, warnings and missing family names from an equipment build
 * and renders them as a multi-line report through Summary. Callers fill the counters and lists,
 * then read Summary, which rebuilds the text from the current state on each access.
 */
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Summary of an equipment build operation.
    /// </summary>
    public class BuildResult
    {
        public int PlacedCount { get; set; }
        public int ConnectedCount { get; set; }
        /// <summary>
        /// Items are printed only when PlacedCount is above zero, and the count is never checked
        /// against this list's length.
        /// </summary>
        public List<string> PlacedItems { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>
        /// May hold duplicates: the header shows the raw count while the loop prints each distinct
        /// name once, so two entries of "A" give "Missing families (2):" followed by one line.
        /// </summary>
        public List<string> MissingFamilies { get; } = new List<string>();
        public int FabPartsUsed { get; set; }
        public int DirectShapesUsed { get; set; }

        public void AddWarning(string msg) => Warnings.Add(msg);

        public string Summary
        {
            get
            {
                var sb = new System.Text.StringBuilder();

                if (PlacedCount > 0)
                {
                    sb.AppendLine($"Placed {PlacedCount} element(s):");
                    foreach (var item in PlacedItems)
                        sb.AppendLine($"  - {item}");

                    // The fabrication, DirectShape and connection lines appear only inside the
                    // nonzero PlacedCount branch.
                    if (FabPartsUsed > 0)
                    {
                        sb.AppendLine();
                        sb.AppendLine($"Fabrication parts used: {FabPartsUsed}");
                    }

                    if (DirectShapesUsed > 0)
                    {
                        sb.AppendLine($"DirectShape components: {DirectShapesUsed} (3D geometry generated)");
                    }

                    if (ConnectedCount > 0)
                    {
                        sb.AppendLine($"MEP connections made: {ConnectedCount}");
                    }
                }
                else
                {
                    sb.AppendLine("No elements were placed.");
                }

                if (MissingFamilies.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine($"Missing families ({MissingFamilies.Count}):");
                    foreach (var fam in MissingFamilies.Distinct())
                        sb.AppendLine($"  - {fam}");
                    sb.AppendLine();
                    sb.AppendLine("Use 'Load Family...' in the Equipment Builder to load .rfa files,");
                    sb.AppendLine("or switch Part Source to 'Fabrication Parts' to use loaded fab parts.");
                }

                // Warnings are left out whenever any family is missing, so the load-family advice
                // is not mixed with them.
                if (Warnings.Count > 0 && MissingFamilies.Count == 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Warnings:");
                    foreach (var w in Warnings)
                        sb.AppendLine($"  - {w}");
                }

                // TrimEnd drops the trailing newline left by the last AppendLine.
                return sb.ToString().TrimEnd();
            }
        }
    }
}
