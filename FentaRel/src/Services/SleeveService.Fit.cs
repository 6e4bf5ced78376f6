using FentaRel.Services.Sleeves;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>Why a type cannot take the sleeve: too small for a known need, or no shrinking when the need is unknown.</summary>
        private static string FitRefusal(long id, double needFt) =>
            double.IsInfinity(needFt) || double.IsNaN(needFt) ? SleeveTypeRules.NoShrink(id) : SleeveTypeRules.TooSmall(id, needFt);
    }
}
