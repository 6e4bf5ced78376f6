// Stand-in for Revit's RevitAPIUI (Autodesk.Revit.UI.Selection): the selection, and picks read from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>
    /// Only Element and PointOnElement exist in this stub, unlike Revit's ObjectType, which also
    /// has kinds such as Edge, Face and LinkedElement.
    /// </summary>
    public enum ObjectType
    {
        Element,
        PointOnElement
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// The user's selection. There is no screen to click on: a pick prints its prompt and reads
    /// one line from standard input (element ids, or x,y,z in feet for a point). An empty line or
    /// the end of input is the user pressing Esc, which cancels the pick as Revit does.
    /// </summary>
    public class Selection
    {
        private readonly UIDocument _uidoc;
        private List<ElementId> _ids = new List<ElementId>();

        internal Selection(UIDocument uidoc) { _uidoc = uidoc; }

        private Document Document => _uidoc.Document;

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _ids = elementIds == null ? new List<ElementId>() : elementIds.Distinct().ToList();
            _uidoc.Application?.RaiseSelectionChanged(Document, _ids);
        }

        public void SetReferences(IList<Reference> references)
            => SetElementIds(references?.Select(r => r.ElementId).ToList());

        public Reference PickObject(ObjectType objectType, string statusPrompt)
            => PickObject(objectType, null, statusPrompt);

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            var picked = Pick(objectType, selectionFilter, statusPrompt, single: true);
            return picked[0];
        }

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt)
            => PickObjects(objectType, null, statusPrompt);

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
            => Pick(objectType, selectionFilter, statusPrompt, single: false);

        public IList<Element> PickElementsByRectangle(string statusPrompt)
            => Pick(ObjectType.Element, null, statusPrompt, single: false).Select(r => Document.GetElement(r.ElementId)).ToList();

        public XYZ PickPoint(string statusPrompt)
        {
            while (true)
            {
                string line = Prompt(statusPrompt + " [x,y,z in feet]");
                var point = ParsePoint(line);
                if (point != null) return point;
                Console.WriteLine("Not a point: " + line);
            }
        }

        private IList<Reference> Pick(ObjectType objectType, ISelectionFilter filter, string statusPrompt, bool single)
        {
            while (true)
            {
                string hint = objectType == ObjectType.PointOnElement
                    ? " [element id, then the point on it as x,y,z in feet]"
                    : single ? " [element id]" : " [element ids, comma-separated]";
                string line = Prompt(statusPrompt + hint);
                var picked = new List<Reference>();
                string[] parts = objectType == ObjectType.PointOnElement
                    ? new[] { line }
                    : line.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    var reference = ReferenceFor(part.Trim(), objectType, filter);
                    if (reference != null) picked.Add(reference);
                }
                if (picked.Count > 0) return single ? picked.Take(1).ToList() : picked;
                Console.WriteLine("Nothing pickable in: " + line);
            }
        }

        private Reference ReferenceFor(string text, ObjectType objectType, ISelectionFilter filter)
        {
            string[] bits = text.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (bits.Length == 0 || !long.TryParse(bits[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                return null;
            var element = Document.GetElement(new ElementId(id));
            if (element == null || (filter != null && !filter.AllowElement(element))) return null;
            var reference = new Reference(element);
            if (objectType != ObjectType.PointOnElement) return reference;
            // A point pick also asks the filter about the reference at the point.
            var point = bits.Length > 1 ? ParsePoint(bits[1]) : null;
            if (point == null) return null;
            reference.GlobalPoint = point;
            return filter == null || filter.AllowReference(reference, point) ? reference : null;
        }

        private static string Prompt(string statusPrompt)
        {
            Console.WriteLine("Pick: " + statusPrompt + " (empty line or end of input = Esc):");
            string line = TaskDialog.ReadAnswer();
            if (string.IsNullOrWhiteSpace(line))
            {
                Console.WriteLine("-> cancelled");
                throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            }
            Console.WriteLine("-> " + line.Trim());
            return line.Trim();
        }

        private static XYZ ParsePoint(string text)
        {
            var parts = text.Split(',');
            if (parts.Length != 3) return null;
            var values = new double[3];
            for (int i = 0; i < 3; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    return null;
            return new XYZ(values[0], values[1], values[2]);
        }
    }
}
