using System.Collections.Generic;

namespace FentaRel.Models
{
    /// <summary>
    /// Discovery result for one Fabrication service: the service name (e.g. "Supports") and the
    /// list of buttons under it.
    /// Used to populate the install dialog's dropdown.
    /// </summary>
    public class FabSupportInfo
    {
        public int ServiceId { get; set; }
        public string ServiceName { get; set; }
        public List<string> ButtonNames { get; set; } = new List<string>();

        /// <summary>
        /// Falls back to the numeric id when no name is known, e.g. "Service 12".
        /// </summary>
        public override string ToString() => ServiceName ?? $"Service {ServiceId}";
    }
}
