using System;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>Whether the sleeve still stands and its comments name the pipe as its parent.</summary>
        private static bool BelongsTo(Element sleeve, Element pipe) =>
            sleeve != null && sleeve.IsValidObject && pipe != null &&
            string.Equals(ParseSleeveParentUid(sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString()), pipe.UniqueId, StringComparison.Ordinal);

        /// <summary>
        /// A footing sleeve may be replaced only while the footing it records can still be read:
        /// in this model, or in its link while that link is loaded. Otherwise it is kept.
        /// </summary>
        private static class UnavailableHostPolicy
        {
            internal static bool CanBeReplaced(Element sleeve)
            {
                try
                {
                    if (!FootingSleevePolicy.TryParseIdentity(sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString(), out var identity))
                        return false;
                    Document hostDoc = sleeve.Document;
                    if (!string.IsNullOrEmpty(identity.LinkUid))
                        hostDoc = (sleeve.Document.GetElement(identity.LinkUid) as RevitLinkInstance)?.GetLinkDocument();
                    return hostDoc?.GetElement(identity.HostUid) != null;
                }
                catch { return false; }
            }
        }
    }
}
