using System;
using System.Collections.Generic;
using System.IO;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Maps Workbench catalog Shape ids to on-disk .sat files under &lt;AddinRoot&gt;\Shapes.
    /// SAT remains the exchange artifact; imported geometry is the preview source.
    /// </summary>
    public static class ShapeRegistry
    {
        /// <summary>Subfolder next to the add-in DLL.</summary>
        public const string ShapesFolderName = "Shapes";

        /// <summary>
        /// Keys are matched case-insensitively, so ids in any case resolve to the same file.
        /// </summary>
        private static readonly Dictionary<string, string> _shapeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "HANGER_ROD_3_8", "Hanger_Rod_3_8.sat" },
            { "HANGER_ROD_1_2", "Hanger_Rod_1_2.sat" },
            { "HANGER_ROD_5_8", "Hanger_Rod_5_8.sat" },
            { "HANGER_ROD_3_4", "Hanger_Rod_3_4.sat" },
            { "HANGER_ROD_7_8", "Hanger_Rod_7_8.sat" },
            { "HANGER_ROD_1_0", "Hanger_Rod_1_0.sat" },
            { "STRUT_41x21", "Strut_Channel_41x21.sat" },
            { "STRUT_41x41", "Strut_Channel_41x41.sat" },
            { "STRUT_41x82", "Strut_Channel_41x82.sat" },
            { "CLEVIS_HANGER", "Clevis_Hanger.sat" },
            { "BAND_HANGER", "Band_Hanger.sat" },
            { "RISER_CLAMP", "Riser_Clamp.sat" },
        };

        public static string GetShapesRoot(string addinRoot)
        {
            return Path.Combine(addinRoot, ShapesFolderName);
        }

        public static string GetShapePath(string addinRoot, string shapeId)
        {
            // Throws for unknown ids; call IsKnown first to test without an exception.
            if (!_shapeMap.TryGetValue(shapeId, out var file))
                throw new ArgumentException("Unknown shapeId '" + shapeId + "'.");
            return Path.Combine(GetShapesRoot(addinRoot), file);
        }

        public static bool IsKnown(string shapeId)
        {
            return !string.IsNullOrEmpty(shapeId) && _shapeMap.ContainsKey(shapeId);
        }

        public static IEnumerable<string> AllIds()
        {
            // Includes rod ids even though Load always builds rods procedurally.
            return _shapeMap.Keys;
        }

        /// <summary>True when the shape is built from sizing context rather than a measured SAT.</summary>
        public static bool IsProcedural(string shapeId)
        {
            // Only rod ids are procedural; other ids try fabrication content or SAT first.
            return !string.IsNullOrEmpty(shapeId) &&
                shapeId.StartsWith("HANGER_ROD_", StringComparison.OrdinalIgnoreCase);
        }
    }
}
