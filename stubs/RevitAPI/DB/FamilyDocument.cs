// Stand-in for the Revit API: family documents. A new family document is opened from a family template
// (a model file); its FamilyManager keeps the family parameters and their formulas in the document's info
// ("familyParameters"), and FamilyCreate adds reference planes.
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        // the stand-in's family templates are model files in "Family Templates" beside this assembly
        public string FamilyTemplatePath => Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(Application).Assembly.CodeBase).LocalPath), "Family Templates");

        public Document NewFamilyDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Family template not found: " + templateFileName);
            var doc = Document.Open(this, templateFileName);
            doc.Info["isFamilyDocument"] = true;
            doc.ClearPath("Family" + (OpenDocuments.Count + 1));
            OpenDocuments.Add(doc);
            OnDocumentCreated(doc);
            return doc;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public FamilyManager FamilyManager => IsFamilyDocument ? new FamilyManager(this) : null;
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate => IsFamilyDocument ? new Autodesk.Revit.Creation.FamilyItemFactory(this) : null;
    }

    public class FamilyManager
    {
        private readonly Document _document;
        internal FamilyManager(Document document) { _document = document; }

        private JArray Stored => _document.Info["familyParameters"] as JArray ?? (JArray)(_document.Info["familyParameters"] = new JArray());

        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            if (Stored.Any(p => (string)p["name"] == parameterName)) throw new Exceptions.ArgumentException("The family already has a parameter named " + parameterName + ".");
            var data = new JObject { ["name"] = parameterName, ["group"] = groupTypeId.TypeId, ["spec"] = specTypeId.TypeId, ["instance"] = isInstance };
            Stored.Add(data);
            _document.IsModified = true;
            return new FamilyParameter(data);
        }

        // every name the formula reads (between operators and brackets, numbers aside) must be a parameter of the family
        public void SetFormula(FamilyParameter familyParameter, string formula)
        {
            foreach (var name in formula.Split('+', '-', '*', '/', '^', '(', ')').Select(s => s.Trim()).Where(s => s.Length > 0 && !double.TryParse(s, out _)))
                if (!Stored.Any(p => (string)p["name"] == name)) throw new Exceptions.ArgumentException("The formula names an unknown parameter: " + name);
            familyParameter.Data["formula"] = formula;
            _document.IsModified = true;
        }
    }

    public class FamilyParameter
    {
        internal readonly JObject Data;
        internal FamilyParameter(JObject data) { Data = data; }
    }
}

namespace Autodesk.Revit.Creation
{
    public class FamilyItemFactory
    {
        private readonly Autodesk.Revit.DB.Document _document;
        internal FamilyItemFactory(Autodesk.Revit.DB.Document document) { _document = document; }

        // the plane holds the bubble-to-free line and the cut vector
        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
        {
            var plane = _document.NewElement<ReferencePlane>(BuiltInCategory.INVALID, "Reference Plane");
            plane.Data["bubbleEnd"] = ModelJson.WriteXYZ(bubbleEnd);
            plane.Data["freeEnd"] = ModelJson.WriteXYZ(freeEnd);
            plane.Data["normal"] = ModelJson.WriteXYZ((freeEnd - bubbleEnd).CrossProduct(cutVec).Normalize());
            return plane;
        }
    }
}
