/*
 * Three alignment options; the enum's default value is SnapSame, its first member.
 */
namespace FentaRel.Commands
{
    public enum AlignMode
    {
        SnapSame,
        EvenStack,
        SpreadHorizontal
    }
}
