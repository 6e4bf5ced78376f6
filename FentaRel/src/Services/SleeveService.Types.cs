/*
 * Manages the DirectShapeType elements that stand for sleeve sizes. It writes a spec's dimensions
 * and status onto a type, reads user edits back into a SleeveTypeSpec, and builds specs from type
 * or instance parameters. A per-document cache maps spec keys to auto-created types so equal specs
 * share one type: FindOrCreateAutoType fills the cache through EnsureTypeCache, then reuses or
 * creates a type and records it in _autoTypes, _typeNames and _createdTypes. Other helpers decide
 * a sleeve's kind from its comments text, check worksharing ownership before edits, recover a
 * sleeve's axis and frame from its solid, and compute the opening an MEP element needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services.Sleeves;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>
        /// Writes a length in feet to the type parameter found by guid, skipping missing, read-only
        /// or non-double parameters. A null value means no value: an empty or zero parameter is
        /// left alone, otherwise ClearValue is tried and, if it returns false or throws, 0.0 is
        /// written instead. A non-null value is written only when it differs from the stored one by
        /// more than 1e-9, so unchanged types get no write.
        /// </summary>
        private static void SetTypeLength(Element type, Guid guid, double? valueFt)
        {
            Parameter p = type.get_Parameter(guid);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return;
            if (valueFt == null)
            {
                if (!p.HasValue || p.AsDouble() == 0.0) return;
                try { if (p.ClearValue()) return; }
                catch { }
                p.Set(0.0);
                return;
            }
            if (!p.HasValue || System.Math.Abs(p.AsDouble() - valueFt.Value) > 1e-9)
                p.Set(valueFt.Value);
        }

        /// <summary>
        /// Null and empty text compare equal, so no write happens when they already match. A type
        /// held by another user or changed in central gets a log line instead of a write, and every
        /// exception is swallowed so a status write never aborts the caller.
        /// </summary>
        internal static void SetTypeStatus(Element type, string text)
        {
            try
            {
                Parameter p = type?.get_Parameter(SpoolParameterService.SleeveGeometryStatusGuid);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                    return;
                if ((p.AsString() ?? "") == (text ?? "")) return;
                string owner = TypeOwnershipProblem(type);
                if (owner != null) { DiagLog("Status not written. " + owner + " Status: " + text); return; }
                p.Set(text ?? "");
            }
            catch { }
        }

        /// <summary>
        /// Returns null for documents that are not workshared and when the worksharing queries
        /// throw. Otherwise returns a user-facing message when another user has the type checked
        /// out, or when central has updated or deleted it.
        /// </summary>
        private static string TypeOwnershipProblem(Element type)
        {
            Document doc = type?.Document;
            if (doc == null || !doc.IsWorkshared) return null;
            try
            {
                if (WorksharingUtils.GetCheckoutStatus(doc, type.Id)
                    == CheckoutStatus.OwnedByOtherUser)
                    return "Type '" + type.Name + "' is being edited by another user. "
                        + "Try again after they sync.";
                ModelUpdatesStatus s = WorksharingUtils.GetModelUpdatesStatus(doc, type.Id);
                if (s == ModelUpdatesStatus.DeletedInCentral || s == ModelUpdatesStatus.UpdatedInCentral)
                    return "Type '" + type.Name + "' changed in the central model. "
                        + "Reload Latest, then try again.";
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Writes text only when the parameter is empty or still equals ownedBefore, the value this
        /// code wrote last time; any other text counts as the user's own and is kept. With
        /// ownedBefore null, only an empty parameter is filled. Example: an earlier size line S1
        /// was written, the spec now gives S2; the current S1 matches ownedBefore and becomes S2,
        /// while hand-typed text stays.
        /// </summary>
        private static void SetOwnedText(Element e, BuiltInParameter bip,
            string value, string ownedBefore)
        {
            try
            {
                Parameter p = e.get_Parameter(bip);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return;
                string cur = p.AsString() ?? "";
                if (cur == value) return;
                if (cur.Length == 0 || (ownedBefore != null && cur == ownedBefore)) p.Set(value);
            }
            catch { }
        }

        /// <summary>
        /// A round spec clears width and height and sets diameter, a rectangular one clears
        /// diameter and sets both sides, and length is always written. The description uses the
        /// size line of before as the owned value, so text written for the previous spec is
        /// replaced; with before null the spec's own line is used, which only fills an empty
        /// description.
        /// </summary>
        private static void WriteTypeParameters(DirectShapeType type, SleeveTypeSpec spec, string status,
                                                SleeveTypeSpec before = null)
        {
            SetTypeLength(type, SpoolParameterService.SleeveTypeWidthGuid, spec.Round ? (double?)null : spec.WidthFt);
            SetTypeLength(type, SpoolParameterService.SleeveTypeHeightGuid, spec.Round ? (double?)null : spec.HeightFt);
            SetTypeLength(type, SpoolParameterService.SleeveTypeDiameterGuid, spec.Round ? spec.DiameterFt : (double?)null);
            SetTypeLength(type, SpoolParameterService.SleeveTypeLengthGuid, spec.LengthFt);
            SetTypeStatus(type, status);
            SetOwnedText(type, BuiltInParameter.ALL_MODEL_MANUFACTURER, "FentaRel", null);
            SetOwnedText(type, BuiltInParameter.ALL_MODEL_MODEL, SleeveTypeRules.Model(spec), null);
            SetOwnedText(type, BuiltInParameter.ALL_MODEL_DESCRIPTION, SleeveTypeRules.SizeLine(spec, false),
                SleeveTypeRules.SizeLine(before ?? spec, false));
        }

        /// <summary>
        /// Rebuilds a spec from the values the user left on the type while keeping Kind, Round and
        /// Fire from the accepted spec, so a parameter edit cannot switch shape. Missing values
        /// become 0.0, and dimensions that belong to the other shape are dropped. anyValue reports
        /// whether any of the four parameters had a value; shapeProblem is set when a dimension of
        /// the other shape is positive.
        /// </summary>
        private static SleeveTypeSpec ReadTypeParameters(DirectShapeType type, SleeveTypeSpec accepted, out string shapeProblem, out bool anyValue)
        {
            double? diameterFt = ReadTypeLength(type, SpoolParameterService.SleeveTypeDiameterGuid);
            double? widthFt = ReadTypeLength(type, SpoolParameterService.SleeveTypeWidthGuid);
            double? heightFt = ReadTypeLength(type, SpoolParameterService.SleeveTypeHeightGuid);
            double? lengthFt = ReadTypeLength(type, SpoolParameterService.SleeveTypeLengthGuid);
            anyValue = diameterFt.HasValue || widthFt.HasValue || heightFt.HasValue || lengthFt.HasValue;
            shapeProblem = null;
            if (accepted.Round && (widthFt.GetValueOrDefault() > 0.0 || heightFt.GetValueOrDefault() > 0.0))
                shapeProblem = "This is a round sleeve type. Change the diameter only.";
            if (!accepted.Round && diameterFt.GetValueOrDefault() > 0.0)
                shapeProblem = "This is a rectangular sleeve type. Change the width and height only.";
            return new SleeveTypeSpec
            {
                Kind = accepted.Kind,
                Round = accepted.Round,
                DiameterFt = accepted.Round ? diameterFt.GetValueOrDefault() : 0.0,
                WidthFt = accepted.Round ? 0.0 : widthFt.GetValueOrDefault(),
                HeightFt = accepted.Round ? 0.0 : heightFt.GetValueOrDefault(),
                LengthFt = lengthFt.GetValueOrDefault(),
                Fire = accepted.Fire
            };
        }

        /// <summary>
        /// A type is round only when diameter is positive and width and height are both zero or
        /// less; otherwise both sides must be positive or null is returned. Example: diameter 0.5,
        /// width 1, height 0 gives not round, height not positive, so null. A spec that CheckSize
        /// reports a problem for also gives null.
        /// </summary>
        private static SleeveTypeSpec SpecFromTypeParameters(DirectShapeType type, SleeveTypeKind kind)
        {
            double diameterFt = ReadTypeLength(type, SpoolParameterService.SleeveTypeDiameterGuid).GetValueOrDefault();
            double widthFt = ReadTypeLength(type, SpoolParameterService.SleeveTypeWidthGuid).GetValueOrDefault();
            double heightFt = ReadTypeLength(type, SpoolParameterService.SleeveTypeHeightGuid).GetValueOrDefault();
            double lengthFt = ReadTypeLength(type, SpoolParameterService.SleeveTypeLengthGuid).GetValueOrDefault();
            bool round = diameterFt > 0.0 && widthFt <= 0.0 && heightFt <= 0.0;
            if (!round && (widthFt <= 0.0 || heightFt <= 0.0))
                return null;
            SleeveTypeSpec spec = new SleeveTypeSpec
            {
                Kind = kind,
                Round = round,
                DiameterFt = round ? diameterFt : 0.0,
                WidthFt = round ? 0.0 : widthFt,
                HeightFt = round ? 0.0 : heightFt,
                LengthFt = lengthFt
            };
            return FentaRel.Services.Sleeves.SleeveTypeRules.CheckSize(spec) == null ? spec : null;
        }

        /// <summary>
        /// Unlike SpecFromTypeParameters, one missing rectangular side is enough to make the spec
        /// round. Example: d 0.5, w 1, h 0 gives a round spec with diameter 0.5; d 0, w 1, h 1
        /// gives a rectangle. A length of zero or less gives null, and Fire is left for the caller
        /// to set.
        /// </summary>
        private static SleeveTypeSpec SpecFromDims(SleeveTypeKind kind, double d, double w,
                                                   double h, double l)
        {
            bool round = d > 0.0 && (w <= 0.0 || h <= 0.0);
            if (!round && (w <= 0.0 || h <= 0.0)) return null;
            if (l <= 0.0) return null;
            return new SleeveTypeSpec
            {
                Kind = kind,
                Round = round,
                DiameterFt = round ? d : 0.0,
                WidthFt = round ? 0.0 : w,
                HeightFt = round ? 0.0 : h,
                LengthFt = l
            };
        }

        private static SleeveTypeSpec SpecFromInstance(Element ds, SleeveTypeKind kind)
        {
            var spec = SpecFromDims(kind, ReadFt(ds, "FF_SleeveDiameter"),
                ReadFt(ds, "FF_SleeveWidth"), ReadFt(ds, "FF_SleeveHeight"),
                ReadFt(ds, "FF_SleeveLength"));
            // Fire is set only when the dimensions produced a spec.
            if (spec != null) spec.Fire = FireOf(ds, kind);
            return spec;
        }

        /// <summary>
        /// Kinds that SleeveTypeRules says cannot be fire always give false. Otherwise the result
        /// is true only when FF_SystemRating is a string that IsFireRating accepts; a failed lookup
        /// gives false.
        /// </summary>
        private static bool FireOf(Element ds, SleeveTypeKind kind)
        {
            if (!FentaRel.Services.Sleeves.SleeveTypeRules.CanBeFire(kind)) return false;
            try
            {
                Parameter rating = ds != null ? FFParamCompat.GetFF(ds, "FF_SystemRating") : null;
                return rating != null && rating.StorageType == StorageType.String &&
                       FentaRel.Services.Sleeves.SleeveTypeRules.IsFireRating(rating.AsString());
            }
            catch { return false; }
        }

        /// <summary>
        /// TypeUid is empty when the instance's type is not a DirectShapeType, and a negative host
        /// depth is stored as 0.
        /// </summary>
        private SleeveOccurrenceState OccurrenceFromInstance(Element ds, double hostDepthFt,
                                                             bool userPicked, bool apart = false)
        {
            return new SleeveOccurrenceState
            {
                TypeUid = (_doc.GetElement(ds.GetTypeId()) as DirectShapeType)?.UniqueId ?? "",
                DiameterFt = ReadFt(ds, "FF_SleeveDiameter"),
                WidthFt = ReadFt(ds, "FF_SleeveWidth"),
                HeightFt = ReadFt(ds, "FF_SleeveHeight"),
                LengthFt = ReadFt(ds, "FF_SleeveLength"),
                HostDepthFt = System.Math.Max(0.0, hostDepthFt),
                UserPicked = userPicked,
                Apart = apart
            };
        }

        /// <summary>
        /// Returns null when the comments carry no parent uid or when the lookup throws.
        /// </summary>
        private Element ParentMep(string comments)
        {
            string uid = ParseSleeveParentUid(comments);
            if (string.IsNullOrEmpty(uid)) return null;
            try { return _doc.GetElement(uid); } catch { return null; }
        }

        /// <summary>
        /// True when the comments already fix the kind: footing comments, a "|Kind:" tag, the axis
        /// tag or the proud-up tag, all matched case-insensitively. Comments must not be null,
        /// since IndexOf is called on them whenever the footing check is false.
        /// </summary>
        private static bool KindKnown(string comments)
        {
            return FootingSleevePolicy.IsFootingComments(comments) ||
                   comments.IndexOf("|Kind:",
                       StringComparison.OrdinalIgnoreCase) >= 0 ||
                   comments.IndexOf(AxisTag,
                       StringComparison.OrdinalIgnoreCase) >= 0 ||
                   comments.IndexOf(ProudUpTag,
                       StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Either an explicit floor kind tag or the proud-up tag marks a floor sleeve.
        /// </summary>
        private static bool FloorMarked(string comments)
        {
            return comments.IndexOf("|Kind:floor",
                       StringComparison.OrdinalIgnoreCase) >= 0 ||
                   comments.IndexOf(ProudUpTag,
                       StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The order of checks decides ties: footing wins first, then, only for sleeves with no
        /// gang members, a fire or smoke damper parent gives Damper, then floor markers give Floor,
        /// and anything else is Wall. Example: comments tagged floor whose single parent is a
        /// damper give Damper, because the damper check runs first.
        /// </summary>
        private SleeveTypeKind KindOf(string comments)
        {
            if (FootingSleevePolicy.IsFootingComments(comments))
                return SleeveTypeKind.Footing;
            if (ParseSleeveGangMemberUids(comments).Count == 0)
            {
                Element parent = ParentMep(comments);
                if (parent != null && IsFireSmokeDamper(parent))
                    return SleeveTypeKind.Damper;
            }
            if (!FloorMarked(comments))
                return SleeveTypeKind.Wall;
            return SleeveTypeKind.Floor;
        }

        internal static bool IsFentaRelSleeveType(Element type)
        {
            return type is DirectShapeType && ReadTypeState(type) != null;
        }

        /// <summary>
        /// A sleeve without occurrence state is never user-sized; a picked occurrence is user-sized
        /// whatever its type says; otherwise the type's UserSized flag decides.
        /// </summary>
        internal static bool IsUserSizedSleeve(Document doc, Element sleeve)
        {
            SleeveOccurrenceState occurrence = ReadOccurrenceState(sleeve);
            if (occurrence == null) return false;
            if (occurrence.UserPicked) return true;
            SleeveTypeState typeState = ReadTypeState(doc.GetElement(sleeve.GetTypeId()));
            return typeState != null && typeState.UserSized;
        }

        /// <summary>
        /// The cache is rebuilt when it is null or any cached type is no longer valid, such as
        /// after a deletion or undo. _typeNames collects the names of every DirectShapeType, not
        /// only sleeves, so new names avoid all of them; only types that are not user-sized can be
        /// matched by key.
        /// </summary>
        private void EnsureTypeCache()
        {
            if (_autoTypes != null && _autoTypes.Values.All(t => t.IsValidObject)) return;
            _autoTypes = new Dictionary<string, DirectShapeType>(StringComparer.Ordinal);
            _typeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<DirectShapeType, SleeveTypeState>> ownedBySignature =
                new List<KeyValuePair<DirectShapeType, SleeveTypeState>>();
            foreach (DirectShapeType t in new FilteredElementCollector(_doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>())
            {
                _typeNames.Add(t.Name);
                SleeveTypeState state = ReadTypeState(t);
                if (state != null && !state.UserSized) ownedBySignature.Add(new KeyValuePair<DirectShapeType, SleeveTypeState>(t, state));
            }
            // When several auto types share a key, one still carrying its AutoName wins, then the
            // lowest element id, and the first per key is kept. Example: id 150 renamed and id 200
            // still named as created gives id 200.
            foreach (var pair in ownedBySignature.OrderBy(
                p => string.Equals(p.Key.Name, p.Value.AutoName, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(p => p.Key.Id.Value))
            {
                string key = FentaRel.Services.Sleeves.SleeveTypeRules.Key(pair.Value.Spec);
                if (!_autoTypes.ContainsKey(key)) _autoTypes[key] = pair.Key;
            }
        }

        /// <summary>
        /// A cache hit is reused when still valid. On a miss a new type gets a name made unique
        /// against all DirectShapeType names, an icon chosen with damper first, then fire, then
        /// round or rectangular, its stored state, and status "OK". The new type is added to all
        /// three collections so later calls in the same run reuse it.
        /// </summary>
        private DirectShapeType FindOrCreateAutoType(SleeveTypeSpec spec)
        {
            EnsureTypeCache();
            string key = FentaRel.Services.Sleeves.SleeveTypeRules.Key(spec);
            if (_autoTypes.TryGetValue(key, out DirectShapeType existing) && existing.IsValidObject) return existing;
            string name = FentaRel.Services.Sleeves.SleeveTypeRules.UniqueName(FentaRel.Services.Sleeves.SleeveTypeRules.TypeName(spec),
                n => _typeNames.Contains(n));
            string iconId = FentaRel.Services.TypeIcons.TypeCatalog.IconFor(_doc,
                spec.Kind == SleeveTypeKind.Damper ? "damper-sleeves"
                : FentaRel.Services.Sleeves.SleeveTypeRules.IsFire(spec) ? "fire-sleeves"
                : spec.Round ? "round-sleeves" : "rectangular-sleeves");
            DirectShapeType type = FentaRel.Services.TypeIcons.SharedPreviewTypes.Create(_doc, name, iconId, InsideUpdater);
            try { if (type.CanChangeFamilyName()) type.SetFamilyName(SleeveTypeFamilyName); } catch { }
            try { type.UserAssignability = DirectShapeTypeUserAssignability.None; } catch { }
            WriteTypeState(type, new SleeveTypeState { Spec = spec.Clone(), UserSized = false, AutoName = name });
            WriteTypeParameters(type, spec, "OK");
            // Regeneration failures propagate to the caller; any other icon failure is only logged
            // and the type is still returned.
            try { FentaRel.Services.TypeIcons.TypeIcon.Apply(_doc, type, iconId, false); }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex) { DiagLog("Sleeve type icon skipped: " + ex.Message); }
            _autoTypes[key] = type;
            _typeNames.Add(name);
            _createdTypes.Add(type);
            return type;
        }

        /// <summary>
        /// An instance with no type gets SetTypeId after IsValidTypeId, one that already has a type
        /// gets ChangeTypeId after IsValidType. Success is confirmed by reading the type id back.
        /// Regeneration failures propagate; other exceptions are logged and give false.
        /// </summary>
        private bool AssignSleeveTypeId(DirectShape ds, DirectShapeType type)
        {
            if (ds == null || type == null) return false;
            try
            {
                ElementId current = ds.GetTypeId();
                if (current == type.Id) return true;
                if (current == ElementId.InvalidElementId)
                {
                    if (!ds.IsValidTypeId(type.Id)) return false;
                    ds.SetTypeId(type.Id);
                }
                else
                {
                    if (!ds.IsValidType(type.Id)) return false;
                    ds.ChangeTypeId(type.Id);
                }
                return ds.GetTypeId() == type.Id;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                DiagLog("Sleeve " + ds.Id + " type change refused: " + ex.Message);
                return false;
            }
        }

        private List<DirectShape> SleevesOfType(ElementId typeId)
        {
            return new FilteredElementCollector(_doc).OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(d => d.GetTypeId() == typeId && ElementHelper.IsSleeve(d))
                .ToList();
        }

        /// <summary>
        /// Null means the sleeve may be edited. Group membership is refused before ownership is
        /// checked.
        /// </summary>
        private string CanEditSleeve(Element e)
        {
            if (e.GroupId != ElementId.InvalidElementId)
                return "Sleeve " + e.Id.Value + " is in a model group, and FentaRel does not change sleeves in groups.";
            return OwnershipProblem(e);
        }

        /// <summary>
        /// Same checks as TypeOwnershipProblem, but on _doc and with the sleeve's id in the
        /// message; a failed query gives null.
        /// </summary>
        private string OwnershipProblem(Element e)
        {
            try
            {
                if (!_doc.IsWorkshared) return null;
                if (WorksharingUtils.GetCheckoutStatus(_doc, e.Id)
                        == CheckoutStatus.OwnedByOtherUser)
                    return "Sleeve " + e.Id.Value + " is being edited by another user. "
                        + "Try again after they sync.";
                ModelUpdatesStatus s = WorksharingUtils.GetModelUpdatesStatus(_doc, e.Id);
                if (s == ModelUpdatesStatus.DeletedInCentral || s == ModelUpdatesStatus.UpdatedInCentral)
                    return "Sleeve " + e.Id.Value + " changed in the central model. "
                        + "Reload Latest, then try again.";
            }
            catch { }
            return null;
        }

        /// <summary>
        /// True for documents that are not workshared; in workshared ones only a checkout by the
        /// current user counts, so elements nobody owns and failed queries give false.
        /// </summary>
        private bool HeldHere(Element e)
        {
            try
            {
                return !_doc.IsWorkshared ||
                       WorksharingUtils.GetCheckoutStatus(_doc, e.Id) == CheckoutStatus.OwnedByCurrentUser;
            }
            catch { return false; }
        }

        private SleeveFrame TryGetSleeveFrame(DirectShape ds)
        {
            string ignored;
            return TryGetSleeveFrame(ds, out ignored);
        }

        /// <summary>
        /// problem starts as the no-position message and is cleared only on success. The axis comes
        /// from the solid's bore, then an axis segment parsed from the comments, then vertical for
        /// floor-marked comments.
        /// </summary>
        private SleeveFrame TryGetSleeveFrame(DirectShape ds, out string problem)
        {
            long sid = ds.Id.Value;
            problem = NoPosition(sid);
            BoundingBoxXYZ bb = null;
            try { bb = ds.get_BoundingBox(null); } catch { }
            SolidFaces faces = SolidFaces.Read(ds);
            if (bb == null || faces == null) return null;
            string com = CommentsOf(ds);
            double geomLen = ReadFt(ds, "FF_SleeveLength");
            XYZ axis = faces.Bore() ?? TryParseAxisSegment(com)
                       ?? (FloorMarked(com) ? XYZ.BasisZ : null);
            // A wall sleeve with no axis takes the X or Y direction whose bounding-box extent is
            // within 0.05 ft of FF_SleeveLength. Example: X extent 1.0, Y extent 0.4, length 1.02
            // gives X only, so BasisX; if both or neither match, the axis stays null.
            if (axis == null && com.IndexOf("|Kind:wall", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                bool xRun = System.Math.Abs((bb.Max.X - bb.Min.X) - geomLen) < 0.05;
                bool yRun = System.Math.Abs((bb.Max.Y - bb.Min.Y) - geomLen) < 0.05;
                if (xRun != yRun) axis = xRun ? XYZ.BasisX : XYZ.BasisY;
            }
            if (axis == null) return null;
            var frame = new SleeveFrame
            {
                Center = (bb.Min + bb.Max) * 0.5,
                Axis = axis.Normalize(),
                GeomLengthFt = geomLen
            };
            if (!faces.Measure(frame)) { problem = Rotated(sid); return null; }
            // For floor frames a bounding-box height above 0.001 ft replaces the parameter length.
            if (frame.Floor)
            {
                double bbZ = bb.Max.Z - bb.Min.Z;
                if (bbZ > 0.001) frame.GeomLengthFt = bbZ;
            }
            if (frame.GeomLengthFt <= 0.0) return null;
            SleeveOccurrenceState state = ReadOccurrenceState(ds);
            double d = ReadFt(ds, "FF_SleeveDiameter");
            double w = ReadFt(ds, "FF_SleeveWidth");
            double h = ReadFt(ds, "FF_SleeveHeight");
            // The frame is accepted when either the instance parameters or the stored occurrence
            // state match the measured solid. Failing that, a match with width and height
            // exchanged is reported through Rotated and anything else through SolidDiffers.
            bool plainShows = frame.Shows(d, w, h);
            bool occurShows = state != null && frame.Shows(
                state.DiameterFt, state.WidthFt, state.HeightFt);
            if (plainShows || occurShows)
            {
                problem = null;
                return frame;
            }
            bool swapShows = frame.Shows(d, h, w) || (state != null && frame.Shows(
                state.DiameterFt, state.HeightFt, state.WidthFt));
            problem = swapShows ? Rotated(sid) : SolidDiffers(sid);
            return null;
        }

        /// <summary>
        /// Computes the needed opening in feet. Dampers get DamperExtraClearance and no insulation;
        /// other elements use the insulated or uninsulated clearance inches from settings, divided
        /// by 12. Example: a 0.5 ft round pipe with 1 in insulation and 1 in clearance needs 0.5 +
        /// 2 × (1/12 + 1/12) ≈ 0.833 ft, or 10 in, before snapping.
        /// </summary>
        private bool RequiredFor(Element mep, SleeveFrame frame,
                                 out double needD, out double needW, out double needH)
        {
            needD = needW = needH = 0.0;
            if (mep == null) return false;

            bool isDamper     = UsesDamperSizing(mep, frame.Floor);
            double insThickFt = 0.0;
            if (!isDamper) TryGetInsulationThickness(mep, out insThickFt);
            double clearFt = isDamper
                ? DamperExtraClearance
                : ((insThickFt > 0.0 ? _settings.ClearanceInches : _settings.UninsulatedClearanceInches) / 12.0);

            bool round       = IsRoundMEP(mep) && !isDamper;
            bool insulated   = insThickFt > 1e-6;
            MepTrade trade   = ClassifyMepTrade(mep);
            needD            = GetDiameter(mep) + 2 * (insThickFt + clearFt);

            double nominalIn = GetNominalSizeIn(mep);
            // For round elements with a nominal size, a trade table value replaces the computed
            // diameter when it returns one.
            if (round && nominalIn > 0.0) {
                var r = TradeSleeveDimIn(trade, nominalIn, insThickFt * 12.0, insulated);
                if (r.HasValue) needD = r.Value / 12.0;
            }
            // Snapping runs after the trade override, so table values are snapped too.
            if (round) needD = SnapRoundSleeveInches(needD * 12.0) / 12.0;

            double rw = 0, rh = 0;
            if (!round)
            {
                // On walls, read the side that faces this run instead of taking the bigger one.
                if (frame.Floor || !GetRectDimsInWallFrame(mep, frame.Axis, out rw, out rh))
                {
                    rw = GetRectWidth(mep, frame.Floor);
                    rh = GetRectHeight(mep, frame.Floor);
                }
            }

            // A round element or a rectangle with a missing side falls back to a square of the
            // diameter, and success then depends only on that diameter being positive.
            if (round || rw <= 0 || rh <= 0)
            {
                needW = needH = needD;
                return needD > 0;
            }

            needW = rw + 2 * (insThickFt + clearFt);
            needH = rh + 2 * (insThickFt + clearFt);

            // Ducts that are not dampers take each side from the trade table, keeping the computed
            // side when the table returns no value.
            if (trade == MepTrade.MechDuct && !isDamper)
            {
                var w = TradeSleeveDimIn(trade, rw * 12.0, insThickFt * 12.0, insulated);
                var h = TradeSleeveDimIn(trade, rh * 12.0, insThickFt * 12.0, insulated);
                if (w.HasValue) needW = w.Value / 12.0;
                if (h.HasValue) needH = h.Value / 12.0;
            }
            return true;
        }

        // Location curve first, end connectors as fallback.
        private static bool TryMepLine(Element mep, out XYZ p0, out XYZ p1)
        {
            p0 = p1 = null;
            try
            {
                if (mep.Location is LocationCurve lc && lc.Curve != null)
                {
                    p0 = lc.Curve.GetEndPoint(0);
                    p1 = lc.Curve.GetEndPoint(1);
                    // A curve whose ends coincide falls through to the connector search.
                    if (!p0.IsAlmostEqualTo(p1)) return true;
                }
            }
            catch { }
            try
            {
                // The first non-null connector manager is used, tried in order from fabrication
                // part, MEP curve, then family instance.
                ConnectorManager cm = (mep as FabricationPart)?.ConnectorManager
                                      ?? (mep as MEPCurve)?.ConnectorManager
                                      ?? (mep as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (cm == null) return false;
                XYZ a = null, b = null;
                // The first two End connectors in enumeration order are taken; fewer than two, or
                // two at the same point, give false.
                foreach (Connector c in cm.Connectors)
                {
                    if (c == null || c.ConnectorType != ConnectorType.End) continue;
                    if (a == null) a = c.Origin; else { b = c.Origin; break; }
                }
                if (a == null || b == null || a.IsAlmostEqualTo(b)) return false;
                p0 = a; p1 = b;
                return true;
            }
            catch { return false; }
        }
    }
}
