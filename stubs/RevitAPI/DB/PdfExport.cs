// Stand-in for the Revit API's PDF export: the views go to one combined PDF of blank pages, each the
// size of its sheet; nothing is rendered.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Autodesk.Revit.DB
{
    public class PDFExportOptions
    {
        public string FileName { get; set; }
        public bool Combine { get; set; }
    }

    public partial class Document
    {
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            // Setting Combine to false is refused here. Revit instead writes a separate PDF for
            // each view.
            if (!options.Combine) throw new Exceptions.InvalidOperationException("The stand-in writes combined PDFs only.");
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null };
            var kids = new List<string>();
            foreach (var id in viewIds)
            {
                var outline = (GetElement(id) as ViewSheet)?.Outline ?? new BoundingBoxUV(0, 0, 3, 2);
                kids.Add((objects.Count + 1) + " 0 R");
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {(outline.Max.U - outline.Min.U) * 864:0} {(outline.Max.V - outline.Min.V) * 864:0}] >>");
            }
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllText(Path.Combine(folder, options.FileName + ".pdf"), pdf.ToString(), Encoding.ASCII);
            return true;
        }
    }
}
