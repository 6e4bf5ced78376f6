/*
 * Guards for a deck cast-in insert that throw SolidHangerAttachmentException with a user message
 * when the face or the embedment depth does not qualify, and return normally only when the check
 * passes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers
{
    /// <summary>Deck-only cast-in sourcing; never label bare structural framing as a hanger insert.</summary>
    internal static class SolidHangerDeckAttachment
    {
        internal static void RequireFace(bool isFloorOrRoof, double undersideDotUp)
        {
            if (!isFloorOrRoof) throw new SolidHangerAttachmentException(
                "The selected cast-in insert needs a floor or roof deck. Choose a deck attachment or use the existing no-insert support for framing.");
            // The underside normal must point almost straight down (dot with up below -0.99999,
            // about 0.26 degrees of tilt); the negated form makes NaN fail too.
            if (!(undersideDotUp < -0.99999)) throw new SolidHangerAttachmentException(
                "This deck insert needs a horizontal underside. Select a reviewed attachment for the sloping face.");
        }
        internal static void RequireEmbedment(double coveredEnd, double requiredEnd)
        {
            // Allows 1e-5 of shortfall in the caller's units, so 0.49999 covered against 0.5
            // required passes; NaN fails.
            if (!(coveredEnd >= requiredEnd - 1e-5))
                throw new SolidHangerAttachmentException(
                    "The modeled deck does not contain the insert's nominal embedment depth at this point. Review the deck or choose a compatible attachment.");
        }
    }
}
