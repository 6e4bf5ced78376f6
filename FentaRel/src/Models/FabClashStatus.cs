/*
 * Four fabrication clash states; the default value is Detected, the first member.
 */
namespace FentaRel.Models
{
    public enum FabClashStatus
    {
        Detected,
        InReview,
        Approved,
        Skipped
    }
}
