/*
 * Stores a hanger rod point's identity, lengths and coordinates in a pipe-delimited text stamp,
 * and derives the point's mark. ToComment runs Validate, then writes
 * `FentaRel|LpPoint|<SourceId>|ROD|<service>|<label>|RODV1:<base64 JSON>`. TryReadComment reverses
 * this and fails on any mismatch. ValidateDisplay and ValidateSource then compare the decoded
 * values against the current marker and hanger. RodPointMark.ForPoint chooses between an `HP-<id>`
 * mark and whatever mark the point already carries.
 */
using System;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace FentaRel.Services
{
    /// <summary>
    /// OptIn means only the JsonProperty members go into the payload, so computed members such as
    /// SourceId are never serialized. Required.Always makes deserialization fail if any of those
    /// properties is absent.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class RodLayoutMetadata
    {
        /// <summary>
        /// This is the shared tolerance for every coordinate and length comparison done through
        /// Near.
        /// </summary>
        public const double GeometryToleranceFeet = 1.0 / 1_000_000.0;
        private const string Prefix = "FentaRel|LpPoint|";
        private const string PayloadPrefix = "RODV1:";

        [JsonProperty(Required = Required.Always)] public int Version { get; set; } = 1;
        [JsonProperty(Required = Required.Always)] public string SourceMode { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public string HangerUniqueId { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public string ManualPointId { get; set; } = "";
        [JsonProperty(Required = Required.Always)] public int RodIndex { get; set; }
        [JsonProperty(Required = Required.Always)] public int SourceRodCount { get; set; }
        [JsonProperty(Required = Required.Always)] public double RodLengthFeet { get; set; }
        [JsonProperty(Required = Required.Always)] public double StructureExtensionFeet { get; set; }
        [JsonProperty(Required = Required.Always)] public bool IsAttachedToStructure { get; set; }
        [JsonProperty(Required = Required.Always)] public double DisplayDropFeet { get; set; }
        [JsonProperty(Required = Required.Always)] public double AnchorX { get; set; }
        [JsonProperty(Required = Required.Always)] public double AnchorY { get; set; }
        [JsonProperty(Required = Required.Always)] public double AnchorZ { get; set; }
        [JsonProperty(Required = Required.Always)] public double DisplayX { get; set; }
        [JsonProperty(Required = Required.Always)] public double DisplayY { get; set; }
        [JsonProperty(Required = Required.Always)] public double DisplayZ { get; set; }

        /// <summary>
        /// Every source mode except "manual" ties the point to a rod on a hanger element.
        /// </summary>
        public bool IsBoundSource
            => SourceMode == "fabrication" || SourceMode == "solidCatalog"
            || SourceMode == "directShapeRack";
        public string SourceId => IsBoundSource ? HangerUniqueId : "manual:" + ManualPointId;
        /// <summary>
        /// Rods of one hanger share a SourceId but differ here. For example, hanger "abc" with
        /// RodIndex 2 gives "abc#2".
        /// </summary>
        public string IdentityKey => IsBoundSource ? HangerUniqueId + "#" + RodIndex.ToString(CultureInfo.InvariantCulture)
            : "manual:" + ManualPointId;

        public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// A NaN or infinite value on either side always compares as not near, so non-finite values
        /// fail every check that uses this.
        /// </summary>
        public static bool Near(double a, double b) => Finite(a) && Finite(b)
            && Math.Abs(a - b) <= GeometryToleranceFeet;

        public void Validate()
        {
            if (Version != 1) throw Invalid("Unsupported rod metadata version.");
            if (IsBoundSource)
            {
                // A bound point needs a non-empty unique id without pipe or line-break characters,
                // no manual id, and 0 <= RodIndex < SourceRodCount.
                if (!SafeToken(HangerUniqueId) || HangerUniqueId.Length == 0 ||
                    ManualPointId != "" || RodIndex < 0 || SourceRodCount <= RodIndex)
                    throw Invalid("Invalid fabrication rod identity.");
            }
            else if (SourceMode == "manual")
            {
                // A manual point needs a 32-hex-digit GUID, uses RodIndex -1 and SourceRodCount 0,
                // and carries no structure extension or attachment.
                if (HangerUniqueId != "" || !Guid.TryParseExact(ManualPointId, "N", out _) ||
                    RodIndex != -1 || SourceRodCount != 0 ||
                    StructureExtensionFeet != 0 || IsAttachedToStructure)
                    throw Invalid("Invalid manual rod identity.");
            }
            else throw Invalid("Unknown rod point source.");
            if (!Finite(RodLengthFeet) || RodLengthFeet <= 0 || !Finite(StructureExtensionFeet) ||
                StructureExtensionFeet < 0 || !Finite(DisplayDropFeet) || DisplayDropFeet < 0)
                throw Invalid("Rod length, extension, or display drop is invalid.");
            // The display point sits straight below the anchor by the drop. For example, anchor Z
            // 10.0 with a 0.5 ft drop requires DisplayZ 9.5, and X and Y must equal the anchor's
            // within tolerance.
            if (!Finite(AnchorX) || !Finite(AnchorY) || !Finite(AnchorZ) ||
                !Finite(DisplayX) || !Finite(DisplayY) || !Finite(DisplayZ) ||
                !Near(DisplayX, AnchorX) || !Near(DisplayY, AnchorY) || !Near(DisplayZ, AnchorZ - DisplayDropFeet))
                throw Invalid("Rod anchor and display location do not agree.");
        }

        public string ToComment(string service)
        {
            Validate();
            if (!SafeToken(service ?? "")) throw Invalid("Invalid service label.");
            // RodIndex is zero-based, so index 0 is labelled "Rod 1".
            var label = IsBoundSource ? "Rod " + (RodIndex + 1).ToString(CultureInfo.InvariantCulture)
                                      : "Manual rod";
            // The JSON is Base64-encoded so that no payload character can be a '|' that would
            // break the field split.
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                JsonConvert.SerializeObject(this, Formatting.None)));
            return Prefix + SourceId + "|ROD|" + service + "|" + label + "|" + PayloadPrefix + payload;
        }

        public static bool IsRodComment(string comment)
        {
            if (comment == null || !comment.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var parts = comment.Split('|');
            // A stamp counts as a rod stamp either by its fourth field or by containing the
            // payload marker. TryReadComment then applies the strict layout check.
            return (parts.Length > 3 && string.Equals(parts[3], "ROD", StringComparison.OrdinalIgnoreCase))
                || comment.IndexOf("|" + PayloadPrefix, StringComparison.Ordinal) >= 0;
        }

        public static string CommentSourceId(string comment)
        {
            // Field 2 is the SourceId. For example, "FentaRel|LpPoint|manual:<guid>|ROD|..."
            // yields "manual:<guid>".
            var parts = (comment ?? "").Split('|');
            return parts.Length > 2 ? parts[2] : "";
        }

        /// <summary>
        /// Returns false only for comments that are not rod stamps. A rod stamp that is malformed,
        /// oversized or fails validation throws InvalidOperationException instead.
        /// </summary>
        public static bool TryReadComment(string comment, out RodLayoutMetadata metadata)
        {
            metadata = null;
            if (!IsRodComment(comment)) return false;
            if (comment.Length > 16384) throw Invalid("Rod metadata is too long.");
            var parts = comment.Split('|');
            // A well-formed stamp splits into exactly seven fields, because each field written by
            // ToComment is checked or encoded to contain no '|'.
            if (parts.Length != 7 || parts[3] != "ROD" || !parts[6].StartsWith(PayloadPrefix, StringComparison.Ordinal))
                throw Invalid("Rod metadata is incomplete.");
            try
            {
                // The strict decoder throws on invalid UTF-8 bytes instead of substituting
                // replacement characters.
                var json = new UTF8Encoding(false, true)
                    .GetString(Convert.FromBase64String(parts[6].Substring(PayloadPrefix.Length)));
                // Unknown members, type-name directives and nesting deeper than 4 are all
                // rejected.
                metadata = JsonConvert.DeserializeObject<RodLayoutMetadata>(json, new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Error,
                    TypeNameHandling = TypeNameHandling.None,
                    MaxDepth = 4
                });
                if (metadata == null) throw Invalid("Rod metadata is empty.");
                metadata.Validate();
                // This check stops a payload from being pasted under another point's source id.
                if (!string.Equals(parts[2], metadata.SourceId, StringComparison.Ordinal))
                    throw Invalid("Rod metadata source does not match its point stamp.");
                return true;
            }
            catch (Exception ex) when (!(ex is InvalidOperationException))
            {
                // Base64, decoding and JSON errors are rewrapped here. The
                // InvalidOperationExceptions raised inside the try are excluded by the filter and
                // pass through unchanged.
                throw Invalid("Rod metadata cannot be read: " + ex.Message);
            }
        }

        public void ValidateDisplay(double x, double y, double z)
        {
            Validate();
            if (!Near(x, DisplayX) || !Near(y, DisplayY) || !Near(z, DisplayZ))
                throw Invalid("The rod marker moved. Refresh points from the selected hanger, or replace the manual point.");
        }

        public void ValidateSource(int rodCount, double x, double y, double z, double length,
            double extension, bool attached)
        {
            Validate();
            // Manual points always fail here, since they have no source hanger to compare against.
            if (!IsBoundSource || rodCount != SourceRodCount || RodIndex >= rodCount ||
                !Near(x, AnchorX) || !Near(y, AnchorY) || !Near(z, AnchorZ) ||
                !Near(length, RodLengthFeet) || !Near(extension, StructureExtensionFeet) ||
                attached != IsAttachedToStructure)
                throw Invalid("The source hanger rod changed. Refresh points from the selected hanger before exporting.");
        }

        private static bool SafeToken(string value)
            => value != null && value.IndexOfAny(new[] { '|', '\r', '\n', '\0' }) < 0;
        private static InvalidOperationException Invalid(string message) => new InvalidOperationException(message);
    }

    internal static class RodPointMark
    {
        /// <summary>
        /// Returns "HP-&lt;pointId&gt;" for new points or points without a mark. It keeps the
        /// existing mark when there is no previous metadata to compare with.
        /// </summary>
        internal static string ForPoint(long pointId, string existingMark, bool isNew,
            RodLayoutMetadata current, RodLayoutMetadata previous)
        {
            // The mark embeds the element id, so ids of zero or below are refused.
            if (pointId <= 0) throw new InvalidOperationException("The rod marker has no stable model element identity.");
            var expected = "HP-" + pointId.ToString(CultureInfo.InvariantCulture);
            if (isNew || string.IsNullOrWhiteSpace(existingMark)) return expected;
            if (previous == null) return existingMark;
            var old = Legacy(previous);
            var current_legacy = current == null ? null : Legacy(current);
            // A tag that doesn't exactly match a legacy-format generated mark (for the
            // previous or current metadata) is a designer customization and stays
            // untouched; only the exact legacy generated mark is migrated.
            return existingMark != old && existingMark != current_legacy ? existingMark : expected;
        }

        /// <summary>
        /// The ternary binds before the final concatenation. A manual point gives "Manual rod —
        /// entered length 2.5 ft". A bound point with RodIndex 0 and length 1.23456 gives "Rod 1 —
        /// modeled length 1.235 ft".
        /// </summary>
        internal static string Legacy(RodLayoutMetadata metadata)
            => (metadata.SourceMode == "manual" ? "Manual rod — entered length " : "Rod "
                + (metadata.RodIndex + 1).ToString(CultureInfo.InvariantCulture) + " — modeled length ")
            + metadata.RodLengthFeet.ToString("0.###", CultureInfo.InvariantCulture) + " ft";
    }
}
