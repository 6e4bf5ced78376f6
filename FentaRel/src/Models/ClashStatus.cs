/*
 * Three clash states; the enum's default value is Open, its first member.
 */
namespace FentaRel.Models
{
    public enum ClashStatus
    {
        Open,
        Approved,
        Closed
    }
}
