using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Models
{
    /// <summary>
    /// One original element paired with an adjacent element, together with the
    /// suggested and chosen replacement rules and the outcome of applying them.
    /// </summary>
    public class AdjacencyCandidate
    {
        // Original element
        public ElementId OriginalElementId   { get; set; }
        public string    OriginalCategory    { get; set; }
        public string    OriginalFamilyName  { get; set; }
        public string    OriginalTypeName    { get; set; }
        public int       OriginalCid         { get; set; }
        public string    OriginalItm         { get; set; }

        // Adjacent element
        public ElementId AdjacentElementId   { get; set; }
        public string    AdjacentCategory    { get; set; }
        public string    AdjacentFamilyName  { get; set; }
        public string    AdjacentTypeName    { get; set; }

        public string    PatternLabel        { get; set; }
        public double    AngleDegrees        { get; set; }

        // Rule choice and result
        public ReplacementRule     SuggestedRule   { get; set; }
        public ReplacementRule     ChosenRule      { get; set; }
        public ReplacementDecision Decision        { get; set; }
        public bool                WasApplied      { get; set; }
        public ElementId           ResultElementId { get; set; }

        public List<ReplacementRule> AvailableRules { get; set; } = new List<ReplacementRule>();
        public string StatusMessage { get; set; } = "";

        /// <summary>"Family / Type", or the element id when no family name is known.</summary>
        public string OriginalDisplay
        {
            get
            {
                // With a family name present the type name is appended as-is, so a null type
                // yields "Family / ".
                if (!string.IsNullOrEmpty(OriginalFamilyName))
                    return OriginalFamilyName + " / " + OriginalTypeName;
                // No family name and no id gives an empty string, never null.
                if (OriginalElementId == null) return "";
                return OriginalElementId.Value.ToString();
            }
        }

        /// <summary>"Family / Type", or the element id when no family name is known.</summary>
        public string AdjacentDisplay
        {
            get
            {
                if (!string.IsNullOrEmpty(AdjacentFamilyName))
                    return AdjacentFamilyName + " / " + AdjacentTypeName;
                if (AdjacentElementId == null) return "";
                return AdjacentElementId.Value.ToString();
            }
        }

        /// <summary>
        /// The grid shows "(none)" instead of a blank cell when no rule was suggested.
        /// </summary>
        public string SuggestedDisplay => SuggestedRule == null ? "(none)" : SuggestedRule.DisplayName;
    }
}
