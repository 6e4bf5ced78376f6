/*
 * Four apply outcomes; the enum's default value is Pending, its first member.
 */
namespace FentaRel.Models
{
    public enum ConnectorApplyStatus
    {
        Pending,
        Applied,
        Skipped,
        Failed
    }
}
