using FentaRel.Models;

namespace FentaRel.Services.Pipeline
{
    /// <summary>One stage of the FentaRel conversion pipeline.</summary>
    public interface IPipelineStage
    {
        string StageName { get; }
        /// <summary>
        /// Each stage gets the conversion context as its only input.
        /// </summary>
        void Run(FabConversionContext ctx);
    }
}
