using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FentaRel.Models
{
    /// <summary>
    /// Top-level equipment categories for MEP coordination families.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EquipmentCategory
    {
        /// <summary>
        /// Serialized by member name, so renaming a member breaks JSON already stored; adding
        /// members is harmless.
        /// </summary>
        Chiller,
        Pump,
        AHU,
        Boiler,
        CoolingTower
    }
}
