namespace FentaRel.Services
{
    /// <summary>
    /// The sleeve a fallback size is reported for; Id is its element id value.
    /// </summary>
    internal sealed class SleeveType
    {
        internal long Id { get; set; }
    }
}
