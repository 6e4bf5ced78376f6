// Stand-in for the Revit API: a panel schedule view. Its body is a header row, then one row per slot of the
// panel; the cells are kept in the model file.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    public class PanelScheduleView : View
    {
        protected PanelScheduleView()
        {
        }

        private JArray Rows => Data["cells"] as JArray ?? (JArray)(Data["cells"] = new JArray());
        private int NumberOfSlots => Rows.Count - 1;

        // A template names its columns; without one the schedule has a slot column and a description column.
        public static PanelScheduleView CreateInstanceView(Document document, ElementId templateId, ElementId panelId)
        {
            var panel = document.GetElement(panelId) as FamilyInstance
                ?? throw new Exceptions.ArgumentException("The panel id is not a family instance.");
            var template = document.GetElement(templateId) as PanelScheduleTemplate;
            if (template == null && templateId != ElementId.InvalidElementId)
                throw new Exceptions.ArgumentException("The template id is not a panel schedule template.");
            var columns = (template?.Data["columns"] as JArray)?.Select(column => (string)column).ToList()
                ?? new List<string> { "CKT", "Circuit Description" };
            int slots = (int?)panel.Data["slots"] ?? (int?)template?.Data["slots"] ?? 0;
            var view = document.NewElement<PanelScheduleView>(BuiltInCategory.INVALID, panel.Name);
            view.Data["viewType"] = ViewType.PanelSchedule.ToString();
            view.Data["panel"] = panelId.Value;
            var rows = new JArray { new JArray(columns) };
            for (int slot = 1; slot <= slots; slot++)
                rows.Add(new JArray(columns.Select((column, index) => index == 0 ? slot.ToString() : "")));
            view.Data["cells"] = rows;
            return view;
        }

        public ElementId GetPanel() => ModelJson.ReadId(Data["panel"]);

        public PanelScheduleData GetTableData() => new PanelScheduleData(NumberOfSlots);

        /// <summary>
        /// Only the body has cells in this stub; every other section comes back with no rows. In
        /// Revit the header, summary and footer sections of a panel schedule hold their own rows.
        /// </summary>
        public TableSectionData GetSectionData(SectionType sectionType) =>
            new TableSectionData(sectionType == SectionType.Body
                ? Rows.Select(row => row.Select(cell => (string)cell).ToArray()).ToList()
                : new List<string[]>());

        public bool IsRowInCircuitTable(int row) => row >= 1 && row <= NumberOfSlots;

        public int GetSlotNumberByCell(int row, int column)
        {
            RequireCircuitCell(row, column);
            // In this stub the slot number is just the row, because each body row holds one slot.
            // In Revit the slot number depends on the schedule's layout, and one row can hold more
            // than one slot.
            return row;
        }

        public string GetParamValue(SectionType sectionType, int row, int column)
        {
            if (sectionType != SectionType.Body || row < 0 || row >= Rows.Count || column < 0 || column >= Rows[row].Count())
                throw new Exceptions.ArgumentOutOfRangeException("No such cell.");
            return (string)Rows[row][column];
        }

        public bool SetParamValue(SectionType sectionType, int row, int column, string value)
        {
            if (sectionType != SectionType.Body || !IsRowInCircuitTable(row) || column <= 0 || column >= Rows[row].Count())
                return false;
            Rows[row][column] = value;
            return true;
        }

        public void AddSpace(int row, int column) => MarkSlot(row, column, "SPACE");

        public void AddSpare(int row, int column) => MarkSlot(row, column, "SPARE");

        // the slot's description cell says what the slot is
        private void MarkSlot(int row, int column, string kind)
        {
            RequireCircuitCell(row, column);
            if (Rows[row].Count() > 1)
                Rows[row][1] = kind;
        }

        private void RequireCircuitCell(int row, int column)
        {
            if (!IsRowInCircuitTable(row) || column < 0 || column >= Rows[row].Count())
                throw new Exceptions.ArgumentOutOfRangeException("The cell is not in the circuit table.");
        }
    }

    public class PanelScheduleData
    {
        internal PanelScheduleData(int numberOfSlots)
        {
            NumberOfSlots = numberOfSlots;
        }

        public int NumberOfSlots { get; }
    }
}
