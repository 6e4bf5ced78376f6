using System;

namespace FentaRel.Services.TypeIcons.NativePreview;

// A native check that did not hold. Check names the check, for the report code.
internal sealed class NativeContractViolation : Exception
{
    internal NativeContractViolation(string check, string message)
        : base(message)
    {
        Check = check;
    }

    internal string Check { get; }
}
