namespace FentaRel.Models
{
    /// <summary>
    /// Whether a connector scan pass is auditing (reporting) or applying replacements.
    /// </summary>
    public enum ConnectorScanMode
    {
        /// <summary>
        /// Audit is value 0, so it is what default(ConnectorScanMode) yields.
        /// </summary>
        Audit,
        Apply
    }
}
