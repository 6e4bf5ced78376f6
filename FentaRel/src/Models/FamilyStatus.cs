namespace FentaRel.Models
{
    /// <summary>
    /// Members take implicit values from 0 in order; reordering them changes those values.
    /// </summary>
    public enum FamilyStatus
    {
        InProject,   // already loaded in the current project
        Cached,      // found in the local cache
        Missing      // we know the metadata but can't find the .rfa locally
    }
}
