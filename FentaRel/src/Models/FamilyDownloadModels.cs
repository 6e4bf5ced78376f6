using System.Collections.Generic;

namespace FentaRel.Models
{
    /// <summary>
    /// Catalog entry: a known product from a known manufacturer for a
    /// particular family-equivalent role. Used to drive the per-role
    /// dropdown in the Family Download dialog.
    /// </summary>
    public class FamilyCatalogEntry
    {
        public ComponentType Type { get; set; }
        public string Manufacturer { get; set; }
        public string ProductName { get; set; }
        public string WebUrl { get; set; }                       // browse URL (for Open button)
        /// <summary>
        /// Optional direct download URL for the product's family file.
        /// </summary>
        public string DirectDownloadUrl { get; set; }
        /// <summary>
        /// Marks sources that need a login, so the family cannot be fetched without the user.
        /// </summary>
        public bool RequiresAuth { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// A .rfa family file present in RFACache, indexed by inferred ComponentType.
    /// Used to offer "use cached version" when the user picks a manufacturer.
    /// </summary>
    public class CachedFamily
    {
        public ComponentType Type { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Null here means the entry was matched only by file name, not by a catalog entry.
        /// </summary>
        public string Manufacturer { get; set; }   // matched catalog entry, or null if inferred from filename
        public string ProductName { get; set; }    // matched catalog entry, or null
    }

    /// <summary>
    /// Per-role resolution state — what we know about an equipment
    /// component's family right now (loaded into active doc, cached
    /// on disk, known catalog product but no cache, or completely
    /// unknown to FentaRel).
    /// </summary>
    public enum FamilyStatus
    {
        /// <summary>
        /// The order runs from best to worst availability: loaded, then cached, then in catalog,
        /// then missing.
        /// </summary>
        Loaded,     // Family present in doc.Family collection — placement should work
        Cached,     // RFACache/<type>.rfa exists — load + place works
        InCatalog,  // Known product, no cached file — user can download
        Missing     // No family available through any source
    }

    public class FamilyStatusRow
    {
        public ComponentType Type { get; set; }
        public string TypeName { get; set; }
        public FamilyStatus Status { get; set; }
        public string FamilyName { get; set; }   // matched family name (Cached/Loaded)
        /// <summary>
        /// Null when no source has been settled on.
        /// </summary>
        public string Source { get; set; }       // "Cached" / "Loaded" / "Catalog" / "Manual" / null
        /// <summary>
        /// Starts empty; an empty list together with Missing means nothing is offered.
        /// </summary>
        public List<FamilyCatalogEntry> AvailableSources { get; set; } = new List<FamilyCatalogEntry>();
    }
}
