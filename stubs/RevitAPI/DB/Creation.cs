// Stand-in for the Revit API: creation methods (Autodesk.Revit.Creation) add elements to the document.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;
        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        /// <summary>
        /// Every overload here ignores the structural type argument, so no structural usage is set,
        /// unlike Revit, which uses it to make structural columns, beams, braces or footings.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Place(location, symbol, null, null, XYZ.BasisX);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(location, symbol, level, null, XYZ.BasisX);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
            Place(location, symbol, host as Level ?? _document.GetElement(host?.LevelId ?? ElementId.InvalidElementId) as Level, host is Level ? null : host, XYZ.BasisX);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
            Place(location, symbol, level, host, XYZ.BasisX);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element host, StructuralType structuralType) =>
            Place(location, symbol, _document.GetElement(host?.LevelId ?? ElementId.InvalidElementId) as Level, host, referenceDirection);

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            var instance = Place(curve.GetEndPoint(0), symbol, level, null, XYZ.BasisX);
            instance.Location = new LocationCurve { Owner = instance, Curve = curve };
            return instance;
        }

        public FamilyInstance NewFamilyInstance(Line line, FamilySymbol symbol, View specView)
        {
            var instance = NewFamilyInstance(line, symbol, null, StructuralType.NonStructural);
            instance.OwnerViewId = specView.Id;
            return instance;
        }

        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView)
        {
            var instance = Place(origin, symbol, null, null, XYZ.BasisX);
            instance.OwnerViewId = specView.Id;
            return instance;
        }

        // an instance takes its symbol's category, box and connectors (stored in family coordinates), moved to the point
        private FamilyInstance Place(XYZ location, FamilySymbol symbol, Level level, Element host, XYZ referenceDirection)
        {
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentException("symbol");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var instance = _document.NewElement<FamilyInstance>(symbol.CategoryKey, symbol.Name);
            instance.ChangeTypeId(symbol.Id);
            if (level != null) instance.LevelId = level.Id;
            if (host != null) instance.Data["host"] = host.Id.Value;
            double rotation = Math.Atan2(referenceDirection.Y, referenceDirection.X);
            instance.Location = new LocationPoint { Owner = instance, Point = XYZ.Zero };
            var t = Transform.CreateRotation(XYZ.BasisZ, rotation);
            t.Origin = location;
            foreach (var c in symbol.ConnectorList)
            {
                var copy = Connector.FromJson(instance, c.ToJson());
                copy.Links.Clear();
                copy.Origin = t.OfPoint(c.Origin);
                copy.Axis = t.OfVector(c.Axis);
                instance.ConnectorList.Add(copy);
            }
            if (symbol.StoredBox != null)
            {
                XYZ a = t.OfPoint(symbol.StoredBox.Min), b = t.OfPoint(symbol.StoredBox.Max);
                instance.StoredBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                    Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z))
                };
            }
            ((LocationPoint)instance.Location).Point = location;
            ((LocationPoint)instance.Location).Rotation = rotation;
            return instance;
        }

        /// <summary>
        /// Unlike Revit, which picks the fitting from the connected curve's type settings, sizes it
        /// and trims or extends the connected curves to meet it, this stub takes a loaded fitting
        /// symbol of the matching category whose data names the part type, or else one naming none.
        /// It places that symbol at the mean of the connector origins and only rewires the
        /// connector links, so no curve is moved.
        /// </summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => NewFitting("Elbow", connector1, connector2);
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) => NewFitting("Union", connector1, connector2);
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) => NewFitting("Transition", connector1, connector2);

        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) =>
            NewFitting("Tee", connector1, connector2, connector3);

        public FamilyInstance NewCrossFitting(Connector connector1, Connector connector2, Connector connector3, Connector connector4) =>
            NewFitting("Cross", connector1, connector2, connector3, connector4);

        // the takeoff sits on the main curve where the branch connector meets it
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve)
        {
            var path = (curve.Location as LocationCurve)?.Curve ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The curve has no location curve.");
            var at = path.Project(connector.Origin).XYZPoint;
            var fitting = NewFitting("Takeoff", connector);
            fitting.Data["host"] = curve.Id.Value;
            var main = fitting.ConnectorList[0];
            var tap = Connector.FromJson(fitting, main.ToJson());
            tap.Links.Clear();
            tap.Id = 1;
            tap.Origin = at;
            tap.ConnectorType = ConnectorType.Curve;
            fitting.ConnectorList.Add(tap);
            return fitting;
        }

        // fittings come from the document's fitting symbols of the matching category, with the part type in their data
        private FamilyInstance NewFitting(string partType, params Connector[] connectors)
        {
            var first = connectors[0];
            BuiltInCategory category = FittingCategory(first);
            var symbols = _document.ElementsById.Values.OfType<FamilySymbol>().Where(s => s.CategoryKey == category).ToList();
            var symbol = symbols.FirstOrDefault(s => string.Equals((string)s.Data["partType"], partType, StringComparison.OrdinalIgnoreCase))
                ?? symbols.FirstOrDefault(s => s.Data["partType"] == null);
            if (symbol == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No " + partType.ToLowerInvariant() + " fitting type is loaded for " + category + ".");
            XYZ centre = connectors.Select(c => c.Origin).Aggregate((a, b) => a + b) / connectors.Length;
            var fitting = _document.NewElement<FamilyInstance>(category, symbol.Name);
            fitting.ChangeTypeId(symbol.Id);
            fitting.LevelId = first.Owner.LevelId;
            fitting.Location = new LocationPoint { Owner = fitting, Point = centre };
            for (int i = 0; i < connectors.Length; i++)
            {
                var c = connectors[i];
                var own = Connector.FromJson(fitting, c.ToJson());
                own.Links.Clear();
                own.Id = i;
                own.Axis = c.CoordinateSystem.BasisZ.Negate();
                fitting.ConnectorList.Add(own);
                foreach (var other in c.AllRefs.ToList()) c.DisconnectFrom(other);
                own.ConnectTo(c);
            }
            return fitting;
        }

        private static BuiltInCategory FittingCategory(Connector connector)
        {
            switch (connector.Domain)
            {
                case Domain.DomainPiping: return BuiltInCategory.OST_PipeFitting;
                case Domain.DomainHvac: return BuiltInCategory.OST_DuctFitting;
                case Domain.DomainCableTrayConduit:
                    return connector.Owner.CategoryKey == BuiltInCategory.OST_CableTray || connector.Owner.CategoryKey == BuiltInCategory.OST_CableTrayFitting
                        ? BuiltInCategory.OST_CableTrayFitting : BuiltInCategory.OST_ConduitFitting;
            }
            return connector.Owner.CategoryKey;
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references) => Dimension.Make(_document, view, line, references, null);
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType) => Dimension.Make(_document, view, line, references, dimensionType);

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            var c = geometryCurve is Line ? (DetailCurve)CurveElement.Make<DetailLine>(_document, BuiltInCategory.OST_Lines, geometryCurve) : CurveElement.Make<DetailCurve>(_document, BuiltInCategory.OST_Lines, geometryCurve);
            c.OwnerViewId = view.Id;
            return c;
        }

        /// <summary>
        /// The curve is not checked against the sketch plane here, unlike Revit, which throws when
        /// the curve does not lie in that plane.
        /// </summary>
        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            var c = geometryCurve is Line ? (ModelCurve)CurveElement.Make<ModelLine>(_document, BuiltInCategory.OST_Lines, geometryCurve) : CurveElement.Make<ModelCurve>(_document, BuiltInCategory.OST_Lines, geometryCurve);
            c.Data["sketchPlane"] = sketchPlane.Id.Value;
            return c;
        }
    }

    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private Autodesk.Revit.Creation.Document _create;
        public Autodesk.Revit.Creation.Document Create => _create ?? (_create = new Autodesk.Revit.Creation.Document(this));
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
    }
}
