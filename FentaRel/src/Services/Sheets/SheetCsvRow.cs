/*
 * Read-only record of one sheet CSV row: its source line, sheet number, name and area.
 */
namespace FentaRel.Services.Sheets {
internal sealed class SheetCsvRow {
    public readonly int Line;
    public readonly string Number;
    public readonly string Name;
    public readonly string Area;
    public SheetCsvRow(int line, string number, string name, string area) {
        Line = line; Number = number; Name = name; Area = area;
    }
}
}
