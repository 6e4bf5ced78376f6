/*
 * Turns PartMapping records into editable rows that hold the service and item as id/text pairs,
 * and turns rows back into records.
 */
using FentaRel.Models;

namespace FentaRel.UI
{
    public class ServiceItem
    {
        public int Id { get; }
        public string Display { get; }
        public ServiceItem(int id, string display) { Id = id; Display = display; }
        /// <summary>
        /// Returning Display lets lists and combo boxes that show an entry through ToString display
        /// its text.
        /// </summary>
        public override string ToString() => Display;
    }

    public class PartMappingRow
    {
        public ServiceItem Service  { get; set; }
        public ServiceItem Item     { get; set; }
        public string FamilyName    { get; set; } = "";
        public string TypeName      { get; set; } = "";

        public PartMappingRow() { }

        public PartMappingRow(PartMapping m)
        {
            FamilyName = m.FamilyName;
            TypeName = m.TypeName;
            Service = new ServiceItem(m.ServiceId, m.ServiceName);
            Item = new ServiceItem(m.ItemCustomId, m.ItemDescription);
        }

        /// <summary>
        /// A row with no service or item maps back to id 0 and empty text instead of throwing.
        /// </summary>
        public PartMapping ToPartMapping() => new PartMapping
        {
            FamilyName = FamilyName,
            TypeName = TypeName,
            ServiceId = Service?.Id ?? 0,
            ServiceName = Service?.Display ?? "",
            ItemCustomId = Item?.Id ?? 0,
            ItemDescription = Item?.Display ?? ""
        };
    }
}
