using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FentaRel.Models
{
    /// <summary>
    /// Source of a catalog entry: native Revit families or fabrication parts.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PartSource
    {
        /// <summary>
        /// Serialized by member name, so renaming a member breaks JSON that is already stored.
        /// </summary>
        RevitFamilies,
        FabricationParts
    }
}
