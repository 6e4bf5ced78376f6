/*
 * Reads and writes fabrication parts in one Revit document and checks how they connect. Parameter
 * writes go through FFParamCompat and ParameterValueParser: each part that cannot take the value
 * adds a readable line to an optional list, and DescribeNotChanged turns that list into a message.
 * Connector validation works on each physical connector. It reports open ends, and it checks every
 * connected mate owned by another element for shape, size and service differences. Service names
 * and palette buttons come from the document's fabrication configuration, which GetConfig loads
 * fresh on each call and treats as absent when loading throws.
 */
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    public class ITMService
    {
        /// <summary>
        /// IsPhysicalConnector compares this value with the integer value of ConnectorType, so
        /// connectors with that enum value count as physical along with End and Curve.
        /// </summary>
        private const int ExtraPhysicalConnectorType = 19;

        private readonly Document _doc;

        public ITMService(Document doc) { _doc = doc; }

        /// <summary>
        /// Passes a null list, so the reasons for rejections are dropped and only the count of
        /// changed parts comes back.
        /// </summary>
        public int SetParameter(IList<FabricationPart> parts, string paramName, string value)
        {
            return SetParameter(parts, paramName, value, null);
        }

        /// <summary>
        /// Returns how many parts actually changed value. A null list returns 0, and null parts are
        /// skipped without a message. Every other rejection adds one line per part to notChanged
        /// when a list is given, except parts that lack the parameter: those are only tallied.
        /// </summary>
        public int SetParameter(IList<FabricationPart> parts, string paramName, string value, IList<string> notChanged)
        {
            int count = 0, skipped = 0;
            if (parts == null) return count;

            foreach (var part in parts)
            {
                if (part == null) continue;
                // A null result means the part does not have this parameter. Such parts are
                // counted instead of listed, so a large selection produces one summary line rather
                // than one line per part.
                var param = FFParamCompat.GetFF(part, paramName);
                if (param == null)
                {
                    skipped++;
                    continue;
                }
                if (param.IsReadOnly)
                {
                    notChanged?.Add("Part " + part.Id?.ToString() + ", " + paramName + ": " + paramName + " is read-only.");
                    continue;
                }

                // Only text, integer and double storage can be filled from typed text, so
                // parameters with any other storage type are reported and left alone.
                if (param.StorageType != StorageType.String &&
                    param.StorageType != StorageType.Integer &&
                    param.StorageType != StorageType.Double)
                {
                    notChanged?.Add("Part " + part.Id?.ToString() + ", " + paramName + ": " + paramName + " cannot be set from typed text.");
                    continue;
                }

                // A write that succeeds but reports no change does not raise the count. A refused
                // write adds the parser's own rejection text.
                if (ParameterValueParser.TryWrite(_doc, param, value, out bool changed, out string rejection))
                {
                    if (changed) count++;
                }
                else
                {
                    notChanged?.Add("Part " + part.Id?.ToString() + ", " + paramName + ": " + rejection);
                }
            }

            // Appended after all per-part lines. For example, 3 parts without the parameter give
            // "3 part(s) do not have X.".
            if (skipped > 0 && notChanged != null)
                notChanged.Add($"{skipped} part(s) do not have {paramName}.");

            return count;
        }

        /// <summary>
        /// Returns null for a null or empty list. Otherwise it shows at most the first 15 lines and
        /// summarises the rest. With 20 entries, 15 are listed, followed by "and 5 more.".
        /// </summary>
        public static string DescribeNotChanged(IList<string> notChanged)
        {
            if (notChanged == null || notChanged.Count == 0) return null;

            var shown = notChanged.Take(15).ToList();
            var message = "Some values were not changed. Those parts keep their old values." +
                          "\n\n" + string.Join("\n", shown);
            if (notChanged.Count > 15)
                message += "\n\nand " + (notChanged.Count - 15) + " more.";

            return message;
        }

        /// <summary>
        /// Keys are parameter definition names, so a later parameter with the same name overwrites
        /// an earlier one. The FAB_ keys are written last and replace any bound parameter of the
        /// same name.
        /// </summary>
        public Dictionary<string, string> GetParameters(FabricationPart part)
        {
            var result = new Dictionary<string, string>();

            // 1) Read all parameters bound to this element (built-in + project + shared).
            foreach (Parameter p in part.Parameters)
            {
                if (p == null) continue;
                var name = p.Definition?.Name;
                if (string.IsNullOrEmpty(name)) continue;
                // Prefers the formatted display text, then the raw string, then an empty string,
                // so no value in the dictionary is null.
                string val = p.AsValueString() ?? p.AsString() ?? "";
                result[name] = val;
            }

            // 2) Expose the part's intrinsic fabrication properties, which are not bound via Parameter objects.
            result["FAB_ServiceId"]       = part.ServiceId.ToString();
            result["FAB_ItemCustomId"]    = part.ItemCustomId.ToString();

            // The FAB_ServiceName and FAB_ItemDescription keys appear only when the configuration
            // loads. The service name is empty when the configuration has no service for this
            // part's ServiceId.
            var config = GetConfig();
            if (config != null)
            {
                var svc = config.GetService(part.ServiceId);
                result["FAB_ServiceName"]     = svc?.Name ?? "";
                result["FAB_ItemDescription"] = "";
            }
            return result;
        }

        /// <summary>
        /// Expects a non-null list. A part whose ServiceId assignment throws is skipped without any
        /// report and is left out of the count.
        /// </summary>
        public int SwapService(IList<FabricationPart> parts, int newServiceId)
        {
            int count = 0;
            foreach (var fp in parts)
            {
                try { fp.ServiceId = newServiceId; count++; }
                catch { /* skip locked fittings */ }
            }
            return count;
        }

        public int SwapFitting(IList<FabricationPart> parts, int newItemId)
        {
            int count = 0;
            foreach (var fp in parts)
            {
                try
                {
                    count++;
                }
                catch (Exception) { }
            }
            return count;
        }

        /// <summary>
        /// One finding from ValidateConnectors. Part is null when the part itself could not be
        /// read. IsError is false only for service-mismatch warnings.
        /// </summary>
        public class ConnectorValidationResult
        {
            public FabricationPart Part { get; set; }
            public string Issue { get; set; }
            public bool IsError { get; set; }
        }

        /// <summary>
        /// Never stops early on a bad part or connector: any exception other than
        /// RegenerationFailedException becomes an "incomplete" issue, and the scan moves on.
        /// RegenerationFailedException passes out to the caller. When two parts in the list are
        /// connected, each side reports the pair, so one size mismatch appears twice.
        /// </summary>
        public IList<ConnectorValidationResult> ValidateConnectors(IList<FabricationPart> parts)
        {
            var issues = new List<ConnectorValidationResult>();
            // A null list gives an issue instead of an empty result, so callers cannot read it as
            // "everything is connected".
            if (parts == null)
            {
                AddConnectorIssue(issues, null, "Connector validation incomplete: no part list was supplied.");
                return issues;
            }

            foreach (var part in parts)
            {
                try
                {
                    if (part == null || !part.IsValidObject)
                    {
                        AddConnectorIssue(issues, null, "Connector validation incomplete: a selected part is unavailable.");
                        continue;
                    }
                    var connectors = part.ConnectorManager;
                    if (connectors == null || connectors.Connectors == null)
                    {
                        AddConnectorIssue(issues, part, "Connector validation incomplete: connectors could not be read.");
                        continue;
                    }
                    foreach (Connector conn in connectors.Connectors)
                    {
                        try
                        {
                            if (conn == null || !conn.IsValidObject)
                            {
                                AddConnectorIssue(issues, part, "Connector validation incomplete: a connector is unavailable.");
                                continue;
                            }
                            // Non-physical connectors are filtered out before the connection
                            // check, so they are never reported as open.
                            if (!IsPhysicalConnector(conn.ConnectorType))
                                continue;
                            if (!conn.IsConnected)
                            {
                                AddConnectorIssue(issues, part, $"Open connector at {FormatPoint(conn.Origin)}");
                                continue;
                            }

                            // Counts only mates that pass the filters below. References owned by
                            // the same part are excluded, so a part cannot count as connected to
                            // itself.
                            int refs = 0;
                            foreach (Connector r in conn.AllRefs)
                            {
                                if (r == null || !r.IsValidObject || !IsPhysicalConnector(r.ConnectorType))
                                    continue;
                                var other = r.Owner;
                                if (other == null || !other.IsValidObject || other.Id == part.Id)
                                    continue;
                                refs++;
                                string mismatch = ConnectorSizeMismatch(conn, r);
                                if (mismatch != null)
                                    AddConnectorIssue(issues, part, mismatch);
                                if (other is FabricationPart otherFit && otherFit.ServiceId != part.ServiceId)
                                    AddConnectorIssue(issues, part, $"Service mismatch: service {part.ServiceId} → service {otherFit.ServiceId}", false);
                            }

                            // The connector claims a connection but no usable mate was found, so
                            // this is reported as incomplete rather than passed.
                            if (refs == 0)
                                AddConnectorIssue(issues, part, "Connector validation incomplete: a connected connector has no readable physical mate.");
                        }
                        catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                        {
                            AddConnectorIssue(issues, part, "Connector validation incomplete: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException))
                {
                    AddConnectorIssue(issues, part, "Connector validation incomplete: part connectors could not be read. " + ex.Message);
                }
            }
            return issues;
        }

        /// <summary>
        /// End and Curve connectors, plus the enum value in ExtraPhysicalConnectorType, count as
        /// physical. Every other connector type is ignored by validation.
        /// </summary>
        private static bool IsPhysicalConnector(ConnectorType type)
        {
            return type == ConnectorType.End ||
                   type == ConnectorType.Curve ||
                   (int)type == ExtraPhysicalConnectorType;
        }

        private static void AddConnectorIssue(ICollection<ConnectorValidationResult> issues, FabricationPart part, string message, bool isError = true)
        {
            issues.Add(new ConnectorValidationResult { Part = part, Issue = message, IsError = isError });
        }

        /// <summary>
        /// Returns null when the profiles match and a message when they differ. It throws
        /// InvalidOperationException for unreadable sizes or orientation and for profiles other
        /// than Round, Oval and Rectangular. ValidateConnectors turns such throws into "incomplete"
        /// issues carrying the exception message.
        /// </summary>
        private static string ConnectorSizeMismatch(Connector a, Connector b)
        {
            ConnectorProfileType shape = a.Shape;
            if (shape != b.Shape)
                return $"Shape mismatch: {shape} ≠ {b.Shape}";

            if (shape == ConnectorProfileType.Round)
            {
                // The radius is in feet and is doubled to a diameter. Messages show inches: a
                // radius of 0.25 ft becomes 0.5 ft, shown as 6.00".
                double da = ReadConnectorSize(a.Radius) * 2.0;
                double db = ReadConnectorSize(b.Radius) * 2.0;
                if (!ConnectorSizesMatch(da, db))
                    return $"Size mismatch: {da * 12:F2}\" ≠ {db * 12:F2}\"";
                return null;
            }
            if (shape == ConnectorProfileType.Oval || shape == ConnectorProfileType.Rectangular)
            {
                double wa = ReadConnectorSize(a.Width);
                double ha = ReadConnectorSize(a.Height);
                double wb = ReadConnectorSize(b.Width);
                double hb = ReadConnectorSize(b.Height);
                var xa = a.CoordinateSystem;
                var xb = b.CoordinateSystem;
                if (xa == null || xb == null)
                    throw new InvalidOperationException("Connector profile orientation could not be read.");
                // Width and height match either straight across or swapped, when the profile
                // frames are turned a quarter-turn relative to each other. Otherwise the pair is
                // reported even when the raw numbers agree.
                bool aligned = ConnectorAxesMatch(xa.BasisX, xb.BasisX) && ConnectorAxesMatch(xa.BasisY, xb.BasisY);
                // Accept a quarter-turn: A.BasisX onto B.BasisY and A.BasisY onto B.BasisX,
                // pairing A's width with B's height and vice versa.
                bool reversed = ConnectorAxesMatch(xa.BasisX, xb.BasisY) && ConnectorAxesMatch(xa.BasisY, xb.BasisX);
                if ((aligned && ConnectorSizesMatch(wa, wb) && ConnectorSizesMatch(ha, hb))
                    || (reversed && ConnectorSizesMatch(wa, hb) && ConnectorSizesMatch(ha, wb)))
                    return null;
                return $"Size or profile orientation mismatch: {wa * 12:F2}\" × {ha * 12:F2}\" ≠ {wb * 12:F2}\" × {hb * 12:F2}\"";
            }

            throw new InvalidOperationException("Unsupported connector profile: " + shape);
        }

        /// <summary>
        /// The difference in feet is converted to inches and compared with about 0.05 in. For
        /// example, 0.500 and 0.504 ft differ by 0.048" and match, while 0.500 and 0.505 ft differ
        /// by 0.06" and do not.
        /// </summary>
        private static bool ConnectorSizesMatch(double a, double b)
        {
            return Math.Abs(a - b) * 12.0 <= 0.050000001;
        }

        /// <summary>
        /// NaN, infinite, zero and negative sizes throw, so a missing dimension is reported as
        /// unreadable instead of as a size mismatch.
        /// </summary>
        private static double ReadConnectorSize(double size)
        {
            if (double.IsNaN(size) || double.IsInfinity(size) || size <= 0)
                throw new InvalidOperationException("Connector size could not be read.");
            return size;
        }

        /// <summary>
        /// Compares the absolute cosine of the angle between the two axes with cos 1°, about
        /// 0.99985. Axes that are parallel or opposite within one degree match, so a mate whose
        /// axes point the other way still aligns. Null vectors and zero-length vectors throw.
        /// </summary>
        private static bool ConnectorAxesMatch(XYZ a, XYZ b)
        {
            if (a == null || b == null)
                throw new InvalidOperationException("Connector profile orientation could not be read.");
            double aLength = a.GetLength();
            double bLength = b.GetLength();
            if (double.IsNaN(aLength) || double.IsInfinity(aLength) || aLength <= 0.000000000001
                || double.IsNaN(bLength) || double.IsInfinity(bLength) || bLength <= 0.000000000001)
                throw new InvalidOperationException("Connector profile orientation could not be read.");
            return Math.Abs(a.DotProduct(b) / (aLength * bLength)) >= Math.Cos(Math.PI / 180.0);
        }

        public IList<ElementId> AutoRoute(XYZ start, XYZ end, int serviceId, int straightItemId)
        {
            var placed = new List<ElementId>();
            var dist = start.DistanceTo(end);
            return placed;
        }

        /// <summary>
        /// Returns an empty dictionary when no configuration loads. Null services are skipped, and
        /// unnamed ones get "Service N". If two services share an id, the later one wins.
        /// </summary>
        public Dictionary<int, string> GetAllServices()
        {
            var dict = new Dictionary<int, string>();
            var config = GetConfig();
            if (config == null) return dict;
            var services = config.GetAllServices();
            // Keys are the ServiceId stored on parts, which callers hand back to SwapService and
            // GetService.
            for (int i = 0; i < services.Count; i++)
            {
                var svc = services[i];
                if (svc == null) continue;
                dict[svc.ServiceId] = svc.Name ?? $"Service {svc.ServiceId}";
            }
            return dict;
        }

        /// <summary>
        /// Returns whatever was gathered before a failure: a palette whose button count throws is
        /// skipped, a button that throws is skipped, and an exception at service level keeps the
        /// partial dictionary.
        /// </summary>
        public Dictionary<int, string> GetServiceItems(int serviceId)
        {
            var dict = new Dictionary<int, string>();
            var config = GetConfig();
            if (config == null) return dict;
            try
            {
                var svc = config.GetService(serviceId);
                if (svc == null) return dict;
                // FabricationService only exposes buttons per palette.
                // For the catch-all "all items" dict we walk every palette + button and key by
                // paletteIndex * 10000 + buttonIndex so the UI can decode it back.
                int paletteCount = svc.PaletteCount;
                for (int p = 0; p < paletteCount; p++)
                {
                    int   count = 0;
                    try { count = svc.GetButtonCount(p); }
                    catch { continue; }
                    for (int b = 0; b < count; b++)
                    {
                        try
                        {
                            var btn = svc.GetButton(p, b);
                            if (btn == null) continue;
                            // For example, palette 2 button 37 gives 20037. The key can be decoded
                            // without clashes only while a palette has fewer than 10000 buttons.
                            int encoded = p * 10000 + b;   // simple int key — palette p, button b
                            dict[encoded] = btn.Name ?? $"Item p{p}/b{b}";
                        }
                        catch { /* button index past actual — ignore */ }
                    }
                }
            }
            catch { /* service catalog fetch can race — return what we have */ }
            return dict;
        }

        /// <summary>
        /// Every exception gives null, so callers treat "not loaded" and "failed to load" the same
        /// way.
        /// </summary>
        private FabricationConfiguration GetConfig()
        {
            try { return FabricationConfiguration.GetFabricationConfiguration(_doc); }
            catch { return null; }
        }

        /// <summary>
        /// Coordinates in feet are shown in inches to one decimal. For example, (1, 0.5, 2) becomes
        /// (12.0", 6.0", 24.0").
        /// </summary>
        private static string FormatPoint(XYZ p)
        {
            return $"({p.X * 12:F1}\", {p.Y * 12:F1}\", {p.Z * 12:F1}\")";
        }

    }
}
