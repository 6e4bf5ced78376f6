/*
 * Four-way result of an extraction: extracted, proxied, empty or failed.
 */
namespace FentaRel.Services.Clash
{
    public enum ExtractionOutcome { Extracted, Proxied, Empty, Failed }
}
