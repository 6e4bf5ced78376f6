/*
 * Four gate states; Unchecked is first and so the default.
 */
namespace FentaRel.Services.TypeIcons.NativePreview
{
    internal enum GateState { Unchecked, Off, Probation, Verified }
}
