namespace FentaRel.Models
{
    /// <summary>How start→end dims are laid out along a run.</summary>
    public enum DimRunLayout
    {
        /// <summary>
        /// Lines is value 0, so it is what default(DimRunLayout) yields.
        /// </summary>
        Lines,
        Strings,
        Locate
    }
}
