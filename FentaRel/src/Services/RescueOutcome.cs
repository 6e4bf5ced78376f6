namespace FentaRel.Services
{
    /// <summary>
    /// What a same-walk rescue of a blocked hanger position came to: nothing placed, a widened
    /// hanger kept after its clearance check, or one kept for review because it could not be
    /// checked or deleted.
    /// </summary>
    internal enum RescueOutcome
    {
        NotRescued,
        Rescued,
        KeptUnverified
    }
}
