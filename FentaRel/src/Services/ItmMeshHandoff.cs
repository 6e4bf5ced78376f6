/*
 * Writes one fabrication part's geometry and metadata as two files with the same sanitized stem.
 * An ASCII .ffmesh holds vertex and 1-based face lines, and an indented .json holds the names, the
 * bounding box, connectors and specs. Write derives one recentering from the mesh bounds and
 * applies it to both the vertices and the connector origins, so the connectors stay on the
 * geometry. DefaultDestFolder only builds a folder path, and both files are overwritten if they
 * already exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Writes an importable mesh/content handoff for a Revit fabrication part:
    /// geometry → ASCII .ffmesh, meta + authored connectors/specs → .json sidecar.
    ///
    /// Units/axes contract (the receiving side must match): vertices are in INCHES,
    /// Revit native Z-up axes, coordinates recentered about the bbox XY-center with
    /// Z starting at 0. Connector coords/radii are transformed the same way so they
    /// land on the geometry. Connector kind/flow/system type and all part specs ride
    /// in the JSON.
    /// </summary>
    public static class ItmMeshHandoff
    {
        /// <summary>
        /// Revit lengths arrive in feet, and every length written out is multiplied by this to give
        /// inches.
        /// </summary>
        public const double FtToIn = 12.0;

        /// <summary>Authored connector as exported through the handoff JSON.</summary>
        public class ConnectorDef
        {
            public int    Index;
            public string Type;          // Start | End
            public string Domain;
            public string Shape;         // Round | Rectangular (inches are derived)
            public double Ox, Oy, Oz;    // origin, raw feet (pre-recenter)
            /// <summary>
            /// Directions are only rounded on output. They are never recentered or scaled.
            /// </summary>
            public double Dx, Dy, Dz;    // direction
            public double RadiusFt;      // Round
            public double WidthFt;       // Rectangular
            public double HeightFt;      // Rectangular
            public string Flow;
            public string SystemType;
        }

        /// <summary>Identity/metadata for the part being exported.</summary>
        public class ElementMeta
        {
            public string Name;
            public string Mark;
            public string FamilyName;
            public string TypeName;
            public string Category;
            public long   SourceElementId;
            public string HandoffKey;    // sanitized filename stem
            public List<ConnectorDef>            Connectors;
            public Dictionary<string, string>    Specs;   // authored part params
        }

        /// <summary>
        /// VertexCount and TriangleCount are copied from the mesh, not counted from the written
        /// lines. ConnectorCount counts only the non-null connectors that were written.
        /// </summary>
        public class HandoffResult
        {
            public string FfmeshPath;
            public string JsonPath;
            public int    VertexCount;
            public int    TriangleCount;
            public int    ConnectorCount;
            public double BboxInchesX;   // enclosing box X extent, inches
            public double BboxInchesY;
            public double BboxInchesZ;
            public List<string> DroppedSolids = new List<string>();
        }

        /// <summary>
        /// Recenter XY about bbox center, Z shifted to start at 0, feet → inches.
        /// </summary>
        public static HandoffResult Write(
            GltfExporter.RevitFrameMesh mesh, ElementMeta meta, string destFolder)
        {
            // Mesh and meta must not be null. The destination folder is created if missing, and an
            // existing folder is fine.
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (meta == null) throw new ArgumentNullException(nameof(meta));
            Directory.CreateDirectory(destFolder);

            var result = new HandoffResult
            {
                VertexCount   = mesh.VertexCount,
                TriangleCount = mesh.TriangleCount,
                DroppedSolids = mesh.DroppedSolids.ToList()
            };

            // ---- normalization transform (applied to geometry AND connectors)
            double cx = mesh.BoundsSet ? (mesh.MinX + mesh.MaxX) * 0.5 : 0;
            double cy = mesh.BoundsSet ? (mesh.MinY + mesh.MaxY) * 0.5 : 0;
            double baseZ = mesh.BoundsSet ? mesh.MinZ : 0;

            result.BboxInchesX = mesh.BoundsSet ? Math.Round((mesh.MaxX - mesh.MinX) * FtToIn, 4) : 0;
            result.BboxInchesY = mesh.BoundsSet ? Math.Round((mesh.MaxY - mesh.MinY) * FtToIn, 4) : 0;
            result.BboxInchesZ = mesh.BoundsSet ? Math.Round((mesh.MaxZ - mesh.MinZ) * FtToIn, 4) : 0;

            // A blank HandoffKey gives the stem "elem", so keys that sanitize to the same stem
            // overwrite each other's files.
            string stem = SanitizeFile(meta.HandoffKey);
            result.FfmeshPath = Path.Combine(destFolder, stem + ".ffmesh");
            result.JsonPath   = Path.Combine(destFolder, stem + ".json");

            // ---- .ffmesh (ASCII, inches)
            var sb = new StringBuilder();
            sb.Append("# FentaRel .ffmesh  units=inches  axes=revit(z-up)  origin=bbox-xy-center,minz=0\n");
            sb.Append("# source elementId=").Append(meta.SourceElementId)
              .Append("  name=").Append(meta.Name ?? "")
              .Append("  mark=").Append(meta.Mark ?? "")
              .Append('\n');

            // Vertices is a flat list with three values per vertex, so the loop steps by 3.
            var v = mesh.Vertices; // feet, grouped x,y,z
            for (int i = 0; i < v.Count; i += 3)
            {
                double x = (v[i]     - cx) * FtToIn;
                double y = (v[i + 1] - cy) * FtToIn;
                double z = (v[i + 2] - baseZ) * FtToIn;
                sb.Append('V').Append(' ').Append(Fmt(x)).Append(' ').Append(Fmt(y)).Append(' ').Append(Fmt(z)).Append('\n');
            }
            var idx = mesh.Indices;
            // The bound stops before an incomplete trailing triple. Zero-based indices 0, 1, 2 are
            // written as "F 1 2 3".
            for (int i = 0; i + 2 < idx.Count; i += 3)
            {
                // .ffmesh is 1-based
                sb.Append('F').Append(' ').Append(idx[i] + 1).Append(' ')
                  .Append(idx[i + 1] + 1).Append(' ').Append(idx[i + 2] + 1).Append('\n');
            }
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(result.FfmeshPath, sb.ToString(), new UTF8Encoding(false));

            // ---- .json sidecar
            var root = new JObject
            {
                ["name"]         = meta.Name ?? "",
                ["mark"]         = meta.Mark ?? "",
                ["familyName"]   = meta.FamilyName ?? "",
                ["typeName"]     = meta.TypeName ?? "",
                ["category"]     = meta.Category ?? "",
                ["bboxInches"]   = new JObject
                {
                    ["x"] = result.BboxInchesX,
                    ["y"] = result.BboxInchesY,
                    ["z"] = result.BboxInchesZ
                },
                ["sourceElementId"] = meta.SourceElementId
            };

            // With no connectors, both connector keys are left out of the JSON entirely and
            // ConnectorCount stays 0.
            if (meta.Connectors != null && meta.Connectors.Count > 0)
            {
                var arr = new JArray();
                foreach (var c in meta.Connectors)
                {
                    if (c == null) continue;
                    var jc = new JObject
                    {
                        ["index"]  = c.Index,
                        ["type"]   = c.Type   ?? "",
                        ["domain"] = c.Domain ?? "",
                        ["shape"]  = c.Shape  ?? "",
                        ["origin"] = new JObject
                        {
                            ["x"] = Math.Round((c.Ox - cx) * FtToIn, 5),
                            ["y"] = Math.Round((c.Oy - cy) * FtToIn, 5),
                            ["z"] = Math.Round((c.Oz - baseZ) * FtToIn, 5)
                        },
                        ["direction"] = new JObject { ["x"] = Math.Round(c.Dx, 6), ["y"] = Math.Round(c.Dy, 6), ["z"] = Math.Round(c.Dz, 6) }
                    };
                    // A shape of "Round" in any letter case writes a diameter: a radius of 0.25 ft
                    // becomes 6 in. Any other shape, including an empty one, writes width and
                    // height instead.
                    if (string.Equals(c.Shape, "Round", StringComparison.OrdinalIgnoreCase))
                        jc["diameterInches"] = Math.Round(c.RadiusFt * 2 * FtToIn, 4);
                    else
                    {
                        jc["widthInches"]  = Math.Round(c.WidthFt  * FtToIn, 4);
                        jc["heightInches"] = Math.Round(c.HeightFt * FtToIn, 4);
                    }
                    // Empty flow and system type values are left out rather than written as empty
                    // strings.
                    if (!string.IsNullOrEmpty(c.Flow))       jc["flow"]       = c.Flow;
                    if (!string.IsNullOrEmpty(c.SystemType)) jc["systemType"] = c.SystemType;
                    arr.Add(jc);
                }
                root["connectorCount"] = arr.Count;
                root["connectors"] = arr;
                result.ConnectorCount = arr.Count;
            }

            // Entries with empty keys are dropped, and the specs object is left out when nothing
            // remains.
            if (meta.Specs != null && meta.Specs.Count > 0)
            {
                var specs = new JObject();
                foreach (var kv in meta.Specs)
                {
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    specs[kv.Key] = kv.Value ?? "";
                }
                if (specs.Count > 0) root["specs"] = specs;
            }

            File.WriteAllText(result.JsonPath,
                root.ToString(Formatting.Indented),
                new UTF8Encoding(false));

            return result;
        }

        /// <summary>
        /// Default write folder for the managed side: App.LocalDataDir\handoff\&lt;key&gt;\
        /// </summary>
        public static string DefaultDestFolder(string key)
        {
            return Path.Combine(App.LocalDataDir, "handoff", SanitizeFile(string.IsNullOrWhiteSpace(key) ? "elem" : key));
        }

        /// <summary>
        /// Rounds to 5 decimals and uses the invariant culture, so the decimal separator is always
        /// a point. Trailing zeros are dropped: 2.0 gives "2" and 0.1234567 gives "0.12346".
        /// </summary>
        private static string Fmt(double v)
        {
            return Math.Round(v, 5).ToString("0.#####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces characters that are invalid in file names, and spaces, with '_', then cuts the
        /// result to 80 characters. For example, "Duct Run" becomes "Duct_Run", and a blank input
        /// becomes "elem".
        /// </summary>
        private static string SanitizeFile(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "elem";
            var bad = Path.GetInvalidFileNameChars();
            var st = new StringBuilder(s.Length);
            foreach (char ch in s) st.Append(Array.IndexOf(bad, ch) >= 0 || ch == ' ' ? '_' : ch);
            var cleaned = st.ToString();
            return cleaned.Length > 80 ? cleaned.Substring(0, 80) : cleaned;
        }
    }
}
