/*
 * Collects the results of converting one group: the converter's own result, whether the caller
 * should roll back, and lists of part ids sorted by outcome. Every collection starts empty, not
 * null.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.UI;

namespace FentaRel.Services
{
    public sealed class GroupConvertOutcome
    {
        /// <summary>
        /// Null until a converter result is assigned.
        /// </summary>
        public DesignToFabricationConverterResult? ConverterResult { get; set; }
        public bool ShouldRollBack { get; set; }
        public ConversionResult Result { get; set; } = new ConversionResult();
        public List<long> ConvertedPartIds { get; set; } = new List<long>();
        public List<long> OpenConnectorIds { get; set; } = new List<long>();
        public List<long> InvalidConnectionPartIds { get; set; } = new List<long>();
        /// <summary>
        /// Maps each long id key to a list of related part ids that failed to convert to open
        /// fabrication parts. The offset map below has the same shape.
        /// </summary>
        public Dictionary<long, List<long>> FailedDesignToOpenFabParts { get; set; } = new Dictionary<long, List<long>>();
        public Dictionary<long, List<long>> FailedDesignToOffsetFabParts { get; set; } = new Dictionary<long, List<long>>();
        public List<string> PartialFailureCodes { get; set; } = new List<string>();
        public List<long> SurvivorSourceIds { get; set; } = new List<long>();
    }
}
