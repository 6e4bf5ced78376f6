/*
 * Derives one role color per fresh native circuit record, then paints the conduits, fittings and
 * boxes that a construction step created in a review view with those colors. Create validates the
 * circuit rows and any palette edits, optionally takes lighting roles from
 * ConduitLightingRolePolicy, and emits a color row per circuit. ForBank reduces the rows of one
 * bank's circuit keys to a single shared color or reports why it cannot. Apply gathers owned
 * targets per bank, calls ForBank for each one, stores a compact JSON recipe in extensible
 * storage, sets view overrides and then calls Verify to read every stored value back. The policy
 * methods report failures as ok=false with messages, while the graphics service throws.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace FentaRel.Services.Electrical {
 public static class ConduitSystemColorPolicy {
  /// <summary>
  /// The returned "circuits" is the same JArray as authority, so clearing authority on failure also
  /// empties the result; ok becomes true only after every circuit passes.
  /// </summary>
  public static JObject Create(JArray freshCircuits, JObject paletteOverrides = null, JArray freshMembers = null)
  {
    var diagnostics = new JArray();
    var authority = new JArray();
    var palette = new JObject { ["lighting"] = "#D9A520", ["branch"] = "#2563EB", ["equipmentFeed"] = "#9333EA" };
    var result = new JObject { ["ok"] = false, ["circuits"] = authority, ["palette"] = palette, ["diagnostics"] = diagnostics,
      ["scope"] = "Deterministic editable role colors bound to exact native source/panel/ElectricalSystem circuit identities. No model writes or electrical compliance claim." };
    try {
      // Every throw inside this try is caught below and becomes a diagnostic rather than escaping
      // to the caller.
      if (freshCircuits == null || freshCircuits.Count > 10000 || freshCircuits.Any(c => !(c is JObject))) throw new InvalidOperationException("Fresh bounded native circuit identities are required.");
      // Optional edits; omitted keys retain the default palette of this call.
      foreach (var key in new[] { "lighting", "branch", "equipmentFeed" })
        if (paletteOverrides?[key] != null) {
          // Any non-string override token becomes null and is rejected by the check below; an
          // accepted value such as "#2563eb" is stored upper-cased as "#2563EB".
          string color = paletteOverrides[key].Type == JTokenType.String ? (string)paletteOverrides[key] : null;
          if (color == null || !System.Text.RegularExpressions.Regex.IsMatch(color, "^#[0-9a-fA-F]{6}$")) throw new InvalidOperationException("Palette colors must be exact #RRGGBB strings.");
          palette[key] = color.ToUpperInvariant();
        }
      JObject lightingProof = null;
      if (freshMembers != null) {
        lightingProof = ConduitLightingRolePolicy.Classify(freshCircuits, freshMembers);
        // Classification must succeed before any color is assigned, and its diagnostics are then
        // carried into this result.
        if (!(bool)lightingProof["ok"]) throw new InvalidOperationException("Native lighting category proof unavailable: " + lightingProof["diagnostics"]?.ToString());
        foreach (var diagnostic in (JArray)lightingProof["diagnostics"]) diagnostics.Add(diagnostic.DeepClone());
      }
      // Only rows of type "Circuit" with at least one member get a color; other rows are skipped
      // without a diagnostic.
      foreach (var circuit in freshCircuits.OfType<JObject>().Where(c => (string)c["circuitType"] == "Circuit" && (c["members"] as JArray)?.Count > 0)) {
        string key = (string)circuit["key"], panelKey = (string)circuit["panelKey"], unique = (string)circuit["uniqueId"];
        // The key must have text before its first '|', because that prefix becomes sourceKey; for
        // example "S1|P2" gives "S1". Duplicates are found by scanning rows already added.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(panelKey) || string.IsNullOrWhiteSpace(unique) || key.IndexOf('|') <= 0 || authority.OfType<JObject>().Any(c => (string)c["key"] == key)) throw new InvalidOperationException("Native color identities must be complete and unique.");
        string sourceRole = (string)circuit["loadRole"];
        // This check runs even when lighting proof will replace the role, so every colored circuit
        // has a known native role.
        if (sourceRole != "branch-load" && sourceRole != "equipment-feed") throw new InvalidOperationException("Unknown actual circuit role cannot receive an assumed system color.");
        // Single throws if the proof lists no role, or more than one, for this key, which fails
        // the whole call.
        if (lightingProof != null) sourceRole = (string)((JArray)lightingProof["roles"]).OfType<JObject>().Single(r => (string)r["circuitKey"] == key)["role"];
        // Any role other than equipment-feed or lighting, including branch-load, falls into the
        // branch color.
        var role = sourceRole == "equipment-feed" ? "equipmentFeed" : sourceRole == "lighting" ? "lighting" : "branch";
        string hex = (string)palette[role];
        // Hex pairs parse as base 16; for example "#2563EB" gives r=37, g=99, b=235.
        int r = Convert.ToInt32(hex.Substring(1, 2), 16), g = Convert.ToInt32(hex.Substring(3, 2), 16), b = Convert.ToInt32(hex.Substring(5, 2), 16);
        string sourceKey = key.Substring(0, key.IndexOf('|'));
        authority.Add(new JObject { ["key"] = key, ["sourceKey"] = sourceKey, ["panelKey"] = panelKey, ["systemKey"] = key,
          ["systemUniqueId"] = unique, ["scopeIdentity"] = new JArray(sourceKey, panelKey, unique, key), ["role"] = role,
          ["colorHex"] = hex, ["r"] = r, ["g"] = g, ["b"] = b,
          ["identityProvenance"] = "Exact fresh native source key, panel key and ElectricalSystem UniqueId; no display-name hash or visible parameter" });
      }
      // This note is added only on the success path; a failed call carries only the error message.
      if (freshMembers == null)
        diagnostics.Add("Fresh native members were not supplied: no lighting color was inferred; existing branch/equipment-feed role colors only.");
      result["ok"] = true;
    } catch (Exception exception) { diagnostics.Add(exception.Message); authority.Clear(); }
    return result;
  }

  // A single-circuit bank keeps its own circuit color; a two-or-three-circuit
  // bank keeps a shared bank color only when every member has one color.
  public static JObject ForBank(JArray circuitKeys, JArray circuitColors)
  {
    var result = new JObject { ["ok"] = false };
    try {
      // Keys must be one to three distinct strings under ordinal comparison.
      if (circuitKeys == null || circuitKeys.Count < 1 || circuitKeys.Count > 3 || circuitKeys.Any(k => k.Type != JTokenType.String) || circuitKeys.Values<string>().Distinct(StringComparer.Ordinal).Count() != circuitKeys.Count || circuitColors == null)
        throw new InvalidOperationException("An exact bank of one to three actual unique circuit keys is required.");
      // Rows follow the order of circuitKeys; Single throws when a key has no color row or has
      // more than one.
      var rows = circuitKeys.Values<string>().Select(key => circuitColors.OfType<JObject>().Single(c => (string)c["key"] == key)).ToList();
      // All circuits of a bank must share one source and one panel identity.
      if (rows.Select(r => (string)r["sourceKey"]).Distinct(StringComparer.Ordinal).Count() != 1 || rows.Select(r => (string)r["panelKey"]).Distinct(StringComparer.Ordinal).Count() != 1)
        throw new InvalidOperationException("A bank cannot mix native source/panel color identities.");
      // Role and hex must both agree, so palette edits that give two roles the same hex still
      // cannot merge them.
      if (rows.Select(r => (string)r["role"]).Distinct(StringComparer.Ordinal).Count() != 1 || rows.Select(r => (string)r["colorHex"]).Distinct(StringComparer.Ordinal).Count() != 1)
        throw new InvalidOperationException("A shared bank cannot mix actual lighting, branch or equipment-feed colors.");
      // An equipment-feed circuit can be colored only as a bank of exactly one circuit.
      if ((string)rows[0]["role"] == "equipmentFeed" && rows.Count != 1) throw new InvalidOperationException("Equipment-feed colors require a dedicated actual bank.");
      // Since all rows agree on these fields, the first row speaks for the bank.
      foreach (var field in new[] { "role", "colorHex", "r", "g", "b" }) result[field] = rows[0][field].DeepClone();
      result["circuitKeys"] = circuitKeys.DeepClone();
      result["scopeIdentities"] = new JArray(rows.Select(row => row["scopeIdentity"].DeepClone()));
      result["ok"] = true;
    } catch (Exception e) { result["error"] = e.Message; }
    return result;
  }
 }

 // Colors accepted conduits by OWNED Revit id + UniqueId; no shared/visible parameter
 // or assumed semantic role, and every color is read back before Apply can succeed.
 public static class ConduitSystemGraphicsService {
  static readonly System.Guid SchemaId = new System.Guid("68ebf047-d22b-48d4-9487-447e42df19f9");
  static void Need(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
  /// <summary>
  /// A request without colorCoding options means disabled; options that are present must be an
  /// object holding a JSON boolean "enabled", or this throws.
  /// </summary>
  public static bool Enabled(JObject request) { var options = request?["options"]?["colorCoding"]; if (options == null) return false; Need(options is JObject && options["enabled"] is JValue v && v.Type == JTokenType.Boolean, "Choose explicitly whether to color the created conduits."); return (bool)options["enabled"]; }

  /// <summary>
  /// An existing schema is reused only if its name matches and RecipeJson holds strings; otherwise
  /// a public read/write schema with that single field is built.
  /// </summary>
  static Schema StorageSchema() { var schema = Schema.Lookup(SchemaId); if (schema != null) { Need(schema.SchemaName == "FentaRel_ConduitSystemGraphicsV1" && schema.GetField("RecipeJson")?.ValueType == typeof(string), "The conduit color storage schema is incompatible."); return schema; } var b = new SchemaBuilder(SchemaId); b.SetSchemaName("FentaRel_ConduitSystemGraphicsV1"); b.SetReadAccessLevel(AccessLevel.Public); b.SetWriteAccessLevel(AccessLevel.Public); b.AddSimpleField("RecipeJson", typeof(string)); return b.Finish(); }
  /// <summary>
  /// A null element matches neither test, so elements that did not resolve are treated as
  /// non-conduits.
  /// </summary>
  static bool PhysicalConduit(Element element) { return element is Conduit || (element is FamilyInstance && element.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting); }

  public static JObject Apply(Document doc, View view, JObject request, JObject built)
  {
    if (!Enabled(request)) return new JObject { ["enabled"] = false };
    // The document must be open for changes and the view must belong to it, must not be a template
    // and must allow overrides.
    Need(doc != null && doc.IsModifiable && view != null && view.Document.Equals(doc) && !view.IsTemplate && view.AreGraphicsOverridesAllowed(), "Conduit colors require the native construction transaction and its exact review view.");
    var fresh = (bool?)request["systemColors"]?["ok"]; Need(fresh.GetValueOrDefault() && request["systemColors"]["circuits"] is JArray, "Fresh native system color identities are required before creation.");
    // Owned elements are keyed by UniqueId; ToDictionary throws if two created elements share one.
    var owned = ((JArray)built["createdElements"]).OfType<JObject>().ToDictionary(e => (string)e["uniqueId"], StringComparer.Ordinal);
    var banks = ((JArray)request["bankPlan"]["banks"]).OfType<JObject>().ToDictionary(b => (string)b["key"], StringComparer.Ordinal);
    var target_bank = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
    // Adding the same element to the same bank twice is harmless; two different banks for one
    // element throw.
    void add(string uid, string bankKey) { Need(owned.ContainsKey(uid) && banks.ContainsKey(bankKey), "System colors may address only exact owned construction elements and banks."); if (target_bank.TryGetValue(uid, out string existing)) Need(existing == bankKey, "One native element cannot receive conflicting system colors."); else target_bank.Add(uid, bankKey); }
    // Section elements are kept only when they resolve to a conduit or conduit fitting; anything
    // else is skipped.
    foreach (var span in ((JArray)built["sections"]).OfType<JObject>()) foreach (var e in ((JArray)span["native"]["createdElements"]).OfType<JObject>()) { var unique = (string)e["uniqueId"]; var element = doc.GetElement(unique); if (PhysicalConduit(element)) add(unique, (string)span["bankKey"]); }
    var nodes = ((JArray)request["bankPlan"]["nodes"]).OfType<JObject>().ToDictionary(n => (string)n["key"], StringComparer.Ordinal);
    // Box elements are added without the conduit filter, and an unknown nodeKey makes the
    // dictionary lookup throw.
    foreach (var fixture in ((JArray)built["boxes"]).OfType<JObject>()) { var node = nodes[(string)fixture["request"]["nodeKey"]]; foreach (var e in ((JArray)fixture["createdElements"]).OfType<JObject>()) add((string)e["uniqueId"], (string)node["bankKey"]); }
    Need(target_bank.Count > 0, "No owned native conduits were available for system colors.");
    // The first solid fill found is used for both surface and cut patterns.
    var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
    Need(solid != null, "A loaded solid fill pattern is required for conduit surface colors.");
    var schema = StorageSchema();
    var entries = new JArray();
    // Ordinal UniqueId order keeps the entries in the receipt in a repeatable order.
    foreach (var pair in target_bank.OrderBy(t => t.Key, StringComparer.Ordinal)) {
      var element = doc.GetElement(pair.Key);
      // The UniqueId must still resolve to the same element id recorded at creation.
      Need(element != null && element.Id.Value == (long)owned[pair.Key]["id"], "An owned conduit color target was removed or replaced.");
      // The bank color is worked out again for each element, so every element of a bank gets the
      // same result.
      var bankSystem = ConduitSystemColorPolicy.ForBank((JArray)banks[pair.Value]["circuitKeys"], (JArray)request["systemColors"]["circuits"]);
      fresh = (bool?)bankSystem["ok"]; Need(fresh.GetValueOrDefault(), "Conduit bank system colors conflict: " + bankSystem["error"]?.ToString());
      // Compact formatting matters because Verify compares the stored string exactly.
      var recipe = new JObject { ["ownerUniqueId"] = element.UniqueId, ["bankKey"] = pair.Value, ["system"] = bankSystem }.ToString(Newtonsoft.Json.Formatting.None);
      // The recipe lives in the element's own storage entity rather than in any visible parameter.
      var storage = new Entity(schema); storage.Set(schema.GetField("RecipeJson"), recipe); element.SetEntity(storage);
      var color = new Color((byte)(int)bankSystem["r"], (byte)(int)bankSystem["g"], (byte)(int)bankSystem["b"]);
      // Line and pattern colors are set for both projection and cut, matching the four colors that
      // Verify checks.
      var graphics = new OverrideGraphicSettings(); graphics.SetProjectionLineColor(color); graphics.SetCutLineColor(color); graphics.SetSurfaceForegroundPatternId(solid.Id); graphics.SetSurfaceForegroundPatternColor(color); graphics.SetCutForegroundPatternId(solid.Id); graphics.SetCutForegroundPatternColor(color);
      view.SetElementOverrides(element.Id, graphics);
      entries.Add(new JObject { ["uniqueId"] = element.UniqueId, ["id"] = (long)element.Id.Value, ["recipeJson"] = recipe, ["r"] = (int)bankSystem["r"], ["g"] = (int)bankSystem["g"], ["b"] = (int)bankSystem["b"], ["fillPatternId"] = (long)solid.Id.Value });
    }
    var receipt = new JObject { ["enabled"] = true, ["viewUniqueId"] = view.UniqueId, ["entries"] = entries, ["scope"] = "Exact newly created conduits, fittings and boxes in the reviewed view; hidden actual system identity, no visible/shared parameters." };
    // The receipt is attached to built before Verify runs, and any readback mismatch throws out of
    // Apply.
    built["systemGraphics"] = receipt; Verify(doc, view, receipt); return receipt;
  }

  public static void Verify(Document doc, View view, JObject receipt)
  {
    // A null receipt, or one that is not enabled, is accepted without any checks.
    if (!((bool?)receipt?["enabled"] ?? false)) return;
    Need(view != null && view.Document.Equals(doc) && view.UniqueId == (string)receipt["viewUniqueId"], "The conduit color review view changed.");
    // Lookup never creates a schema here, so storage that has gone missing fails instead of being
    // rebuilt.
    var schema = Schema.Lookup(SchemaId); Need(schema != null, "Conduit system identity storage is unavailable.");
    foreach (var row in ((JArray)receipt["entries"]).OfType<JObject>()) {
      var element = doc.GetElement((string)row["uniqueId"]); Need(element != null && element.Id.Value == (long)row["id"], "A colored conduit identity changed.");
      // IsValid is false when the element has no entity of this schema, which also fails the
      // check.
      var storage = element.GetEntity(schema); Need(storage.IsValid() && storage.Get<string>(schema.GetField("RecipeJson")) == (string)row["recipeJson"], "An accepted conduit lost its exact system color identity.");
      var g = view.GetElementOverrides(element.Id);
      bool same(Color color) { return color != null && color.IsValid && color.Red == (int)row["r"] && color.Green == (int)row["g"] && color.Blue == (int)row["b"]; }
      // All four colors and both pattern ids must match the receipt row exactly.
      Need(same(g.ProjectionLineColor) && same(g.CutLineColor) && same(g.SurfaceForegroundPatternColor) && same(g.CutForegroundPatternColor) && g.SurfaceForegroundPatternId.Value == (long)row["fillPatternId"] && g.CutForegroundPatternId.Value == (long)row["fillPatternId"], "The accepted native system color did not survive readback.");
    }
  }
 }
}
