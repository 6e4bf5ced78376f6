using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace FentaRel.Services.Routing
{
    /// <summary>
    /// Trunk tap. Given a "main" pipe or duct axis and a direction
    /// (Left/Right relative to the main's horizontal direction, Up/Down
    /// vertical), create a stub at the projection of the tap origin (or the
    /// main's midpoint) onto the main, then call
    /// Document.Create.NewTakeoffFitting to insert the takeoff fitting that
    /// joins the stub to the main.
    /// </summary>
    public sealed class TapService
    {
        public enum TapDirection { Left, Right, Up, Down }

        public sealed class TapResult
        {
            public bool Success { get; set; }
            public string Reason { get; set; } = "";
            public ElementId StubId { get; set; }
            public ElementId TakeoffId { get; set; }
        }

        private const BuiltInParameter PipeDiameterParam = (BuiltInParameter)(-1140225);

        private readonly Document _doc;

        public TapService(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        public TapResult TapAt(MEPCurve main, TapDirection direction, XYZ tapOrigin = null,
                                double stubLengthFt = 1.0)
        {
            if (main == null) return Failed("Main is null.");

            bool isPipe = main is Pipe;
            bool isDuct = main is Duct;
            if (!isPipe && !isDuct) return Failed("Tap supports Pipe or Duct only.");

            // Get main's centerline direction.
            Line mainLine = GetCurveLine(main);
            if (mainLine == null) return Failed("Main has no straight centerline.");

            // Where to splice the stub.
            XYZ origin = tapOrigin ?? (mainLine.GetEndPoint(0) + mainLine.GetEndPoint(1)) * 0.5;
            XYZ spliceP = mainLine.Project(origin)?.XYZPoint ?? origin;

            // Build the stub direction based on the requested tap direction.
            XYZ stubDir = ComputeStubDirection(mainLine.Direction, direction);
            // Returns null for a main that is vertical or close to vertical when Left or Right is
            // requested, because that main has no horizontal heading.
            if (stubDir == null || stubDir.GetLength() < 1e-9)
                return Failed("Could not compute stub direction (main may be parallel to direction axis).");

            XYZ stubStart = spliceP;
            XYZ stubEnd = spliceP + stubDir * stubLengthFt;

            // Create the stub on the same system/type as main.
            MEPCurve stub;
            try
            {
                // Runs inside whatever transaction the caller has open; nothing here starts one,
                // and the stub is created before any check that the takeoff will succeed.
                stub = CreateStubLike(main, stubStart, stubEnd);
                if (stub == null) return Failed("Failed to create stub MEPCurve.");
            }
            catch (Exception ex)
            {
                return Failed("CreateStubLike threw: " + ex.Message);
            }

            // Pick the connector on the stub closest to the main's centerline.
            Connector stubConn = null;
            double bestD = double.MaxValue;
            try
            {
                ConnectorSet cs = stub.ConnectorManager?.Connectors;
                if (cs != null)
                {
                    // The stub starts on the main's axis, so its start connector sits at distance
                    // about 0 and is chosen; the far-end connector sits stubLengthFt away.
                    foreach (Connector c in cs)
                    {
                        double d = mainLine.Distance(c.Origin);
                        if (d < bestD) { bestD = d; stubConn = c; }
                    }
                }
            }
            catch { }
            // On this and every later failure the stub already exists in the document and is not
            // deleted here.
            if (stubConn == null) return Failed("Stub has no connectors.");

            // Regenerate so the new stub's connectors are up to date.
            _doc.Regenerate();

            FamilyInstance takeoff;
            try
            {
                takeoff = _doc.Create.NewTakeoffFitting(stubConn, main);
            }
            catch (Exception ex)
            {
                string m = ex.Message ?? "";
                // The order of these checks matters because "takeoff" is the broadest substring: a
                // message mentioning both routing preferences and takeoff has to reach the first
                // branch.
                if (m.IndexOf("routing preference", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Failed("No takeoff family in routing preferences for this "
                        + (isPipe ? "PipeType" : "DuctType")
                        + ". Load a takeoff family first.");
                if (m.IndexOf("intersection", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Failed("Branch centerline doesn't intersect main. Reduce stub "
                        + "length or try a different direction.");
                if (m.IndexOf("takeoff", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Failed("Z-difference between main and stub is too great. Try "
                        + "Up/Down at a smaller stub length.");
                return Failed("NewTakeoffFitting failed: " + m);
            }
            if (takeoff == null) return Failed("NewTakeoffFitting returned null.");

            // Stamp the network identity marker on the takeoff with the Tap role.
            try
            {
                // Every guid is new, so the takeoff starts its own network and run identity
                // instead of joining the main's.
                var tapId = new FentaRel.Models.MepNodeIdentity
                {
                    NodeGuid = Guid.NewGuid(),
                    RunGuid = Guid.NewGuid(),
                    NetworkGuid = Guid.NewGuid(),
                    SystemGuid = Guid.NewGuid(),
                    Role = FentaRel.Models.NodeRole.Tap
                };
                // A failure to write the marker is ignored, so the result reports success even
                // when the takeoff carries no identity.
                MepNetworkStorage.Write(takeoff, tapId, $"TapService.TapAt({direction})");
            }
            catch { }

            return new TapResult
            {
                Success = true,
                Reason = $"Tap created — stub + takeoff inserted ({direction}).",
                StubId = stub.Id,
                TakeoffId = takeoff.Id,
            };
        }

        private static TapResult Failed(string reason)
        {
            return new TapResult { Success = false, Reason = reason };
        }

        private static XYZ ComputeStubDirection(XYZ mainDir, TapDirection direction)
        {
            switch (direction)
            {
                case TapDirection.Up: return XYZ.BasisZ;
                case TapDirection.Down: return -XYZ.BasisZ;
                case TapDirection.Left:
                case TapDirection.Right:
                    // Project mainDir onto the XY plane first so a tapped pipe with
                    // slight slope doesn't slip into the vertical axis. Then rotate
                    // 90° around Z: +90° = left, -90° = right.
                    XYZ planar = new XYZ(mainDir.X, mainDir.Y, 0);
                    if (planar.GetLength() < 1e-9) return null;
                    planar = planar.Normalize();
                    // Z crossed with the unit main heading gives the horizontal perpendicular 90°
                    // counter-clockwise from it. For a main running +X this is +Y (Left), and
                    // Right is -Y.
                    XYZ left = XYZ.BasisZ.CrossProduct(planar); // +90 around Z from main, to the left
                    return direction == TapDirection.Left ? left : -left;
                default: return null;
            }
        }

        private static Line GetCurveLine(MEPCurve curve)
        {
            try
            {
                LocationCurve lc = curve.Location as LocationCurve;
                // Null for arc or other curved locations, which makes TapAt fail and leaves
                // straight mains as the only ones that can be tapped.
                return lc?.Curve as Line;
            }
            catch { return null; }
        }

        /// <summary>
        /// Create a stub matching the main's type/system/size, on the same level.
        /// </summary>
        private MEPCurve CreateStubLike(MEPCurve like, XYZ start, XYZ end)
        {
            // A main that is not connected to a system falls back to the first system type in the
            // document of the matching kind, which may differ from the system the main would join.
            ElementId systemTypeId = like.MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId;
            // Pipe/duct "system type" is also needed.
            if (systemTypeId == ElementId.InvalidElementId)
            {
                if (like is Pipe)
                {
                    systemTypeId = new FilteredElementCollector(_doc)
                        .OfClass(typeof(PipingSystemType))
                        .Cast<PipingSystemType>()
                        .FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
                }
                else if (like is Duct)
                {
                    systemTypeId = new FilteredElementCollector(_doc)
                        .OfClass(typeof(MechanicalSystemType))
                        .Cast<MechanicalSystemType>()
                        .FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
                }
            }
            if (systemTypeId == ElementId.InvalidElementId) return null;

            ElementId typeId = like.GetTypeId();
            // Fall back to the element's LevelId if ReferenceLevel is null.
            ElementId levelId = like.ReferenceLevel?.Id ?? like.LevelId;

            MEPCurve stub = null;
            if (like is Pipe)
            {
                stub = Pipe.Create(_doc, systemTypeId, typeId, levelId, start, end);
                if (stub != null)
                {
                    // Copy diameter from the main.
                    if (like is Pipe && like.Diameter > 0)
                    {
                        // Size is copied only when the parameter can be written; for a parameter
                        // that is read-only or missing, the stub keeps the type's default size
                        // without any error.
                        SetParameterIfWritable(stub, PipeDiameterParam, like.Diameter);
                    }
                }
            }
            else if (like is Duct)
            {
                stub = Duct.Create(_doc, systemTypeId, typeId, levelId, start, end);
                if (stub != null && like is Duct)
                {
                    // A positive Diameter identifies a round duct; any other value is treated as
                    // rectangular or oval and is sized by width and height.
                    if (like.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)?.AsDouble() > 0)
                    {
                        SetParameterIfWritable(stub, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, like.Diameter);
                    }
                    else
                    {
                        if (like.Width > 0)
                            SetParameterIfWritable(stub, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, like.Width);
                        if (like.Height > 0)
                            SetParameterIfWritable(stub, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, like.Height);
                    }
                }
            }
            return stub;
        }

        private static void SetParameterIfWritable(Element e, BuiltInParameter bip, double value)
        {
            try
            {
                Parameter p = e.get_Parameter(bip);
                if (p != null && !p.IsReadOnly) p.Set(value);
            }
            catch { }
        }
    }
}
