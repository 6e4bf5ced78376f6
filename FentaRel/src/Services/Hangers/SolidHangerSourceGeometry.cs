/*
 * Rebuilds a catalog hanger as Revit solids, but only from packaged runtime files whose SHA-256
 * digests match fixed values. ReadAsset verifies each file under one lock and caches it by full
 * path and expected hash; Recipe, Revision and Reportable are built on it. Load needs a modifiable
 * document and builds clevis fittings from the recipe dimensions. For spring entries it fills
 * mapped slots with STEP-imported parts, rebuilds mesh rubber parts by revolving stored profiles,
 * and adds ring, nut and upper rod. Every part is checked against catalog bounds, and ApplyReports
 * writes report values into a DirectShape's shared parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers
{
    internal static class SolidHangerSourceGeometry
    {
        /// <summary>
        /// Expected SHA-256 of the recipe file, as hex. It is also embedded in the string Revision
        /// returns, so the recipe file and the revision string stay tied together.
        /// </summary>
        internal const string RecipeHash = "E15C5FC9A8E477A60B364C1686108799D2DD731A95BD2CC529FD4EAFE3A94793";
        /// <summary>
        /// Expected digests of the three spring-only assets; ReadAsset compares them
        /// case-insensitively with the uppercase hex it computes.
        /// </summary>
        private const string StepHash = "DBA5AE0DDA24AA36FF448C0E28BADDE707055F15CAE537E3A01BCF174E285E35";
        private const string ComponentsHash = "60501BF09743E25144098DF36A874A21A454EBD9B7F8A455C0841EEAD7A18DBD";
        private const string RubberHash = "259B0B0B4C94F5184433622AF3C00EEDFE4A7343DACAF23566056CF78C20A1B4";
        /// <summary>
        /// Each name must appear both as a PARAM line in the shared parameter file and as a key in
        /// the recipe's reportable object; ApplyReports writes them in this order.
        /// </summary>
        private static readonly string[] ReportNames = { "FF_Manufacturer", "FF_Model", "FF_NominalSize", "FF_SupportType", "FF_Shield", "FF_SpringIsolated", "FF_Quantity", "FF_IsolatorFrame" };

        /// <summary>
        /// Solids and Colors are parallel lists in solidIndex order, so Solids[i] is meant to be
        /// painted with Colors[i].
        /// </summary>
        internal sealed class Source { internal List<Solid> Solids; internal List<int[]> Colors; internal JObject Reportable; internal string Revision; }

        /// <summary>
        /// Every validation in this class fails through here, so the message text is what
        /// UnavailableReason hands back to callers.
        /// </summary>
        private static void Need(bool valid, string message) { if (!valid) throw new InvalidOperationException(message); }
        private static XYZ Point(JToken p) => new XYZ((double)p[0], (double)p[1], (double)p[2]);

        private static readonly object CacheGate = new object();
        private static readonly Dictionary<string, Asset> Assets = new Dictionary<string, Asset>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Length and WriteTicks record the file state at verification time; a later call reuses
        /// the entry only while both still match.
        /// </summary>
        private sealed class Asset { internal long Length; internal long WriteTicks; internal byte[] Bytes; internal JToken Json; }
        /// <summary>
        /// Reads and hashes a file, throwing unless the digest equals expected; when json is true
        /// the bytes are also parsed once and kept for reuse.
        /// </summary>
        private static Asset ReadAsset(string file, string expected, bool json = false)
        {
            lock (CacheGate)
            {
                var info = new FileInfo(file);
                Need(info.Exists, "The hanger geometry package is incomplete. Install the current FentaRel update.");
                string key = Path.GetFullPath(file) + "|" + expected;
                Asset cached;
                // A cache hit is decided from size and UTC write time alone, so an unchanged file
                // is not read or hashed again.
                if (Assets.TryGetValue(key, out cached) && cached.Length == info.Length && cached.WriteTicks == info.LastWriteTimeUtc.Ticks) return cached;
                long firstLength = info.Length;
                long firstTicks = info.LastWriteTimeUtc.Ticks;
                byte[] bytes = File.ReadAllBytes(file);
                string hash;
                using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
                // Reading the file state again after hashing catches a file that changed between
                // the first stat and the read.
                info.Refresh();
                Need(info.Exists && info.Length == firstLength && info.LastWriteTimeUtc.Ticks == firstTicks && string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase),
                    "The hanger geometry package changed. Reinstall the current FentaRel update before placing this hanger.");
                var asset = new Asset { Length = firstLength, WriteTicks = firstTicks, Bytes = bytes,
                    Json = json ? JToken.Parse(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF')) : null };
                // Past 64 entries the whole cache is dropped rather than evicting one, so later
                // reads verify their files again.
                if (Assets.Count > 64) Assets.Clear();
                Assets[key] = asset;
                return asset;
            }
        }
        private static string AssetPath(SolidHangerCatalog.Entry entry, string name) => entry.Catalog.File("runtime/" + name);
        /// <summary>
        /// Returns this entry's recipe object after checking the schema tag and that its
        /// sourceRuntime deep-equals the entry's own Runtime metadata.
        /// </summary>
        private static JObject Recipe(SolidHangerCatalog.Entry entry)
        {
            Need(entry != null && entry.Runtime != null, "This hanger has no verified runtime recipe.");
            var asset = ReadAsset(AssetPath(entry, "clevis-recipes.json"), RecipeHash, true);
            var root = (JObject)asset.Json;
            Need((string)root["schema"] == "fentarel.solid-hanger-runtime-recipes/1", "The hanger recipe format is unsupported.");
            var recipe = root["entries"]?[entry.Id] as JObject;
            Need(recipe != null, "Choose a sized clevis assembly with a verified geometry recipe.");
            // The placement data in the catalog and the verified recipe must describe the same
            // runtime, otherwise the solids could sit apart from where placement expects them.
            Need(JToken.DeepEquals(recipe["sourceRuntime"], entry.Runtime), "The hanger placement metadata differs from its verified geometry recipe. Install the matching catalog update.");
            return recipe;
        }

        /// <summary>
        /// Verifies every file the entry needs (the recipe, plus the three OEM assets for spring
        /// entries) and throws if any fails. The string it returns depends only on the recipe hash
        /// and entry id.
        /// </summary>
        internal static string Revision(SolidHangerCatalog.Entry entry)
        {
            Recipe(entry);
            if (entry.Spring)
            {
                ReadAsset(AssetPath(entry, "30N-B.stp"), StepHash);
                ReadAsset(AssetPath(entry, "oem-solid-components.json"), ComponentsHash, true);
                ReadAsset(AssetPath(entry, "oem-rubber-revolved-profiles.json"), RubberHash, true);
            }
            return "rvt-free-source-1|" + RecipeHash + "|" + entry.Id;
        }

        /// <summary>
        /// Null means the entry can be loaded; otherwise the first failed check's message is
        /// returned instead of thrown.
        /// </summary>
        internal static string UnavailableReason(SolidHangerCatalog.Entry entry)
        {
            try { Revision(entry); return null; }
            catch (Exception ex) { return ex.Message; }
        }
        /// <summary>
        /// The clone keeps callers from mutating the JSON held in the shared asset cache.
        /// </summary>
        internal static JObject Reportable(SolidHangerCatalog.Entry entry) => (JObject)Recipe(entry)["reportable"].DeepClone();

        /// <summary>
        /// Looks up each report's GUID in the shared parameter file and writes the recipe value
        /// using the parameter's storage type; any missing, read-only or unsupported parameter
        /// aborts.
        /// </summary>
        internal static void ApplyReports(DirectShape target, SolidHangerCatalog.Entry entry)
        {
            var report = Reportable(entry);
            // The file name and its expected hash come from the catalog root, not from the
            // constants above.
            var sharedAsset = ReadAsset(entry.Catalog.File((string)entry.Catalog.Root["sharedParametersFile"]), (string)entry.Catalog.Root["sharedParametersSha256"]);
            string text;
            using (var stream = new MemoryStream(sharedAsset.Bytes))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true)) text = reader.ReadToEnd();
            // Keeps tab-separated lines that start with PARAM and have at least four fields,
            // mapping field 2 (name) to the GUID in field 1. A repeated name makes ToDictionary
            // throw.
            var ids = text.Split('\n').Select(line => line.TrimEnd('\r').Split('\t')).Where(parts => parts.Length >= 4 && parts[0] == "PARAM").ToDictionary(parts => parts[2], parts => Guid.Parse(parts[1]), StringComparer.Ordinal);
            foreach (var name in ReportNames)
            {
                Guid id;
                Need(ids.TryGetValue(name, out id), "The canonical report definition is missing: " + name);
                Parameter pm = target.get_Parameter(id);
                Need(pm != null && !pm.IsReadOnly, "The hanger report parameter is unavailable: " + name);
                // A missing string value is written as empty text.
                if (pm.StorageType == StorageType.String) pm.Set((string)report[name] ?? "");
                else if (pm.StorageType == StorageType.Integer) pm.Set((int)report[name]);
                else if (pm.StorageType == StorageType.Double) pm.Set((double)report[name]);
                else throw new InvalidOperationException("The hanger report parameter has an incompatible type: " + name);
            }
        }

        /// <summary>
        /// Finds or creates a material named after the colour, for example {128, 64, 0} gives
        /// "FentaRel solid hardware RGB 128-64-0", and returns its id.
        /// </summary>
        private static ElementId MaterialFor(Document doc, int[] rgb)
        {
            string name = "FentaRel solid hardware RGB " + string.Join("-", rgb);
            Material existing = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == name);
            if (existing == null) { existing = (Material)doc.GetElement(Material.Create(doc, name)); existing.Color = new Color((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]); existing.Transparency = 0; }
            // A material found by name may have been edited since it was created, so its colour
            // and zero transparency are checked again.
            Need(existing.Color.Red == rgb[0] && existing.Color.Green == rgb[1] && existing.Color.Blue == rgb[2] && existing.Transparency == 0,
                "An existing hanger material conflicts with its catalog color. Rename the conflicting material before placement.");
            return existing.Id;
        }

        /// <summary>
        /// Returns {minX, minY, minZ, maxX, maxY, maxZ} over the triangulated face vertices of a
        /// solid, or over the vertices of a mesh; any other geometry type fails.
        /// </summary>
        private static double[] Bounds(GeometryObject body)
        {
            Solid solid = body as Solid;
            List<XYZ> pts = solid != null ? solid.Faces.Cast<Face>().SelectMany(f => f.Triangulate(1.0).Vertices).ToList() : ((body as Mesh) == null ? null : ((Mesh)body).Vertices.ToList());
            Need(pts != null && pts.Count > 0, "The OEM hanger source contains unsupported geometry.");
            return new[] { pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z), pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z) };
        }
        /// <summary>
        /// Largest absolute difference between paired bound values. For example, a = {0,0,0,1,1,1}
        /// against b = {0,0,0.001,1,1,0.998} gives 0.002.
        /// </summary>
        private static double BoundsError(double[] a, JToken b) => a.Zip(b.Values<double>(), (x, y) => Math.Abs(x - y)).Max();
        /// <summary>
        /// Builds a closed loop from the profile's radius–height points in millimetres, placed in
        /// the XZ plane, and revolves it a full turn about the Z axis. The result must come within
        /// 0.1% of the recorded volume.
        /// </summary>
        private static Solid Rubber(JObject profile, ElementId material)
        {
            // Dividing by 304.8 converts millimetres to feet; the radius goes to X and the height
            // to Z.
            XYZ P(JToken p) => new XYZ((double)p[0] / 304.8, 0.0, (double)p[1] / 304.8);
            CurveLoop loop = new CurveLoop();
            foreach (JObject s in (JArray)profile["segments"])
            {
                XYZ a = P(s["startRzMm"]), b = P(s["endRzMm"]);
                if ((string)s["type"] == "arc") loop.Append(Arc.Create(a, b, P(s["midRzMm"])));
                else loop.Append(Line.CreateBound(a, b));
            }
            Solid solid = GeometryCreationUtilities.CreateRevolvedGeometry(new Frame(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ), new[] { loop }, 0.0, 2.0 * Math.PI, new SolidOptions(material, ElementId.InvalidElementId));
            double expected = (double)profile["revolvedVolumeMm3"] / Math.Pow(304.8, 3);
            Need(expected > 0 && Math.Abs(solid.Volume - expected) / expected < 0.001, "The OEM rubber profile could not be rebuilt to its verified dimensions.");
            return solid;
        }

        /// <summary>
        /// Imports the STEP asset, matches each of the eight returned bodies to one tagged
        /// component of model B by bounding box, and returns the solids keyed by tag.
        /// </summary>
        private static Dictionary<int, Solid> Oem(Document doc, SolidHangerCatalog.Entry entry)
        {
            string stepPath = AssetPath(entry, "30N-B.stp");
            Asset stepAsset = ReadAsset(stepPath, StepHash);
            var oem = ((JArray)ReadAsset(AssetPath(entry, "oem-solid-components.json"), ComponentsHash, true).Json).OfType<JObject>().Single(c => (string)c["model"] == "B");
            JArray profiles = (JArray)ReadAsset(AssetPath(entry, "oem-rubber-revolved-profiles.json"), RubberHash, true).Json["profiles"];
            Need(ShapeImporter.IsServiceAvailable(), "Revit's geometry importer is unavailable. Repair the Revit installation before choosing a spring hanger.");
            IList<GeometryObject> bodies;
            using (ShapeImporter imp = new ShapeImporter()) { imp.InputFormat = ShapeImporterSourceFormat.Step; bodies = imp.Convert(doc, stepPath); }
            // The importer reads the file from its path rather than from the verified bytes, so
            // the file state is checked again against the hashed asset.
            var stepInfo = new FileInfo(stepPath);
            Need(stepInfo.Exists && stepInfo.Length == stepAsset.Length && stepInfo.LastWriteTimeUtc.Ticks == stepAsset.WriteTicks,
                "The OEM geometry asset changed while it was being loaded.");
            Need(bodies.Count == 8, "The OEM spring source returned an unexpected component count.");
            var result = new Dictionary<int, Solid>();
            foreach (GeometryObject body in bodies)
            {
                var bounds = Bounds(body);
                // Every component is ranked by how far its stored bounds are from this body's
                // bounds.
                var candidates = ((JArray)oem["components"]).OfType<JObject>().Select(c => new { Data = c, Error = BoundsError(bounds, c["bounds_ft"]) }).OrderBy(c => c.Error).ToList();
                var match = candidates[0];
                int tag = (int)match.Data["tag"];
                // The nearest component must be within tolerance, must be the only one within it,
                // and must not already be claimed by another body.
                Need(match.Error < 0.0025 / 0.75 && candidates.Count(c => c.Error < 0.0025 / 0.75) == 1 && !result.ContainsKey(tag), "An OEM spring component does not uniquely match its verified dimensions.");
                Solid converted;
                if (body is Solid solid) { Need(solid.Volume > 1e-12, "The OEM spring contains an empty solid."); converted = SolidUtils.Clone(solid); }
                else
                {
                    // Only tags 3 and 5 may come back as meshes; they are rebuilt as revolved
                    // solids from the profile whose sourceSolidTag matches.
                    Need(body is Mesh && (tag == 3 || tag == 5), "The OEM spring importer returned an unsupported mesh. The previous hanger was preserved.");
                    var profile = profiles.OfType<JObject>().Single(p => (int)p["sourceSolidTag"] == tag);
                    converted = Rubber(profile, MaterialFor(doc, ((JArray)match.Data["color"]).Values<int>().ToArray()));
                }
                result.Add(tag, converted);
            }
            // Eight bodies that each claimed a distinct tag give eight entries, so this also
            // guards against any tag being used twice.
            Need(result.Count == 8, "The OEM spring frame is incomplete.");
            return result;
        }

        /// <summary>
        /// Builds all solids for the entry inside the caller's open transaction and returns them
        /// with their colours, report values and revision.
        /// </summary>
        internal static Source Load(Document target, SolidHangerCatalog.Entry entry)
        {
            Need(target != null && target.IsModifiable, "Create hanger geometry inside the current model transaction.");
            // Revision runs first so that every asset is verified before any material or geometry
            // is created.
            string revision = Revision(entry);
            var recipe = Recipe(entry);
            var runtime = entry.Runtime;
            var dims = ((JObject)recipe["dimensionsInches"]).Properties().ToDictionary(p => p.Name, p => (double)p.Value);
            // Ordering by solidIndex makes sigs[i], colors[i] and products[i] refer to the same
            // component.
            var sigs = ((JArray)runtime["solidSignatures"]).OfType<JObject>().OrderBy(s => (int)s["solidIndex"]).ToList();
            var colors = sigs.Select(s => ((JArray)s["uniformColor"]).Values<int>().ToArray()).ToList();
            Need(colors.All(c => c.Length == 3 && c.All(v => v >= 0 && v <= 255)), "The hanger color map is invalid.");
            // The first colour's material is used for every fitting and for the spring hardware.
            ElementId primary = MaterialFor(target, colors[0]);
            JObject opening = new JObject();
            var fittings = SolidHangerLegacyClevis.BuildFromDimensions(dims, new JObject { ["relative"] = recipe["sourceIdentifier"] }, (JObject)recipe["sourceRow"], primary, opening, null);
            // BuildFromDimensions fills opening, and each optional hole operation it lists must
            // report that it was applied.
            Need(((JArray)opening["optionalHoleOperations"]).All(o => (bool)o["applied"]), "A catalog mounting hole could not be reproduced. Previous geometry was preserved.");
            Transform fittingT = Transform.CreateTranslation(Point(runtime["sourcePipeCenterFeet"]));
            Solid[] products = new Solid[sigs.Count];
            // Fittings are shifted to the source pipe centre. Slots past the fitting count stay
            // null unless the spring branch fills them.
            for (int i = 0; i < fittings.Count; i++) products[i] = SolidUtils.CreateTransformed(fittings[i], fittingT);

            if (entry.Spring)
            {
                var oem = Oem(target, entry);
                Transform frameT = Transform.CreateTranslation(Point(runtime["springFrameOriginFeet"]));
                // Each mapping moves one OEM tag into its solidIndex slot, translated to the
                // spring frame origin.
                foreach (JObject mapping in (JArray)recipe["springOemIndexes"])
                    products[(int)mapping["solidIndex"]] = SolidUtils.CreateTransformed(oem[(int)mapping["oemTag"]], frameT);
                var rods = ((JArray)runtime["rods"]).OfType<JObject>().ToList();
                // Single requires exactly one upper rod and exactly one other rod.
                var lower = rods.Single(r => (string)r["role"] != "upper");
                var upper = rods.Single(r => (string)r["role"] == "upper");
                double rodD = (double)lower["diameterFeet"] * 12.0;
                // The ring height is 15% of rodD with a floor of 0.05. For example, rodD 0.5 gives
                // 0.075, while rodD 0.25 would give 0.0375 and is raised to 0.05.
                double length = Math.Max(0.05, rodD * 0.15);
                XYZ lc = Point(runtime["springLowerConnectionFeet"]) * 12.0;
                var hardware = ((JArray)runtime["springHardwareSolidIndexes"]).Values<int>().ToArray();
                Need(hardware.Length == 2, "The spring hardware role map is incomplete.");
                products[hardware[0]] = SolidHangerLegacyClevis.Ring(lc, XYZ.BasisZ, rodD * 1.15, rodD * 0.55, length, primary);
                // The nut starts where the ring ends, directly above it along Z.
                products[hardware[1]] = SolidHangerLegacyClevis.HexNut(lc + XYZ.BasisZ * length, XYZ.BasisZ, rodD, rodD * 0.55, rodD * 0.75, primary);
                XYZ us = Point(upper["startFeet"]), ue = Point(upper["endFeet"]);
                // Multiplying diameterFeet by 6 gives half of the diameter times 12; the height is
                // the Z rise from the rod's start to its end.
                products[(int)upper["solidIndex"]] = SolidHangerLegacyClevis.Cylinder(us * 12.0, XYZ.BasisZ, (double)upper["diameterFeet"] * 6.0, (ue.Z - us.Z) * 12.0, primary);
            }
            // A slot that no step filled, or a degenerate solid, fails here before the bounds
            // check.
            Need(products.All(s => s != null && s.Volume > 1e-12), "The reconstructed hanger has missing or empty solid components.");
            // Each part must lie within 0.00025 of its catalog signature bounds on every
            // coordinate.
            for (int i = 0; i < products.Length; i++) Need(BoundsError(Bounds(products[i]), sigs[i]["boundsFeet"]) < 0.00025, "The reconstructed hanger component differs from its verified catalog dimensions.");
            // Reportable reads the recipe again, but the cached asset means the file is not hashed
            // again.
            return new Source { Solids = products.ToList(), Colors = colors, Reportable = Reportable(entry), Revision = revision };
        }
    }
}
