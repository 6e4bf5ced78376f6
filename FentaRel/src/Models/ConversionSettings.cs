/*
 * Three conversion switches; only UseServiceDefaults starts true, and the other two start false.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FentaRel.Models {
    public class ConversionSettings {
        public bool UseServiceDefaults { get; set; } = true;
        public bool AutoConvertNonITM { get; set; }
        public bool ConvertOnlyStraights { get; set; }
    }
}
