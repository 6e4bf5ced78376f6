/*
 * Fills the conversion context from the one element named by ctx.SourceElementId. A missing
 * element only adds a warning, and the context is left as it was. Otherwise the stage copies
 * names, the system classification, an origin, a transform and a level, then lists the element's
 * non-logical connectors in enumeration order. The first connector sets the context's shape, and
 * the first two connector directions give the bend angle.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services.Pipeline
{
    public partial class SelectionIntakeStage
    {
        /// <summary>
        /// Reads the source element into the context: category, family and type, system type,
        /// location, orientation, level, its connectors, the connector shape and the bend angle.
        /// </summary>
        public void Run(FabConversionContext ctx)
        {
            // A null id skips the lookup, so it is reported the same way as an id whose element is
            // gone.
            Element e = ctx.SourceElementId == null ? null : _doc.GetElement(ctx.SourceElementId);
            if (e == null)
            {
                ctx.AddWarning("Selection Intake: the source element was not found.");
                return;
            }

            ctx.SourceCategory = e.Category?.Name ?? "";
            ctx.SourceFamilyName = GetFamilyName(e);
            ctx.SourceTypeName = GetTypeName(e);
            ctx.SystemType = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)?.AsString() ?? "";

            // A location that is neither a point nor a curve leaves ctx.Origin untouched. For a
            // curve, normalized parameter 0.5 is its parametric midpoint.
            if (e.Location is LocationPoint lp)
                ctx.Origin = lp.Point;
            else if (e.Location is LocationCurve lc)
                ctx.Origin = lc.Curve.Evaluate(0.5, true);
            ctx.Orientation = e is FamilyInstance fi ? fi.GetTransform() : Transform.Identity;
            // An invalid element level falls back to an MEP curve's reference level; anything else
            // ends as InvalidElementId.
            ctx.LevelId = e.LevelId != null && e.LevelId != ElementId.InvalidElementId
                ? e.LevelId
                : (e as MEPCurve)?.ReferenceLevel?.Id ?? ElementId.InvalidElementId;

            var connectors = new List<SourceConnectorData>();
            ConnectorManager cm = GetConnectorManager(e);
            if (cm != null)
            {
                // Only kept connectors take an index, so logical ones leave no gaps: physical,
                // logical, physical become 0 and 1.
                int index = 0;
                foreach (Connector c in cm.Connectors)
                {
                    if (c.ConnectorType == ConnectorType.Logical) continue;
                    var data = new SourceConnectorData { Index = index++, Shape = c.Shape, Origin = c.Origin };
                    // If the coordinate system cannot be read, Direction stays null and the bend
                    // angle below is skipped.
                    try { data.Direction = c.CoordinateSystem.BasisZ; } catch { }
                    try
                    {
                        // A failed size read leaves Radius, Width and Height at their defaults
                        // rather than dropping the connector.
                        if (c.Shape == ConnectorProfileType.Round) data.Radius = c.Radius;
                        else { data.Width = c.Width; data.Height = c.Height; }
                    }
                    catch { }
                    connectors.Add(data);
                }
            }
            ctx.SourceConnectors = connectors;
            // With no connectors, ctx.Shape keeps its earlier value.
            if (connectors.Count > 0) ctx.Shape = connectors[0].Shape;

            // The bend is 180° less the angle between the two outward connector directions: 0 for
            // a straight, 90 for a square elbow.
            if (connectors.Count >= 2 && connectors[0].Direction != null && connectors[1].Direction != null)
            {
                // The clamp keeps rounding past ±1 out of Acos. For a 45° elbow the directions are
                // 135° apart: dot ≈ -0.707, Acos 135°, angle 45.
                double dot = Math.Max(-1.0, Math.Min(1.0, connectors[0].Direction.DotProduct(connectors[1].Direction)));
                ctx.AngleDegrees = 180.0 - Math.Acos(dot) * 180.0 / Math.PI;
            }
        }
    }
}
