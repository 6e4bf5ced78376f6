using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Places parametric openings and round wall sleeves through MEP piping.
    /// </summary>
    public partial class SleeveService
    {
        // ------------------------------------------------------------------
        //  v0.9.0 — Firestop submittal schedule
        // ------------------------------------------------------------------
        /// <summary>
        /// Builds (or refreshes) a Generic Model schedule exposing the sleeve Mark,
        /// FF_PenetrantOD, dims, FF_WallRating, FF_WallMaterial, Hilti product /
        /// assembly, and firestop notes.
        /// </summary>
        public ElementId CreateFirestopSchedule()
        {
            // Make sure FF_* parameters are bound so schedules can find them.
            try
            {
                // Binding runs in its own step before the schedule transaction, so a binding
                // failure cannot roll back the schedule.
                var pBind = new SpoolParameterService(_doc.Application, _doc);
                pBind.EnsureSpoolParametersBound();
            }
            catch { /* ignore — bindings may already exist */ }

            using (var tx = new Transaction(_doc, "FentaRel — Firestop Schedule"))
            {
                tx.Start();
                try
                {
                    // Find or create the "FentaRel — Firestop Submittal" schedule
                    var existing = new FilteredElementCollector(_doc)
                        .OfClass(typeof(ViewSchedule))
                        .Cast<ViewSchedule>()
                        .FirstOrDefault(v => string.Equals(v.Name, "FentaRel — Firestop Submittal", StringComparison.Ordinal));

                    // The schedule is found by its exact name, so renaming it in the model makes
                    // the next run create a second one.
                    var sched = existing ?? ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
                    sched.Name = "FentaRel — Firestop Submittal";

                    var def = sched.Definition;

                    // Remove any existing fields so we rebuild deterministically.
                    if (existing != null)
                    {
                        // Fields are removed from the last index down so that indices not yet
                        // visited stay valid as the count shrinks.
                        for (int i = def.GetFieldCount() - 1; i >= 0; i--)
                        {
                            try { def.RemoveField(def.GetField(i).FieldId); } catch { }
                        }
                    }

                    // Reference: Mark
                    AddScheduleField(def, BuiltInParameter.ALL_MODEL_MARK);
                    // Sleeve fields (shared params named FF_*)
                    AddSharedScheduleField(_doc, def, "FF_PenetrantOD");
                    AddSharedScheduleField(_doc, def, "FF_SleeveDiameter");
                    AddSharedScheduleField(_doc, def, "FF_SleeveWidth");
                    AddSharedScheduleField(_doc, def, "FF_SleeveHeight");
                    AddSharedScheduleField(_doc, def, "FF_AnnularSpace");
                    AddSharedScheduleField(_doc, def, "FF_WallRating");
                    AddSharedScheduleField(_doc, def, "FF_WallMaterial");
                    AddSharedScheduleField(_doc, def, "FF_HiltiProduct");
                    AddSharedScheduleField(_doc, def, "FF_HiltiAssembly");
                    AddSharedScheduleField(_doc, def, "FF_FirestopNotes");

                    tx.Commit();
                    return sched.Id;
                }
                catch
                {
                    // Any failure while building rolls back the whole change and returns an
                    // invalid id, rather than leaving a half-built schedule.
                    tx.RollBack();
                    return ElementId.InvalidElementId;
                }
            }
        }

        private static void AddScheduleField(ScheduleDefinition def, BuiltInParameter bip)
        {
            try
            {
                foreach (SchedulableField sf in def.GetSchedulableFields())
                {
                    // A built-in parameter's id value is its negative enum value, so comparing
                    // against the enum cast matches the built-in field.
                    if (sf.ParameterId.Value == (int)bip)
                    {
                        def.AddField(sf);
                        return;
                    }
                }
            }
            catch { /* ignore — schedules are best-effort */ }
        }

        private static void AddSharedScheduleField(Document doc, ScheduleDefinition def, string sharedParamName)
        {
            try
            {
                foreach (SchedulableField sf in def.GetSchedulableFields())
                {
                    string name = "";
                    // A field whose name cannot be read is compared as empty and so never matches.
                    try { name = sf.GetName(doc); } catch { }
                    // The match is ordinal and case-sensitive, so the FF_ name has to match
                    // exactly.
                    if (string.Equals(name, sharedParamName, StringComparison.Ordinal))
                    {
                        def.AddField(sf);
                        return;
                    }
                }
            }
            catch { /* ignore — schedules are best-effort */ }
        }

        // ------------------------------------------------------------------
        //  Helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// Returns the most appropriate Level for a sleeve instance.
        /// When preferZ=false, prefers an explicit MEP LevelId and otherwise the highest
        /// level at or below sleeveZ; when preferZ=true, the level whose elevation is
        /// closest to sleeveZ.
        /// </summary>
        private Level ResolveBestLevel(Element mep, double sleeveZ, bool preferZ = false)
        {
            // 1. Explicit MEP level id on the element
            if (!preferZ)
            {
                try
                {
                    // A missing or invalid level id on the MEP element falls through to the
                    // elevation search.
                    ElementId lid = mep?.LevelId ?? ElementId.InvalidElementId;
                    if (lid != null && lid != ElementId.InvalidElementId)
                    {
                        var lvl = _doc.GetElement(lid) as Level;
                        if (lvl != null) return lvl;
                    }
                }
                catch { }
            }

            // 2. Walk all levels, pick the one with highest elevation <= sleeveZ
            //    (or closest when preferZ=true)
            try
            {
                var levels = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.ProjectElevation)
                    .ToList();

                // A document with no levels gives null, which callers must handle.
                if (levels.Count == 0) return null;

                if (preferZ)
                {
                    // Pick level with minimum distance to sleeveZ
                    Level closest = levels[0];
                    double minDist = Math.Abs(closest.ProjectElevation - sleeveZ);
                    foreach (var l in levels)
                    {
                        double d = Math.Abs(l.ProjectElevation - sleeveZ);
                        // With a strict less-than, ties go to the lower level because the list is
                        // sorted ascending.
                        if (d < minDist) { minDist = d; closest = l; }
                    }
                    return closest;
                }
                else
                {
                    // Pick highest level at or below sleeveZ; fall back to lowest level
                    Level chosen = levels[0];
                    foreach (var l in levels)
                    {
                        // The 0.01 ft tolerance lets a sleeve sitting right at a level's elevation
                        // still resolve to that level despite rounding.
                        if (l.ProjectElevation <= sleeveZ + 0.01)
                            chosen = l;
                        else
                            break;
                    }
                    return chosen;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Rotates a sleeve to align its bore with a wall's outward
        /// normal — but ONLY in XY (the Z rotation), so the sleeve is not
        /// tilted in Z.
        ///
        /// The bore axis is determined at runtime because the underlying family
        /// may point geometric Y at the pipe. Only sleeves whose bore axis is found
        /// along local Z rotate about world X first; ordinary sleeves keep
        /// the legacy world Z rotation.
        /// </summary>
        private void RotateSleeveToWall(Autodesk.Revit.DB.FamilyInstance sleeve,
                                         WallEntry entry,
                                         Autodesk.Revit.DB.XYZ center)
        {
            if (sleeve == null || entry?.Wall == null) return;

            var normalWorld = WallNormalWorld(entry, center);
            if (normalWorld == null || normalWorld.GetLength() < 1e-9) return;

            // Swapping the components turns the normal 90 degrees in plan: a wall facing +X gives
            // (0,-1,0), so the angle below is measured from the sleeve's default orientation to
            // that rotated direction; Z is dropped so the sleeve is never tilted.
            Autodesk.Revit.DB.XYZ wallNormalXY
                = new Autodesk.Revit.DB.XYZ(normalWorld.Y, -normalWorld.X, 0);

            if (wallNormalXY.GetLength() < 1e-6) return;     // wall is horizontal — shouldn't happen for stud walls
            wallNormalXY = wallNormalXY.Normalize();

            // Sleeves whose bore runs along local Z are first turned a quarter turn about world X
            // so the bore lies in plan; only after that can the Z rotation below line it up with
            // the wall.
            if (BoreAxisIsAlongLocalZ(sleeve))
            {
                try
                {
                    var rotAxis = Autodesk.Revit.DB.Line.CreateBound(center, center + Autodesk.Revit.DB.XYZ.BasisX);
                    Autodesk.Revit.DB.ElementTransformUtils.RotateElement(_doc, sleeve.Id, rotAxis, Math.PI / 2.0);
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    // A failed regeneration is rethrown so the caller's transaction sees it; any
                    // other rotation failure leaves the sleeve as it is.
                    throw;
                }
                catch { }
            }

            double theta = Math.Atan2(wallNormalXY.Y, wallNormalXY.X);
            // An angle within 1e-6 of zero needs no rotation, which also avoids a no-op call into
            // RotateElement.
            if (Math.Abs(theta) < 1e-6) return;

            try
            {
                var rotAxis = Autodesk.Revit.DB.Line.CreateBound(center, center + Autodesk.Revit.DB.XYZ.BasisZ);
                Autodesk.Revit.DB.ElementTransformUtils.RotateElement(_doc, sleeve.Id, rotAxis, theta);
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch { /* in-model sleeve did not accept the rotation */ }
        }

        private static bool BoreAxisIsAlongLocalZ(Autodesk.Revit.DB.FamilyInstance sleeve)
        {
            try
            {
                // Prefer the user-visible geometry; fall back to the symbol's
                // bounding box when no bore axis can be read from it.
                Autodesk.Revit.DB.BoundingBoxXYZ visibleBB;
                Autodesk.Revit.DB.XYZ boreAxis;
                if (TryGetVisibleSleeveSolidBounds(sleeve, out visibleBB, out boreAxis) && boreAxis != null)
                    return Math.Abs(boreAxis.DotProduct(Autodesk.Revit.DB.XYZ.BasisZ)) > 0.999;

                var bb = sleeve?.Symbol?.get_BoundingBox(null);
                if (bb == null) return false;
                double dx = Math.Abs(bb.Max.X - bb.Min.X);
                double dy = Math.Abs(bb.Max.Y - bb.Min.Y);
                double dz = Math.Abs(bb.Max.Z - bb.Min.Z);
                // Fallback test when no bore axis came from the geometry: the symbol box is
                // thinner in Z than in both X and Y. For example, a 4 x 4 x 1 box counts as
                // bore-along-Z, and a cube does not.
                return dz < dy - 1e-6 && dz < dx - 1e-6;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch { return false; }
        }

        private static bool TryGetVisibleSleeveSolidBounds(
            Autodesk.Revit.DB.Element sleeve,
            out Autodesk.Revit.DB.BoundingBoxXYZ bounds,
            out Autodesk.Revit.DB.XYZ boreAxis)
        {
            bounds = null;
            boreAxis = null;
            if (sleeve == null) return false;

            Autodesk.Revit.DB.XYZ min = null;
            Autodesk.Revit.DB.XYZ max = null;
            var capNormals = new List<Autodesk.Revit.DB.XYZ>();

            void AddPoint(Autodesk.Revit.DB.XYZ point)
            {
                min = min == null
                    ? point
                    : new Autodesk.Revit.DB.XYZ(
                        Math.Min(min.X, point.X),
                        Math.Min(min.Y, point.Y),
                        Math.Min(min.Z, point.Z));
                max = max == null
                    ? point
                    : new Autodesk.Revit.DB.XYZ(
                        Math.Max(max.X, point.X),
                        Math.Max(max.Y, point.Y),
                        Math.Max(max.Z, point.Z));
            }

            void Visit(Autodesk.Revit.DB.GeometryElement geometry)
            {
                if (geometry == null) return;
                foreach (Autodesk.Revit.DB.GeometryObject obj in geometry)
                {
                    var instance = obj as Autodesk.Revit.DB.GeometryInstance;
                    if (instance != null)
                    {
                        // Nested family geometry is read in world placement so that all vertices
                        // and normals share one frame.
                        Visit(instance.GetInstanceGeometry());
                        continue;
                    }

                    var solid = obj as Autodesk.Revit.DB.Solid;
                    // Empty or zero-volume solids are skipped so that stray construction geometry
                    // cannot widen the bounds or add cap normals.
                    if (solid == null || solid.Faces.Size == 0 || Math.Abs(solid.Volume) <= 1e-9) continue;

                    foreach (Autodesk.Revit.DB.Face face in solid.Faces)
                    {
                        var mesh = face.Triangulate();
                        if (mesh != null)
                        {
                            foreach (Autodesk.Revit.DB.XYZ vertex in mesh.Vertices)
                                AddPoint(vertex);
                        }

                        var planar = face as Autodesk.Revit.DB.PlanarFace;
                        // Only planar faces with more than one edge loop are kept as caps, because
                        // an end face with a hole through it has an outer and an inner loop; a
                        // solid end face has one loop and is ignored.
                        if (planar != null && planar.EdgeLoops.Size > 1 && planar.FaceNormal.GetLength() > 1e-9)
                            capNormals.Add(planar.FaceNormal.Normalize());
                    }
                }
            }

            try
            {
                Visit(sleeve.get_Geometry(new Autodesk.Revit.DB.Options
                {
                    DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = false
                }));
                if (min == null || max == null) return false;
                bounds = new Autodesk.Revit.DB.BoundingBoxXYZ { Min = min, Max = max };
                // A pipeable sleeve is a cylinder/flat solid whose two end
                // caps face opposite directions. That unit vector is the bore
                // axis.
                for (int i = 0; i < capNormals.Count && boreAxis == null; i++)
                {
                    for (int j = i + 1; j < capNormals.Count; j++)
                    {
                        // Two caps count as opposite ends when their normals point nearly opposite
                        // (dot below -0.999). The first such pair found sets the bore axis, and
                        // its sign is not significant.
                        if (capNormals[i].DotProduct(capNormals[j]) < -0.999)
                        {
                            boreAxis = capNormals[i];
                            break;
                        }
                    }
                }
                // This returns true whenever any vertex was found, even if no bore axis was;
                // callers must check boreAxis for null.
                return true;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch
            {
                bounds = null;
                boreAxis = null;
                return false;
            }
        }

        /// <summary>
        /// Writes a value into the FF_ parameter of <paramref name="elem"/> when it is
        /// a writable double parameter.
        /// </summary>
        private static void SetParam(Autodesk.Revit.DB.Element elem, string paramName, double value)
        {
            var p = FFParamCompat.GetFF(elem, paramName);
            if (p != null && !p.IsReadOnly && p.StorageType == Autodesk.Revit.DB.StorageType.Double)
                p.Set(value);
        }

        private static void SetRoundWallFamilyDriver(Autodesk.Revit.DB.Element sleeve, string name, double value)
        {
            var fi = sleeve as Autodesk.Revit.DB.FamilyInstance;
            // This is a silent no-op for anything other than the round wall family, so callers can
            // use it on every sleeve.
            if (fi == null || !string.Equals(
                fi.Symbol.Family.Name, WallRoundFamilyName, StringComparison.OrdinalIgnoreCase))
                return;

            var candidates = sleeve.GetParameters(name)
                .Where(p => !p.IsShared &&
                            !p.IsReadOnly &&
                            p.StorageType == Autodesk.Revit.DB.StorageType.Double &&
                            p.Definition.GetDataType().NameEquals(Autodesk.Revit.DB.SpecTypeId.Length) &&
                            !sleeve.Document.ParameterBindings.Contains(p.Definition))
                .ToList();
            // This demands exactly one matching parameter. None, or several of the same name, is
            // treated as a broken family and throws rather than guessing which one drives the
            // size; a value of zero or less is rejected the same way.
            if (candidates.Count != 1 || value <= 0)
                throw new InvalidOperationException(
                    "The repaired round wall family must expose one positive family-internal \"" + name + "\" dimension.");
            candidates[0].Set(value);
        }

        // ------------------------------------------------------------------
        //  v1.0 sleeve size-tag placement strategy
        // ------------------------------------------------------------------
        /// <summary>
        /// Tags the placed sleeves in the view, choosing the round or rectangular
        /// sleeve tag type per sleeve, and collects layout warnings into
        /// LastTagWarning.
        /// </summary>
        public int TagPlacedSleeves(View view, IList<ElementId> sleeveIds)
        {
            LastTagWarning = "";
            if (view == null || sleeveIds == null || sleeveIds.Count == 0) return 0;

            var sleeves = sleeveIds.Select(id => _doc.GetElement(id))
                                   .Where(e => e != null).ToList();
            if (sleeves.Count == 0) return 0;

            try
            {
                // Two tag types, chosen by sleeve geometry — NOT a single tag with a
                // descriptor fallback chain: Revit Fitting Size parameters are
                // single-valued strings, so a round and a rect sleeve label
                // cannot both ride one tag.
                var roundTag = EnsureSleeveTagSymbol(roundKind: true);
                // If either tag family is missing, both kinds share the one that exists; if
                // neither exists, the ids are null and the placement service picks its own type.
                var rectTag  = EnsureSleeveTagSymbol(roundKind: false) ?? roundTag;
                if (roundTag == null) roundTag = rectTag;

                var placement = new TagPlacementService(_doc, view);
                int tagged = 0;
                var warnings = new List<string>();
                var roundSleeves = sleeves.Where(IsRoundSleeveElement).ToList();
                var rectSleeves  = sleeves.Where(e => !IsRoundSleeveElement(e)).ToList();

                if (roundSleeves.Count > 0)
                {
                    tagged += placement.TagElements(roundSleeves, new TagFabSettings
                    {
                        AutoDedupClusters = true,
                        AddLeaders        = true,
                        PreferredTagTypeId = roundTag?.Id
                    });
                    if (!string.IsNullOrEmpty(placement.LastLayoutResult?.Warning))
                        warnings.Add(placement.LastLayoutResult.Warning);
                }
                if (rectSleeves.Count > 0)
                {
                    tagged += placement.TagElements(rectSleeves, new TagFabSettings
                    {
                        AutoDedupClusters = true,
                        AddLeaders        = true,
                        PreferredTagTypeId = rectTag?.Id
                    });
                    string w = placement.LastLayoutResult?.Warning;
                    // Duplicate warnings from the two passes are reported only once.
                    if (!string.IsNullOrEmpty(w) && !warnings.Contains(w)) warnings.Add(w);
                }
                LastTagWarning = string.Join(" ", warnings);
                return tagged;
            }
            catch { return 0; }
        }

        /// <summary>
        /// True for round sleeves — the in-model family (FF_SleeveWidth = 0) or
        /// any element without a positive FF_SleeveWidth (e.g. DirectShape) —
        /// so the tag / dim passes pick the correct tag type and dim rules.
        /// </summary>
        public bool IsRoundSleeveElement(Element sleeve)
        {
            var fi = sleeve as FamilyInstance;
            if (fi != null) return IsRoundSleeveInstance(fi);
            try
            {
                var wp = sleeve != null ? FFParamCompat.GetFF(sleeve, "FF_SleeveWidth") : null;
                // A positive width means rectangular; a missing, unset or zero width means round.
                if (wp != null && wp.HasValue && wp.AsDouble() > 1e-6) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Finds the sleeve tag symbol by family name, loading the family from the
        /// add-in's folders when it is not yet in the project.
        /// </summary>
        /// <param name="roundKind">
        /// True → the ROUND tag family ("FentaRel_PipeSleeveTag"). False → the
        /// RECTANGULAR tag family ("FF_DuctSleeveTag" or "FentaRel_DuctSleeveTag").
        /// </param>
        internal FamilySymbol EnsureSleeveTagSymbol(bool roundKind)
        {
            var names = roundKind
                ? new[] { "FentaRel_PipeSleeveTag" }
                : new[] { "FF_DuctSleeveTag", "FentaRel_DuctSleeveTag" };

            FamilySymbol Scan()
            {
                foreach (var f in new FilteredElementCollector(_doc)
                                     .OfClass(typeof(Family)).Cast<Family>())
                {
                    if (!names.Any(n => string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // The first symbol with a non-blank name is taken, so which type gets used
                    // depends on collector order.
                    var sid = f.GetFamilySymbolIds().Select(id => _doc.GetElement(id))
                        .OfType<FamilySymbol>().FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Name));
                    if (sid != null) return sid;
                }
                // Never fall back to a symbol of any other family.
                return null;
            }

            var sym = Scan();
            if (sym == null)
            {
                try
                {
                    // Versioned path first, then the user data folder, then the
                    // base folder; the first copy that loads ends the search.
                    var asmDir = System.IO.Path.GetDirectoryName(
                        System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
                    string ver = _doc.Application.VersionNumber ?? "";
                    foreach (var name in names)
                    {
                        string fileName = name + ".rfa";
                        var candidates = new[]
                        {
                            System.IO.Path.Combine(asmDir, "Families", "Sleeves", "Tags", "R" + ver, fileName),
                            System.IO.Path.Combine(App.UserDataDir, "Families", "Sleeves", "Tags", fileName),
                            System.IO.Path.Combine(asmDir, "Families", "Sleeves", "Tags", fileName),
                        };
                        bool loaded = false;
                        foreach (var path in candidates)
                        {
                            if (!System.IO.File.Exists(path)) continue;
                            // Version-sniff first (see StandardFamilyResolver):
                            // a mixed Families\Sleeves\Tags folder must not feed
                            // us the wrong host's copy.
                            if (!FentaRel.Helpers.ElementHelper.RfaLoadableIn(path, _doc)) continue;
                            try
                            {
                                Family fam;
                                if (_doc.LoadFamily(path, out fam) && fam != null) { loaded = true; break; }
                            }
                            catch { }
                        }
                        // The first file that loads successfully stops the search across all
                        // candidate names, so later names are never tried.
                        if (loaded) break;
                    }
                }
                catch { }
                // The model is rescanned rather than using the loaded family directly, so the same
                // name and symbol rules apply to the result.
                sym = Scan();
            }
            if (sym != null && !sym.IsActive)
            {
                // Symbols must be active before tags can be placed with them.
                try { sym.Activate(); } catch { }
            }
            return sym;
        }

        /// <summary>
        /// Last dims pass summary — non-null explains a zero-created result.
        /// </summary>
        public string LastDimNote { get; private set; }

        /// <summary>
        /// Entry point for the Dim Fab command: collects every sleeve instance visible
        /// in the given plan view and runs the standard sleeve→nearest-grid (or
        /// sleeve→nearest-stud-wall) dim pass.
        /// </summary>
        public int DimensionSleevesInView(Autodesk.Revit.DB.View view, string refKind,
                                          bool includeWallSleeves, bool includeFloorSleeves,
                                          IList<ElementId> restrictTo = null)
        {
            LastDimNote = null;
            if (view == null)
            {
                LastDimNote = "no dims - no active view";
                return 0;
            }
            if (!includeWallSleeves && !includeFloorSleeves)
            {
                LastDimNote = "no dims - neither wall nor floor sleeves were selected";
                return 0;
            }

            List<ElementId> candidates;
            try
            {
                // v1.0.21: Dim Fab's scope selector — restrict to the user's
                // current selection; empty/null selection keeps the whole view.
                var picked = restrictTo != null && restrictTo.Count > 0
                    ? new HashSet<ElementId>(restrictTo) : null;
                candidates = ElementHelper.GetSleeveElementsInView(_doc, view)
                    .Where(e => picked == null || picked.Contains(e.Id))
                    .Where(e => IsFloorSleeveElement(e) ? includeFloorSleeves
                                                        : includeWallSleeves)
                    .Select(e => e.Id)
                    .ToList();
            }
            catch (Exception ex)
            {
                LastDimNote = "no dims - could not collect sleeves: " + ex.Message;
                return 0;
            }
            if (candidates.Count == 0)
            {
                // The note names the selection only when one was given, so the user can tell a
                // scope problem from an empty view.
                LastDimNote = restrictTo != null && restrictTo.Count > 0
                    ? "no dims - nothing in the selection is a sleeve of the chosen kind"
                    : "no dims - no matching sleeves visible in this view";
                return 0;
            }
            return DimensionPlacedSleeves(view, candidates, refKind);
        }

        /// <summary>
        /// True when the sleeve's bore runs vertically (a floor sleeve); falls back to
        /// the floor marker in its comments, then the host element, when no bore axis can be read
        /// from the geometry.
        /// </summary>
        private static bool IsFloorSleeveElement(Element sleeve)
        {
            BoundingBoxXYZ bb;
            XYZ axis;
            if (TryGetVisibleSleeveSolidBounds(sleeve, out bb, out axis) && axis != null)
                return Math.Abs(axis.Z) > 0.999;
            return FloorMarked(CommentsOf(sleeve)) || (sleeve as FamilyInstance)?.Host is Floor;
        }

        /// <summary>
        /// Dimensions every sleeve in <paramref name="sleeveIds"/> in
        /// <paramref name="view"/> to a grid or a wall, depending on
        /// <paramref name="refKind"/>.
        ///   "none"           → no-op
        ///   "grids"/"grid"   → nearest grid visible in the view
        ///   any other value  → nearest eligible wall in the view or in linked
        ///                      models within the linked-wall scope.
        /// </summary>
        public int DimensionPlacedSleeves(
            Autodesk.Revit.DB.View        view,
            IList<Autodesk.Revit.DB.ElementId> sleeveIds,
            string                          refKind)
        {
            int noPoint = 0;
            LastDimNote = null;
            if (view == null || sleeveIds == null || sleeveIds.Count == 0) return 0;
            if (string.IsNullOrEmpty(refKind) || refKind.Equals("none", StringComparison.OrdinalIgnoreCase)) return 0;
            DiagLog($"DIM START: view=\"{view.Name}\" type={view.GetType().Name} " +
                    $"refKind={refKind} sleeves={sleeveIds.Count} style=" +
                    (UseDirectShapeSleeves ? "directshape" : "family"));
            // v0.9.9: Same plan/section guard as Piping Hanger.
            if (!(view is Autodesk.Revit.DB.ViewPlan) &&
                !(view is Autodesk.Revit.DB.ViewSection))
            {
                // Only plan and section views pass this check; any other kind gets an explanation
                // instead of a dimension attempt.
                LastDimNote = $"no dims — {view.GetType().Name} \"{view.Name}\" cannot "
                            + "host dimensions (use a plan or section)";
                DiagLog("DIM ABORT: " + LastDimNote);
                return 0;
            }
            // Regenerating first makes sure the geometry and references of sleeves placed earlier
            // in the same transaction are current before points and references are read.
            try { _doc.Regenerate(); } catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; } catch { }

            bool useGrids = refKind.Equals("grids", StringComparison.OrdinalIgnoreCase)
                         || refKind.Equals("grid",  StringComparison.OrdinalIgnoreCase);

            var grids = new FilteredElementCollector(_doc, view.Id)
                .OfClass(typeof(Grid))
                .Cast<Grid>()
                .Where(g => g.Curve is Autodesk.Revit.DB.Line)
                .ToList();

            // Eligible straight walls in the view, plus walls from linked models
            // within the linked-wall scope (transformed into host coordinates).
            var walls = new List<DimWallEntry>();
            foreach (var w in new FilteredElementCollector(_doc, view.Id)
                                   .OfClass(typeof(Wall))
                                   .Cast<Wall>()
                                   .Where(IsStudWall)
                                   .Where(w => w.Location is Autodesk.Revit.DB.LocationCurve lc
                                               && lc.Curve is Autodesk.Revit.DB.Line))
            {
                walls.Add(new DimWallEntry
                {
                    Wall         = w,
                    LinkInstance = null,
                    WorldLine    = (Autodesk.Revit.DB.Line)((Autodesk.Revit.DB.LocationCurve)w.Location).Curve
                });
            }
            string linkedScope = EffectiveLinkScope(_settings.LinkedWallScope);
            if (!linkedScope.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                // An empty scope means every loaded link; any other value is matched against the
                // link document's title, ignoring case.
                bool allLinks = linkedScope.Length == 0;
                foreach (var rli in new FilteredElementCollector(_doc, view.Id)
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    Document ld = null;
                    try { ld = rli.GetLinkDocument(); } catch { }
                    // Links that are unloaded or unreadable return no document and are skipped.
                    if (ld == null) continue;
                    if (!allLinks &&
                        !string.Equals(ld.Title ?? "", linkedScope, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Link walls are moved into host coordinates so distances to host sleeves
                    // compare in one frame.
                    Transform T = rli.GetTotalTransform() ?? Transform.Identity;
                    foreach (var w in new FilteredElementCollector(ld)
                                       .OfClass(typeof(Wall)).Cast<Wall>()
                                       .Where(IsStudWall)
                                       .Where(w => w.Location is Autodesk.Revit.DB.LocationCurve lc
                                                   && lc.Curve is Autodesk.Revit.DB.Line))
                    {
                        var linkLine = (Autodesk.Revit.DB.Line)((Autodesk.Revit.DB.LocationCurve)w.Location).Curve;
                        Autodesk.Revit.DB.Line world;
                        try { world = (Autodesk.Revit.DB.Line)linkLine.CreateTransformed(T); }
                        catch { continue; }
                        walls.Add(new DimWallEntry { Wall = w, LinkInstance = rli, WorldLine = world });
                    }
                }
            }

            int dimmed = 0;
            int processed = 0;
            foreach (var sid in sleeveIds)
            {
                processed++;
                // Progress is reported every 25 sleeves to keep UI updates infrequent on large
                // runs.
                if (processed % 25 == 0)
                    FentaRel.UI.FentaRelPane.ReportProgress(
                        96, $"Dimensions {processed}/{sleeveIds.Count}…", "");
                var sleeve = _doc.GetElement(sid);
                if (sleeve == null) continue;
                XYZ c = ElementHelper.GetSleevePoint(sleeve);
                if (c == null)
                {
                    noPoint++;
                    DiagLog($"   DIM: sleeve {sleeve.Id} has no usable point — skipped");
                    continue;
                }

                try
                {
                    bool ok = useGrids
                        ? TryDimSleeveToNearestGrid (view, sleeve, c, grids)
                        : TryDimSleeveToNearestStudWall (view, sleeve, c, walls);
                    if (ok) dimmed++;
                }
                catch (Exception ex)
                {
                    DiagLog($"   DIM: sleeve {sleeve.Id} THREW " +
                            $"{ex.GetType().Name}: {ex.Message}");
                }
            }
            DiagLog($"DIM DONE: created={dimmed}/{sleeveIds.Count} " +
                    $"noPoint={noPoint} grids={grids.Count} walls={walls.Count}");
            if (dimmed == 0)
            {
                // Give the click an answer instead of a silent nothing (v0.9.9).
                if (useGrids && grids.Count == 0)
                    LastDimNote = "no dims — no grids visible in this view";
                else if (!useGrids && walls.Count == 0)
                    LastDimNote = "no dims — no eligible walls found (host or links)";
                else if (noPoint >= sleeveIds.Count)
                    LastDimNote = "no dims — sleeves had no usable reference point";
                else LastDimNote = "no dims — Revit rejected every reference pair "
                                 + "(see hanger/sleeve trace log)";
                DiagLog("DIM: " + LastDimNote);
            }
            return dimmed;
        }

        /// <summary>
        /// True for walls worth dimming a sleeve to — stud/partition/GWB, concrete,
        /// tilt-up, precast, CMU, masonry, brick, panel, and TF-coded framing types.
        /// Legacy name retained for call sites.
        /// </summary>
        private static bool IsStudWall(Wall w)
        {
            try
            {
                // The match is on lowercase substrings of the type name only, so renaming a type
                // changes whether its walls are eligible.
                string name = (w.WallType?.Name ?? "").ToLowerInvariant();
                if (string.IsNullOrEmpty(name)) return false;
                if (name.Contains("stud") || name.Contains("partition") ||
                    name.Contains("gwb")  || name.Contains("metal frame"))
                    return true;
                if (name.Contains("tilt") || name.Contains("precast") || name.Contains("cmu")
                 || name.Contains("concrete") || name.Contains("masonry") || name.Contains("brick")
                 || name.Contains("panel"))
                    return true;
                // "TF360", "TF360-F1", etc. — Canadian framing convention name
                if (System.Text.RegularExpressions.Regex.IsMatch(name, @"\btf\d|\btf-|\btf\b"))
                    return true;
                return false;
            }
            catch { return false; }
        }
    }
}
