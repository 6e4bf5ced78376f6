/*
 * Three legs, written to JSON by name through StringEnumConverter.
 */
namespace FentaRel.Models
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    [JsonConverter(typeof(StringEnumConverter))]
    public enum PipeLeg
    {
        Supply,
        Return,
        Both
    }
}
