/*
 * Thirteen node roles; the default value is Unknown, the first member.
 */
namespace FentaRel.Models
{
    public enum NodeRole
    {
        Unknown,
        Straight,
        Coupling,
        Elbow,
        Tee,
        Cross,
        Cap,
        Tap,
        Hanger,
        Damper,
        Equipment,
        Reducer,
        Transition
    }
}
