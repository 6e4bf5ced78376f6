using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace FentaRel.Services
{
    /// <summary>
    /// Picks the listed firestop system for a sleeve from a JSON catalog of products: the project
    /// catalog named in the sleeve settings when there is one, else the user's catalog
    /// (%AppData%\FentaRel\FirestopCatalog.json). The first product whose limits all hold wins.
    /// </summary>
    public static class FirestopMatcher
    {
        public class FirestopCatalog
        {
            [JsonProperty("products")]
            public List<FirestopProduct> Products { get; set; } = new List<FirestopProduct>();
        }

        /// <summary>One listed system. Empty lists and null limits accept anything.</summary>
        public class FirestopProduct
        {
            public string ProductCode { get; set; }
            public string UlAssembly { get; set; }
            /// <summary>Barrier material codes: concrete, cmu, gypsum, steel_stud, wood.</summary>
            public List<string> BarrierMaterials { get; set; } = new List<string>();
            /// <summary>Highest rating in hours the system is listed for.</summary>
            public int? MaxHours { get; set; }
            /// <summary>Penetrant material codes: copper, steel, cast_iron, pvc, pex, bare_duct, insulated_duct, ...</summary>
            public List<string> PenetrantMaterials { get; set; } = new List<string>();
            public double? MaxPenetrantOdIn { get; set; }
            public double? MinAnnularIn { get; set; }
            public double? MaxAnnularIn { get; set; }
            /// <summary>True: insulated penetrants only; false: bare only; null: either.</summary>
            public bool? Insulated { get; set; }
            /// <summary>True: fire/smoke damper sleeves only; false: never them; null: either.</summary>
            public bool? Damper { get; set; }
            public string Notes { get; set; }
        }

        public class FirestopMatch
        {
            public string ProductCode { get; set; }
            public string AssemblyNumber { get; set; }
            public string Notes { get; set; }
            public bool IsNoMatch { get; set; }
        }

        public static string UserCatalogPath => App.UserConfigPath("FirestopCatalog.json");

        /// <summary>Writes an empty user catalog when there is none yet, for the user to fill.</summary>
        public static void EnsureUserCatalog()
        {
            if (File.Exists(UserCatalogPath)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(UserCatalogPath));
            File.WriteAllText(UserCatalogPath, JsonConvert.SerializeObject(new FirestopCatalog(), Formatting.Indented));
        }

        /// <summary>Gap between a round sleeve's inside and the penetrant, inches per side; never negative.</summary>
        public static double ComputeAnnularRoundIn(double sleeveIdIn, double penetrantOdIn)
        {
            return Math.Max(0.0, (sleeveIdIn - penetrantOdIn) / 2.0);
        }

        /// <summary>The narrower side gap between a rectangular sleeve and its penetrant, inches; never negative.</summary>
        public static double ComputeAnnularRectIn(double sleeveWIn, double sleeveHIn, double penetrantWIn, double penetrantHIn)
        {
            return Math.Max(0.0, Math.Min((sleeveWIn - penetrantWIn) / 2.0, (sleeveHIn - penetrantHIn) / 2.0));
        }

        public static double RoundToEighthIn(double inches)
        {
            return Math.Round(inches * 8.0, MidpointRounding.AwayFromZero) / 8.0;
        }

        public static FirestopMatch Match(string barrierMaterial, int hours, string penetrantMaterial,
            double penetrantOdIn, double annularIn, bool insulated, bool damper, string projectCatalogPath)
        {
            var catalog = Load(!string.IsNullOrWhiteSpace(projectCatalogPath) && File.Exists(projectCatalogPath)
                ? projectCatalogPath : UserCatalogPath);
            var product = catalog.Products.FirstOrDefault(p => p != null
                && Listed(p.BarrierMaterials, barrierMaterial)
                && Listed(p.PenetrantMaterials, penetrantMaterial)
                && (!p.MaxHours.HasValue || hours <= p.MaxHours.Value)
                && (!p.MaxPenetrantOdIn.HasValue || penetrantOdIn <= p.MaxPenetrantOdIn.Value + 1e-6)
                && (!p.MinAnnularIn.HasValue || annularIn >= p.MinAnnularIn.Value - 1e-6)
                && (!p.MaxAnnularIn.HasValue || annularIn <= p.MaxAnnularIn.Value + 1e-6)
                && (!p.Insulated.HasValue || p.Insulated.Value == insulated)
                && (!p.Damper.HasValue || p.Damper.Value == damper));
            if (product == null)
            {
                return new FirestopMatch
                {
                    IsNoMatch = true,
                    Notes = "No listed firestop system matches " + (hours > 0 ? hours + "HR " : "") + barrierMaterial
                        + " with " + penetrantMaterial + " at annular " + annularIn.ToString("0.###") + " in."
                };
            }
            return new FirestopMatch { ProductCode = product.ProductCode, AssemblyNumber = product.UlAssembly, Notes = product.Notes };
        }

        private static bool Listed(List<string> codes, string code)
        {
            return codes == null || codes.Count == 0
                || codes.Any(c => string.Equals(c?.Trim(), code?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // A missing or unreadable catalog lists nothing.
        private static FirestopCatalog Load(string path)
        {
            try
            {
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<FirestopCatalog>(File.ReadAllText(path)) ?? new FirestopCatalog();
            }
            catch { }
            return new FirestopCatalog();
        }
    }
}
