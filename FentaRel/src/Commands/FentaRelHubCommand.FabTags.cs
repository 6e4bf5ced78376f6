/*
 * Serves the hub's HTML panel with JSON for two features: the clash list and the Fab Tags view.
 * Clash results from the cached report are flattened into JSON rows whose "c<index>" ids
 * ClashSetStatus later parses back to change status in that same cached report. The Fab Tags
 * handlers return a full snapshot on load, a lighter selection and view poll, a dry-run tag count
 * and a preset save. Selection keys built from document, view and sorted selection let the panel
 * tell whether an answer still matches what is selected. Most Revit reads sit in their own try
 * blocks, so one failing call only blanks its own part of the answer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DBDocument = Autodesk.Revit.DB.Document;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Builds a SetSectionBox-safe bbox from an arbitrary host bbox.
        /// Returns null if the source is missing, NaN, or degenerate after
        /// the 6" buffer.
        /// </summary>
        private static BoundingBoxXYZ SafeSectionBox(BoundingBoxXYZ src)
        {
            // A missing box or corner gives no box, so callers can skip focusing instead of
            // handing Revit a bad section box.
            if (src == null || src.Min == null || src.Max == null) return null;
            double minX = src.Min.X, minY = src.Min.Y, minZ = src.Min.Z;
            double maxX = src.Max.X, maxY = src.Max.Y, maxZ = src.Max.Z;

            // One NaN coordinate is enough to reject the whole box, since every buffered corner
            // would carry it.
            if (double.IsNaN(minX) || double.IsNaN(minY) || double.IsNaN(minZ) ||
                double.IsNaN(maxX) || double.IsNaN(maxY) || double.IsNaN(maxZ))
                return null;

            // Min and Max are taken per axis so inverted corners still work, then 0.5 ft is added
            // on each side: Min.X = 10 and Max.X = 4 give X from 3.5 to 10.5.
            double eminX = Math.Min(minX, maxX) - 0.5, emaxX = Math.Max(minX, maxX) + 0.5;
            double eminY = Math.Min(minY, maxY) - 0.5, emaxY = Math.Max(minY, maxY) + 0.5;
            double eminZ = Math.Min(minZ, maxZ) - 0.5, emaxZ = Math.Max(minZ, maxZ) + 0.5;

            if ((emaxX - eminX) < 1e-3 || (emaxY - eminY) < 1e-3 || (emaxZ - eminZ) < 1e-3)
                return null;

            return new BoundingBoxXYZ
            {
                Min = new XYZ(eminX, eminY, eminZ),
                Max = new XYZ(emaxX, emaxY, emaxZ)
            };
        }

        /// <summary>
        /// Turns the cached clash report into the rows the HTML lists; a null report gives an empty
        /// array rather than an error.
        /// </summary>
        private static JArray ClashesAsJson(ClashReport report)
        {
            var clashes = new JArray();
            if (report == null) return clashes;

            // Each row's id is "c" plus its index in report.Clashes, so ids only stay meaningful
            // while this report stays cached with its order unchanged.
            for (int i = 0; i < report.Clashes.Count; i++)
            {
                var c = report.Clashes[i];

                // Interference base severity off overlap volume (ft³):
                //   > 0.5 ft³ ≈ 864 in³ → high
                //   > 0.05 ft³ ≈ 86 in³ → med
                //   else low
                // Clearance is distance-based: under about 1" is med, else low.
                string severity;
                if (c.Kind == ClashKind.Hard)
                {
                    // Example: a hard clash with 0.1 ft³ of overlap fails the 0.5 test, passes the
                    // 0.05 test and is rated "med".
                    severity = c.ClashVolume > 0.5 ? "high"
                             : c.ClashVolume > 0.05 ? "med" : "low";
                }
                else
                {
                    // GapFeet is in feet, so 0.083 is about one inch: a gap of 0.05 ft (0.6 in) is
                    // "med", a gap of 0.25 ft (3 in) is "low".
                    double inLimit = c.GapFeet;
                    severity = inLimit < 0.083 ? "med" : "low";
                }

                // Null element ids become -1 and null names become "?" or "", so the panel never
                // gets a missing key.
                clashes.Add(new JObject
                {
                    ["id"] = "c" + i,
                    ["hostId"] = c.HostElementId?.Value ?? -1,
                    ["linkedId"] = c.LinkedElementId?.Value ?? -1,
                    ["a"] = (c.HostCategory ?? "?") + " · " + (c.HostElementName ?? c.HostElementId?.Value.ToString() ?? "?"),
                    ["b"] = (c.LinkedCategory ?? "?") + " · " + (c.LinkedElementName ?? "?")
                            + " (" + c.LinkedDocTitle + ")",
                    ["hostCategory"] = c.HostCategory ?? "",
                    ["discipline"] = MapDiscipline(c.HostCategory),
                    ["kind"] = c.Kind.ToString(),
                    ["severity"] = severity,
                    ["distanceIn"] = Math.Round(c.GapFeet * 12.0, 2),
                    ["room"] = string.IsNullOrEmpty(c.RoomLabel) ? (c.LinkedDocTitle ?? "—") : c.RoomLabel,
                    ["status"] = c.Status.ToString(),
                    ["resolved"] = c.IsResolved,
                    ["suggestion"] = c.Suggestion ?? "",

                    // --- enough to focus the active 3D view on the clash ---
                    ["pointX"] = c.ClashPoint != null ? (JToken)c.ClashPoint.X
                                                      : JValue.CreateNull(),
                    ["pointY"] = c.ClashPoint != null ? (JToken)c.ClashPoint.Y
                                                      : JValue.CreateNull(),
                    ["pointZ"] = c.ClashPoint != null ? (JToken)c.ClashPoint.Z
                                                      : JValue.CreateNull(),
                    ["linkedCategory"] = c.LinkedCategory ?? "",
                    ["linkedDiscipline"] = MapDiscipline(c.LinkedCategory),
                    ["sourceName"] = c.LinkedDocTitle ?? "",
                    ["sourceKind"] = !string.IsNullOrEmpty(c.LinkedKey) || !string.IsNullOrEmpty(c.PairKey)
                        ? "navisworks"
                        : (c.LinkInstanceId != null && c.LinkInstanceId.Value > 0 ? "revit-link" : "host"),
                    ["pairKey"] = c.PairKey ?? "",
                    ["hostUniqueId"] = c.HostUniqueId ?? ""
                });
            }

            return clashes;
        }

        /// <summary>
        /// Order matters — check fab service names first (a Fabrication Ductwork
        /// element should be tagged as Ductwork, not Generic), then standard
        /// built-in categories.
        /// </summary>
        private static string MapDiscipline(string anyCategory)
        {
            // Matching is by case-insensitive substring and the first hit wins. "Pipe Fittings"
            // gives Pipework, "Curtain Wall Mullions" gives Walls and "Plumbing Fixtures" gives
            // Plumbing before the later Equipment test. A null or empty name gives "Other".
            if (string.IsNullOrEmpty(anyCategory)) return "Other";
            var c = anyCategory.ToLowerInvariant();
            if (c.Contains("fabrication pipework") || c.Contains("pipe")) return "Pipework";
            if (c.Contains("fabrication ductwork") || c.Contains("duct")) return "Ductwork";
            if (c.Contains("fabrication hangers") || c.Contains("hanger")) return "Hangers";
            if (c.Contains("conduit")) return "Conduit";
            if (c.Contains("cable tray")) return "Cable Tray";
            // Any name holding "fire" lands here, for example "Fire Alarm Devices".
            if (c.Contains("sprinkler") || c.Contains("fire")) return "Fire Protection";
            if (c.Contains("plumbing")) return "Plumbing";
            // Structural framing includes steel beams, trusses, joists.
            if (c.Contains("structural framing") || c.Contains("beam") ||
                c.Contains("truss") || c.Contains("joist")) return "Beams";
            // Plain "Columns" has none of these phrases, so it falls through to the later tests.
            if (c.Contains("structural columns") || c.Contains("steel column") || c.Contains("concrete column")) return "Columns";
            if (c.Contains("structural foundation") || c.Contains("footing") || c.Contains("foundation")) return "Foundations";
            if (c.Contains("wall")) return "Walls";
            if (c.Contains("ceiling")) return "Ceilings";
            if (c.Contains("floor") || c.Contains("slab")) return "Floors";
            if (c.Contains("roof")) return "Roofs";
            if (c.Contains("stair") || c.Contains("ramp")) return "Stairs";
            if (c.Contains("door")) return "Doors";
            if (c.Contains("window")) return "Windows";
            if (c.Contains("railing")) return "Railings";
            // Furniture and casework share one bucket.
            if (c.Contains("furniture") || c.Contains("casework")) return "FFE";
            if (c.Contains("generic model")) return "Generic";
            if (c.Contains("equipment")) return "Equipment";
            return "Other";
        }

        /// <summary>
        /// Applies a status transition to one cached clash, or several when
        /// "ids" is an array (the HTML can select many).
        /// Actions: approve · fixed (approve + mark resolved) · close (closed
        /// and resolved) · open (re-open).
        /// Refused while a floating review or the Clash Resolver is open;
        /// otherwise it only changes the cached status.
        /// </summary>
        private static JObject ClashSetStatus(JObject payload)
        {
            // Refused while the floating review or the Clash Resolver is open, so statuses are not
            // changed underneath them.
            if (HasClashReview || _clashResolver != null && !_clashResolver.IsDisposed)
                return new JObject
                {
                    ["ok"] = false,
                    ["error"] = "Close the floating review before changing clash status."
                };
            if (_lastClashReport == null)
                return new JObject { ["ok"] = false, ["error"] = "No clash report cached." };

            // The action is lower-cased, so "Approve" and "approve" both match.
            string action = ((string)payload?["action"] ?? "").ToLowerInvariant();

            // A single "id" and an "ids" array can both be sent; their values are merged, and
            // empty entries are dropped.
            var ids = new System.Collections.Generic.List<string>();
            string single = (string)payload?["id"];
            if (!string.IsNullOrEmpty(single)) ids.Add(single);
            if (payload?["ids"] is JArray many)
                foreach (var token in many)
                {
                    string id = (string)token;
                    if (!string.IsNullOrEmpty(id)) ids.Add(id);
                }
            // No usable id stops here before any clash is touched.
            if (ids.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "No clash id supplied." };

            int updated = 0;
            var unknown = new System.Collections.Generic.List<string>();
            foreach (string id in ids)
            {
                int idx;
                // An id must be "c" (either case) followed by an index inside the cached list;
                // "c7" with only five clashes, or "x3", goes to the unknown list and is skipped.
                if (!id.StartsWith("c", StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse(id.Substring(1), out idx)
                    || idx < 0 || idx >= _lastClashReport.Clashes.Count)
                {
                    unknown.Add(id);
                    continue;
                }

                var c = _lastClashReport.Clashes[idx];
                // The action is the same for every id, so an unknown action returns at the first
                // valid id and nothing is changed. If every id is unknown, the switch is never
                // reached and the reply is ok with zero updated.
                switch (action)
                {
                    case "approve":
                        // Approve keeps the clash unresolved, while "fixed" sets the same status
                        // and also marks it resolved.
                        c.Status = ClashStatus.Approved;
                        c.IsResolved = false;
                        break;
                    case "fixed":
                        c.Status = ClashStatus.Approved;
                        c.IsResolved = true;
                        break;
                    case "close":
                        c.Status = ClashStatus.Closed;
                        c.IsResolved = true;
                        break;
                    case "open":
                        c.Status = ClashStatus.Open;
                        c.IsResolved = false;
                        break;
                    default:
                        return new JObject { ["ok"] = false, ["error"] = "Unknown action: " + action };
                }
                updated++;
            }

            // Ids that could not be matched are sent back so the panel can report them.
            return new JObject
            {
                ["ok"] = true,
                ["updated"] = updated,
                ["unknown"] = new JArray(unknown.Cast<object>().ToArray())
            };
        }

        /// <summary>
        /// Compares against DateTime.Now, so "when" should be local time. A time 90 minutes ago
        /// gives "1h ago", and anything a day or more old gives a short date such as "Mar 4, 3:05
        /// PM". A future time gives a negative span and reads "just now".
        /// </summary>
        private static string RelativeTime(DateTime when)
        {
            var span = DateTime.Now - when;
            if (span.TotalSeconds < 60) return "just now";
            if (span.TotalMinutes < 60) return ((int)span.TotalMinutes) + "m ago";
            if (span.TotalHours < 24) return ((int)span.TotalHours) + "h ago";
            return when.ToString("MMM d, h:mm tt");
        }

        // ─────────────────────────────────────────────────── Fab Tags

        /// <summary>
        /// Everything the Fab Tags view needs in one snapshot: selection and
        /// active view, the document's loaded fabrication services, the tag
        /// families with their types, the saved presets and a preview sample.
        /// </summary>
        private static JObject FabTagsLoad(DBDocument doc, UIDocument uidoc)
        {
            // Selection count, view name and scale each fall back to 0 or "—" on their own when
            // the UI read throws.
            int selN = 0;
            string viewName = "—";
            try { selN = uidoc?.Selection?.GetElementIds()?.Count ?? 0; } catch { }
            try { viewName = uidoc?.ActiveView?.Name ?? "—"; } catch { }

            int viewScale = 0;
            try { viewScale = uidoc?.ActiveView?.Scale ?? 0; } catch { }

            // --- Services, straight off the document's own fabrication catalog.

            var services = new JArray();
            try
            {
                if (doc != null)
                {
                    // Services are read from the document's fabrication configuration, so a
                    // project with none gives an empty list.
                    var cfg = FabricationConfiguration.GetFabricationConfiguration(doc);
                    if (cfg != null)
                    {
                        // Loaded services only; fall back to GetAllServices
                        // when GetAllLoadedServices throws.
                        System.Collections.Generic.IList<FabricationService> loaded;
                        try { loaded = cfg.GetAllLoadedServices(); }
                        catch { loaded = cfg.GetAllServices(); }
                        // Each service goes out as its ServiceId and name, and null entries are
                        // skipped.
                        foreach (var s in loaded)
                        {
                            if (s == null) continue;
                            services.Add(new JObject
                            {
                                ["id"] = s.ServiceId,
                                ["name"] = s.Name ?? ""
                            });
                        }
                    }
                }
            }
            catch { /* the section just renders empty */ }

            // --- Tag families, with their type names.

            var families = new JArray();
            try
            {
                if (doc != null)
                {
                    // Tag families are kept if their family category is one of these tag
                    // categories, compared as integer category ids.
                    var fabTagCats = new HashSet<int>
                    {
                        (int)BuiltInCategory.OST_FabricationPipeworkTags,
                        (int)BuiltInCategory.OST_FabricationDuctworkTags,
                        (int)BuiltInCategory.OST_FabricationContainmentTags,
                        (int)BuiltInCategory.OST_FabricationHangerTags,
                        (int)BuiltInCategory.OST_MultiCategoryTags,
                        (int)BuiltInCategory.OST_StructuralFramingTags
                    };
                    var fabFams = new FilteredElementCollector(doc)
                        .OfClass(typeof(Family))
                        .Cast<Family>()
                        .Where(f => f.FamilyCategory != null
                                    && fabTagCats.Contains((int)f.FamilyCategory.Id.Value))
                        .OrderBy(f => f.Name);
                    // The families come ordered by name. A family whose symbols cannot be read is
                    // still listed, with an empty types array.
                    foreach (var fam in fabFams)
                    {
                        var types = new JArray();
                        try
                        {
                            foreach (var sid in fam.GetFamilySymbolIds())
                            {
                                var sym = doc.GetElement(sid) as FamilySymbol;
                                if (sym != null) types.Add(sym.Name);
                            }
                        }
                        catch { }

                        families.Add(new JObject
                        {
                            ["name"] = fam.Name,
                            ["category"] = fam.FamilyCategory?.Name ?? "",
                            ["types"] = types
                        });
                    }
                }
            }
            catch { }

            // Saved presets, read from disk on every open.
            var cols = FabTagPresetCollection.Load(FabTagPresetCollection.DefaultPath);
            // Presets are read from the default path each time the view loads, so edits saved
            // since the last load show up.
            var presets = new JArray();
            foreach (var p in cols.Presets)
                presets.Add(PresetToJson(p));

            var result = new JObject
            {
                ["selectionCount"] = selN,
                ["selectionKey"] = FabTagSelectionKey(uidoc),
                ["activeViewName"] = viewName,
                ["activeViewScale"] = viewScale,
                ["services"] = services,
                ["families"] = families,
                ["presets"] = presets
            };

            // The sample is null when nothing usable is selected, and it goes out as JSON null so
            // the key is always there.
            var sample = BuildFabTagSample(doc, uidoc);
            result["sample"] = sample != null ? sample : JValue.CreateNull();

            return result;
        }

        /// <summary>
        /// The sample the preview drawing is built from — the first fabrication
        /// part in the current selection.
        /// </summary>
        private static JObject BuildFabTagSample(DBDocument doc, UIDocument uidoc)
        {
            try
            {
                // Scans the selection in order and takes the first element that is a
                // FabricationPart; no such part means no sample.
                if (doc == null || uidoc == null) return null;

                FabricationPart sample = null;
                var ids = uidoc.Selection?.GetElementIds();
                if (ids != null)
                {
                    foreach (var id in ids)
                    {
                        var fp = doc.GetElement(id) as FabricationPart;
                        if (fp != null) { sample = fp; break; }
                    }
                }
                if (sample == null) return null;

                // The kind starts as "duct" and is changed only for fabrication pipework ("pipe")
                // or fabrication hangers ("strut"). Its default height is used when no bounding
                // box can be read.
                string kind = "duct";
                try
                {
                    long catId = sample.Category?.Id.Value ?? 0;
                    if (catId == (long)BuiltInCategory.OST_FabricationPipework) kind = "pipe";
                    else if (catId == (long)BuiltInCategory.OST_FabricationHangers) kind = "strut";
                }
                catch { /* keep the default */ }

                double w = 6, h = 1.5;
                if (kind == "pipe") h = 0.5;
                if (kind == "strut") h = 0.17;
                try
                {
                    // A null view gives the part's model bounding box. The sides are sorted and
                    // the smallest is dropped: the largest, kept between 2 and 8, becomes the
                    // width and the middle one, kept between 0.15 and 3, the height. A 20 × 0.5 ×
                    // 1 box gives w = 8 and h = 1.
                    var bb = sample.get_BoundingBox(null);
                    if (bb != null)
                    {
                        var dims = new List<double>
                        {
                            Math.Abs(bb.Max.X - bb.Min.X),
                            Math.Abs(bb.Max.Y - bb.Min.Y),
                            Math.Abs(bb.Max.Z - bb.Min.Z)
                        };
                        dims.Sort();
                        w = Math.Max(2.0, Math.Min(dims[2], 8.0));
                        h = Math.Max(0.15, Math.Min(dims[1], 3.0));
                    }
                }
                catch { }

                // The size line and the service line each take the first non-empty value from
                // their list of parameter names.
                string line1 = SampleParam(sample, "Size", "Overall Size", "Product Entry");
                string line2 = SampleParam(sample, "Fabrication Service Name",
                    "Service Name", "System Abbreviation", "System Name", "System Type");
                // With no size parameter, a fixed placeholder per kind keeps the preview text from
                // being blank.
                if (string.IsNullOrWhiteSpace(line1))
                    line1 = kind == "pipe" ? "6\"ø" : kind == "strut" ? "SPL" : "24\"x18\"";

                return new JObject
                {
                    ["line1"] = line1,
                    ["line2"] = line2 ?? "",
                    ["hostKind"] = kind,
                    ["hostWidthFt"] = Math.Round(w, 2),
                    ["hostHeightFt"] = Math.Round(h, 2),
                    ["hostLabel"] = kind == "pipe" ? "pipe " + line1
                                   : kind == "strut" ? "strut"
                                   : "duct " + line1
                };
            }
            catch
            {
                // A bad sample means the preview renders empty. Never let that
                // block the dialog from opening.
                return null;
            }
        }

        // First non-empty value among the named parameters, in order.
        private static string SampleParam(Element e, params string[] names)
        {
            // Names are tried in the order given, through FFParamCompat.GetFF. A missing or
            // throwing parameter just moves on to the next name, and null is returned when none
            // has text.
            foreach (var n in names)
            {
                try
                {
                    var p = FFParamCompat.GetFF(e, n);
                    if (p == null) continue;
                    // String parameters are read raw; other storage types use their display text
                    // with units.
                    string v = p.StorageType == StorageType.String
                        ? p.AsString() : p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the whole preset collection from the panel's list and saves it, replacing what
        /// was stored.
        /// </summary>
        private static JObject FabTagsSavePresets(JObject p)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));

            var cols = new FabTagPresetCollection();
            var presets = p["presets"] as JArray;
            // Checked before anything is built: one non-object entry rejects the whole save, so a
            // bad request never writes a partial file.
            if (presets == null || presets.Any(item => !(item is JObject)))
                return new JObject
                {
                    ["ok"] = false,
                    ["error"] = "Invalid presets. Your saved file was not changed."
                };

            if (presets != null)
                foreach (var item in presets.OfType<JObject>())
                    cols.Presets.Add(PresetFromJson(item));

            // A save failure is returned as an error message instead of being thrown to the
            // caller.
            try { cols.Save(); }
            catch (Exception ex)
            {
                return new JObject
                {
                    ["ok"] = false,
                    ["error"] = "Presets could not be saved: " + ex.Message
                };
            }

            // The count sent back is the number of presets actually saved.
            return new JObject { ["ok"] = true, ["count"] = cols.Presets.Count };
        }

        /// <summary>Cheap selection-count follow, no family walk.</summary>
        private static JObject FabTagsSelectionCount(UIDocument uidoc)
        {
            // Same fallbacks as the top of FabTagsLoad, but without reading services, families,
            // presets or the sample, so the panel can poll it often.
            int selN = 0;
            string viewName = "—";
            int viewScale = 0;
            try { selN = uidoc?.Selection?.GetElementIds()?.Count ?? 0; } catch { }
            try { viewName = uidoc?.ActiveView?.Name ?? "—"; } catch { }
            try { viewScale = uidoc?.ActiveView?.Scale ?? 0; } catch { }
            return new JObject
            {
                ["selectionCount"] = selN,
                ["selectionKey"] = FabTagSelectionKey(uidoc),
                ["activeViewName"] = viewName,
                ["activeViewScale"] = viewScale
            };
        }

        /// <summary>
        /// The key joins the document's hash code, the active view id and the selected element ids
        /// sorted ascending, such as "12345:678:101,205". Sorting makes it independent of selection
        /// order. Any exception, including a null uidoc, gives null.
        /// </summary>
        private static string FabTagSelectionKey(UIDocument uidoc)
        {
            try
            {
                var ids = uidoc.Selection.GetElementIds()
                    .Select(id => id.Value)
                    .OrderBy(id => id);
                return uidoc.Document.GetHashCode().ToString()
                    + ":" + uidoc.ActiveView.Id.Value
                    + ":" + string.Join(",", ids);
            }
            catch { return null; }
        }

        private static JObject FabTagsPreview(DBDocument doc, UIDocument uidoc, JObject preset)
        {
            // A dry run that counts what a preset would target; no tags are placed here.
            if (uidoc == null || doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active view." };

            int hits = 0;
            string warning = null;
            try
            {
                // A null preset skips the target branches and only sets the "select a preset"
                // warning.
                var fd = preset != null ? PresetFromJson(preset) : null;
                // Sleeve, equipment and plumbing-fixture presets count over the whole active view
                // and ignore the selection.
                if (fd != null && string.Equals(fd.Target, "Sleeves", StringComparison.OrdinalIgnoreCase))
                {
                    hits = ElementHelper.GetSleevesInView(doc, uidoc.ActiveView)?.Count ?? 0;
                }
                else if (fd != null && string.Equals(fd.Target, "Equipment", StringComparison.OrdinalIgnoreCase))
                {
                    hits = new FilteredElementCollector(doc, uidoc.ActiveView.Id)
                        .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                        .WhereElementIsNotElementType().GetElementCount();
                }
                else if (fd != null && string.Equals(fd.Target, "PlumbingFixtures", StringComparison.OrdinalIgnoreCase))
                {
                    hits = new FilteredElementCollector(doc, uidoc.ActiveView.Id)
                        .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                        .WhereElementIsNotElementType().GetElementCount();
                }
                else
                {
                    // Count eligible targets in the current selection.
                    var sel = uidoc.Selection?.GetElementIds()?.ToList()
                              ?? new System.Collections.Generic.List<ElementId>();
                    // Any other target counts only over the selection through the placement
                    // service's target computation, which also supplies any eligibility warning. A
                    // preset with an empty selection gives zero and no warning.
                    if (fd != null && sel.Count > 0)
                    {
                        var placement = new Services.FabTagPlacementService(doc);
                        hits = placement.ComputeTagTargets(sel, fd, out _, out _,
                            uidoc.ActiveView).Count;
                        warning = placement.EligibilityWarning;
                    }
                    else if (fd == null)
                        warning = "Select a preset to count eligible tag targets.";
                }
            }
            catch (Exception ex)
            {
                // On failure the selection key is still returned, so the panel can still match
                // this reply to its selection.
                return new JObject
                {
                    ["ok"] = false,
                    ["error"] = ex.Message,
                    ["selectionKey"] = FabTagSelectionKey(uidoc)
                };
            }

            // The fixed note is always added, after any warning, because this count is taken
            // before later checks can reduce it.
            return new JObject
            {
                ["ok"] = true,
                ["wouldTag"] = hits,
                ["selectionKey"] = FabTagSelectionKey(uidoc),
                ["warning"] = (string.IsNullOrEmpty(warning) ? "" : warning + " ")
                    + "Candidate count before existing-tag, visibility, family and layout checks."
            };
        }
    }
}
