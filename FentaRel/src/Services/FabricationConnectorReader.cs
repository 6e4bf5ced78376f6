/*
 * Reads a Revit connector into a ReadResult snapshot of its identity, type, domain, geometry and
 * size, plus the external physical connectors it is joined to. Read has two modes. In inspection
 * mode, a failing step whose exception the caller's recoverable predicate accepts becomes a capped
 * text error, and the snapshot stays partly filled. In mutation mode, used through
 * ReadForMutation, every problem throws, and extra checks apply to roll, fabrication end type and
 * mate reciprocity. An optional check delegate runs before each step and each reference, so a
 * caller can abort a long read.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    internal static class FabricationConnectorReader
    {
        internal const int MaxConnectors = 64;
        /// <summary>
        /// MaxReferences and MaxMates bound the reference walk in Read; reaching either sets
        /// Truncated instead of reading further.
        /// </summary>
        internal const int MaxMates = 32;
        internal const int MaxReferences = 256;
        /// <summary>
        /// This is 2^53 − 1, the largest integer a double holds exactly; ExactId rejects element
        /// ids beyond this range in either sign.
        /// </summary>
        private const long MaxExactId = 9007199254740991;

        /// <summary>
        /// One external physical connector joined to the read connector, identified by its owner's
        /// UniqueId and its connector id; NativeMate keeps the live Revit object.
        /// </summary>
        internal sealed class Mate
        {
            internal string OwnerUniqueId;
            internal long OwnerElementId;
            internal int ConnectorId;
            internal Connector NativeMate;
            /// <summary>
            /// Because ExactUniqueId forbids '/' in the owner id, the single slash splits this key
            /// unambiguously into owner and connector id.
            /// </summary>
            internal string UniqueKey
            { get { return OwnerUniqueId + "/" + ConnectorId.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
        }

        /// <summary>
        /// A nullable field stays null when its step failed or was skipped, for example every
        /// geometry field of a non-physical connector, so null means unknown rather than a default.
        /// </summary>
        internal sealed class ReadResult
        {
            internal string OwnerUniqueId;
            internal long OwnerElementId;
            internal int? ConnectorId;
            internal int? BodyConnectorId;
            internal ConnectorType? ConnectorType;
            internal Domain? Domain;
            internal ConnectorProfileType? Shape;
            internal bool? Physical;
            internal bool? IsConnected;
            internal XYZ Origin;
            internal XYZ Direction;
            internal XYZ Roll;
            internal double? Radius;
            internal double? Width;
            internal double? Height;
            /// <summary>
            /// Set when the reference walk stopped at MaxReferences or MaxMates, so Mates may be
            /// missing entries.
            /// </summary>
            internal bool Truncated;
            internal readonly List<Mate> Mates = new List<Mate>();
            internal readonly List<string> Errors = new List<string>();
            /// <summary>
            /// Requires ConnectorId to have been read; when it is null, Value throws
            /// InvalidOperationException.
            /// </summary>
            internal string UniqueKey
            { get { return OwnerUniqueId + "/" + ConnectorId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
            /// <summary>
            /// A round connector reports its diameter for both width and height, so radius 0.25
            /// gives 0.5; other shapes need Width or Height to have been read, or Value throws.
            /// </summary>
            internal double SizeWidth
            { get { return Shape == ConnectorProfileType.Round ? Radius.Value * 2.0 : Width.Value; } }
            internal double SizeHeight
            { get { return Shape == ConnectorProfileType.Round ? Radius.Value * 2.0 : Height.Value; } }
        }

        /// <summary>
        /// Strict read for code that will change the connector. Exceptions propagate because
        /// forMutation disables the recoverable path, a non-physical connector is refused, and the
        /// owner defaults to the connector's own owner.
        /// </summary>
        internal static ReadResult ReadForMutation(Connector connector, Element owner = null)
        {
            var result = Read(connector, owner ?? connector?.Owner, null, null, true);
            if (!result.Physical.GetValueOrDefault()) throw new InvalidOperationException("A physical connector is required.");
            return result;
        }

        /// <summary>
        /// check runs before every step. Only when forMutation is false does recoverable decide
        /// which exceptions become entries in Errors; an exception it rejects escapes both the
        /// per-step wrapper and the outer catch.
        /// </summary>
        internal static ReadResult Read(Connector connector, Element owner,
            Action check, Func<Exception, bool> recoverable, bool forMutation = false)
        {
            var result = new ReadResult();

            // Wraps one field read so a recoverable failure is recorded under that field's name
            // while the following fields are still attempted.
            Action<string, Action> safe = (name, action) =>
            {
                try { if (check != null) check(); action(); }
                catch (Exception ex) when (!forMutation && recoverable != null && recoverable(ex)) { Error(result, name + ": " + ex.Message); }
            };
            try
            {
                if (check != null) check();
                if (connector == null || !connector.IsValidObject) throw new InvalidOperationException("Connector is unavailable.");
                // The owner must match on both UniqueId and element id, so an Element other than
                // the connector's exact owner is refused before any field is read.
                if (owner == null || !owner.IsValidObject || connector.Owner == null || !connector.Owner.IsValidObject
                        || connector.Owner.UniqueId != owner.UniqueId || connector.Owner.Id.Value != owner.Id.Value)
                    throw new InvalidOperationException("Connector does not belong to the exact inspected owner.");

                result.OwnerUniqueId = ExactUniqueId(owner.UniqueId);
                result.OwnerElementId = ExactId(owner.Id.Value);

                safe("connectorId", delegate { result.ConnectorId = ConnectorId(connector.Id); });
                safe("connectorType", delegate { result.ConnectorType = connector.ConnectorType; });
                safe("physical", delegate { result.Physical = Physical(connector.ConnectorType); });
                safe("domain", delegate
                {
                    var d = connector.Domain;
                    if (!Enum.IsDefined(typeof(Domain), d)) throw new InvalidOperationException("Unknown connector domain.");
                    result.Domain = d;
                });
                // Non-physical connectors, and any connector whose type could not be classified,
                // stop here with only identity, type and domain filled.
                if (!result.Physical.GetValueOrDefault()) return result;

                safe("shape", delegate { result.Shape = connector.Shape; });
                safe("originFeet", delegate { result.Origin = Point(connector.Origin); });
                safe("direction", delegate { result.Direction = Unit(connector.CoordinateSystem?.BasisZ); });
                safe("isConnected", delegate { result.IsConnected = connector.IsConnected; });
                // Which size fields are read depends on the shape: round reads only Radius, and
                // rectangular and oval read Width and Height; an unknown or unread shape is a
                // failure.
                if (result.Shape == ConnectorProfileType.Round) safe("radiusFeet", delegate { result.Radius = Positive(connector.Radius); });
                else if (result.Shape == ConnectorProfileType.Rectangular || result.Shape == ConnectorProfileType.Oval)
                {
                    safe("widthFeet", delegate { result.Width = Positive(connector.Width); });
                    safe("heightFeet", delegate { result.Height = Positive(connector.Height); });
                }
                else Fail(result, forMutation, "Unsupported or unreadable physical connector shape.");

                // In mutation mode only, the frame's X axis is kept as Roll and must be
                // perpendicular to the face direction within 1e-6 after both are normalized.
                if (forMutation)
                {
                    result.Roll = Unit(connector.CoordinateSystem?.BasisX);
                    if (Math.Abs(Dot(result.Roll, result.Direction)) > 0.000001)
                        throw new InvalidOperationException("Connector roll and face direction do not form a valid frame.");
                    // Fabrication parts must also expose a nonnegative body connector id; the info
                    // object is disposed once that id is read.
                    if (owner is FabricationPart)
                    {
                        using (var info = connector.GetFabricationConnectorInfo())
                        {
                            if (info == null || info.BodyConnectorId < 0)
                                throw new InvalidOperationException("The fabrication connector end type is unreadable.");
                            result.BodyConnectorId = info.BodyConnectorId;
                        }
                    }
                }

                // Holds the keys of mates already taken, so the same owner and connector reached
                // twice through AllRefs is counted once.
                var mates = new HashSet<string>(StringComparer.Ordinal);
                int count = 0;
                foreach (Connector candidate in connector.AllRefs)
                {
                    if (check != null) check();
                    // The count includes skipped references, so the 257th reference of any kind
                    // stops the walk.
                    if (++count > MaxReferences)
                    { result.Truncated = true; Fail(result, forMutation, "More than 256 connector references; topology is incomplete."); break; }
                    if (candidate == null || !candidate.IsValidObject) { Fail(result, forMutation, "A connector reference is unavailable."); continue; }
                    // Non-physical references are skipped silently; an undefined connector type
                    // throws from Physical.
                    if (!Physical(candidate.ConnectorType)) continue;
                    var candidateOwner = candidate.Owner;
                    if (candidateOwner == null || !candidateOwner.IsValidObject) { Fail(result, forMutation, "A physical mate owner is unavailable."); continue; }
                    // References owned by the inspected element itself are not mates. The same
                    // element id paired with a different UniqueId throws as an identity conflict,
                    // which only the outer recoverable filter can catch in inspection mode.
                    if (candidateOwner.Id.Value == owner.Id.Value)
                    {
                        if (candidateOwner.UniqueId != owner.UniqueId)
                            throw new InvalidOperationException("A connector reference has conflicting owner identities.");
                        continue;
                    }
                    var connected = connector.IsConnectedTo(candidate);
                    // In mutation mode both sides must agree on the link; in inspection mode only
                    // this connector's view of the link decides.
                    if (forMutation && connected != candidate.IsConnectedTo(connector))
                        throw new InvalidOperationException("A connector has a nonreciprocal physical mate; review it before repair.");
                    if (!connected) continue;
                    var mate = new Mate { OwnerUniqueId = ExactUniqueId(candidateOwner.UniqueId),
                        OwnerElementId = ExactId(candidateOwner.Id.Value), ConnectorId = ConnectorId(candidate.Id), NativeMate = candidate };
                    // A duplicate key is fatal in mutation mode and is otherwise ignored.
                    if (!mates.Add(mate.UniqueKey))
                    {
                        if (forMutation) throw new InvalidOperationException("Physical connector references are ambiguous.");
                        continue;
                    }
                    // The limit is checked before adding, so at most 32 mates are kept and a 33rd
                    // sets Truncated.
                    if (result.Mates.Count >= MaxMates) { result.Truncated = true; Fail(result, forMutation, "More than 32 physical mates; topology is incomplete."); break; }
                    result.Mates.Add(mate);
                }
                // Cross-checks the connector's own connected flag against the mates found.
                // Connected with no verified mate is a failure, and a false flag contradicted by
                // mates is reset to null as unknown.
                if (result.IsConnected.GetValueOrDefault() && result.Mates.Count == 0)
                    Fail(result, forMutation, "Connected connector has no verified readable external physical mate.");
                if (result.IsConnected == false && result.Mates.Count > 0)
                { result.IsConnected = null; Fail(result, forMutation, "Connection flag conflicts with verified physical mates."); }
            }
            catch (Exception ex) when (!forMutation && recoverable != null && recoverable(ex)) { Error(result, ex.Message); }
            return result;
        }

        /// <summary>
        /// End, Curve and PassThru count as physical and other defined types do not; a value
        /// outside the enum throws instead of being classified.
        /// </summary>
        internal static bool Physical(ConnectorType type)
        {
            if (!Enum.IsDefined(typeof(ConnectorType), type)) throw new InvalidOperationException("Unknown connector type cannot be classified.");
            return type == ConnectorType.End || type == ConnectorType.Curve || type == ConnectorType.PassThru;
        }

        /// <summary>
        /// In strict mode the message is thrown; otherwise it is recorded through Error.
        /// </summary>
        private static void Fail(ReadResult result, bool strict, string message)
        { if (strict) throw new InvalidOperationException(message); Error(result, message); }
        /// <summary>
        /// Errors holds at most 128 entries. When 127 are present, the incoming message is replaced
        /// by an omission notice and later messages are dropped. Each message is cut to 4000
        /// characters, and null gets a generic text.
        /// </summary>
        private static void Error(ReadResult result, string message)
        {
            if (result.Errors.Count >= 128) return;
            if (result.Errors.Count == 127) message = "Further diagnostic errors were omitted; inspection remains incomplete.";
            result.Errors.Add(message == null ? "Unknown inspection failure." : (message.Length > 4000 ? message.Substring(0, 4000) : message));
        }
        /// <summary>
        /// Accepts only a nonblank UniqueId of at most 200 characters that has no whitespace,
        /// control characters, '|', '/' or '\\' and is not made only of digits; the value is
        /// returned unchanged.
        /// </summary>
        private static string ExactUniqueId(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 200 || value.Any(char.IsWhiteSpace)
                || value.Any(c => char.IsControl(c) || c == '|' || c == '/' || c == '\\') || value.All(char.IsDigit))
                throw new InvalidOperationException("Connector owner has no exact UniqueId.");
            return value;
        }
        private static int ConnectorId(int value)
        { if (value < 0) throw new InvalidOperationException("Connector identity is unavailable."); return value; }
        private static long ExactId(long value)
        { if (value < -MaxExactId || value > MaxExactId) throw new InvalidOperationException("Element ID cannot be represented exactly by connector inspection."); return value; }
        private static double Positive(double value)
        { if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) throw new InvalidOperationException("Connector size is unavailable or nonpositive."); return value; }
        /// <summary>
        /// Returns a new XYZ copy after rejecting a null point or any NaN or infinite coordinate.
        /// </summary>
        private static XYZ Point(XYZ value)
        { if (value == null || new[] { value.X, value.Y, value.Z }.Any(v => double.IsNaN(v) || double.IsInfinity(v))) throw new InvalidOperationException("Connector geometry is unavailable or nonfinite."); return new XYZ(value.X, value.Y, value.Z); }
        /// <summary>
        /// Normalizes to unit length: (0, 0, 2) has norm 2 and becomes (0, 0, 1). A norm below
        /// 1e-12 or an infinite norm throws.
        /// </summary>
        private static XYZ Unit(XYZ value)
        { var v = Point(value); var n = Math.Sqrt(Dot(v, v)); if (double.IsInfinity(n) || n < 1e-12) throw new InvalidOperationException("Connector direction is unavailable."); return new XYZ(v.X / n, v.Y / n, v.Z / n); }
        private static double Dot(XYZ a, XYZ b)
        { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
    }
}
