/*
 * Two orientations, written to JSON by name through StringEnumConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FentaRel.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum HeaderOrientation { Horizontal, Vertical }
}
