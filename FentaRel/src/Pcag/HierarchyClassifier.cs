/*
 * Assigns each Revit element, in the host model or a linked model, a trade tier, a main or branch
 * segment, fixed and immovable flags, code constraints and an evidence string, and it only reads
 * the model. Classify(key) finds the owning document, checks a per-instance cache, and passes the
 * element to Classify(element, key). That method gathers the name, system name, curve length and
 * largest connector size, then branches on built-in category. Walls, piping and ducts go to
 * helpers that refine the result using structural usage, rule-pack keywords, piping system
 * classification, geometry and size thresholds. Rank is read from the pack only after the tier is
 * final.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace FentaRel.Pcag
{
    /// <summary>
    /// Classifies model elements into trade-authority tiers using ONLY deterministic, reproducible
    /// Revit fields — category, system classification, curve geometry, fabrication service,
    /// connector size and domain, and structural usage.
    /// Each verdict carries an Evidence string so the rule pack (and the human) can see exactly why.
    /// The classifier reads, never writes, the model.
    /// </summary>
    public sealed class HierarchyClassifier
    {
        /// <summary>
        /// Host document, and also the document used when a key carries no link instance id.
        /// </summary>
        private readonly Document _hostDoc;
        /// <summary>
        /// Maps a link instance id to its loaded link document. An id missing from this map makes
        /// the element unresolvable; it does not fall back to the host.
        /// </summary>
        private readonly Dictionary<ElementId, Document> _linkDocs;
        /// <summary>
        /// Source of every keyword list, size threshold, default tier and tier rank used below.
        /// </summary>
        private readonly PcagHierarchyRulePack _pack;
        /// <summary>
        /// Memo used only by Classify(key). Results stay for the life of this instance, including
        /// unresolvable ones, so edits made to the model later are not seen.
        /// </summary>
        private readonly Dictionary<PcagElementKey, PcagHierarchyClass> _cache = new Dictionary<PcagElementKey, PcagHierarchyClass>();

        /// <summary>
        /// These codes are matched only as whole tokens, and only after every rule-pack keyword
        /// list has failed. They decide the tier only when nothing else did.
        /// </summary>
        private static readonly string[] DomesticShortTokens = { "cw", "hw", "hwr", "dcw", "dhw", "dhwr", "dwh" };

        public HierarchyClassifier(Document hostDoc, Dictionary<ElementId, Document> linkDocs, PcagHierarchyRulePack pack)
        {
            _hostDoc = hostDoc ?? throw new ArgumentNullException(nameof(hostDoc));
            // A null link map becomes empty, so every linked key then classifies as "element not
            // resolvable". A null pack is replaced by the pack's defaults.
            _linkDocs = linkDocs ?? new Dictionary<ElementId, Document>();
            _pack = pack ?? PcagHierarchyRulePack.Default();
        }

        /// <summary>Classify by key; resolves the owning document (host or a link document).</summary>
        public PcagHierarchyClass Classify(PcagElementKey key)
        {
            if (key == null) return null;
            // A repeated key returns the same object, so a caller that changes it also changes
            // later results for that key.
            if (_cache.TryGetValue(key, out var hit)) return hit;
            // ResolveDoc returns null for an unknown link id. The null-conditional then skips
            // GetElement, so e is null and the result reads "element not resolvable".
            Document doc = ResolveDoc(key.LinkInstanceId);
            Element e = doc?.GetElement(key.ElementId);
            var result = Classify(e, key);
            _cache[key] = result;
            return result;
        }

        /// <summary>Classify an already-resolved element.</summary>
        public PcagHierarchyClass Classify(Element e, PcagElementKey key)
        {
            // Tier and segment start as Unknown, and any branch that doesn't set them leaves them
            // that way.
            var cls = new PcagHierarchyClass { Key = key, Tier = PcagSystemTier.Unknown, Segment = PcagSegmentKind.Unknown };
            if (e == null)
            {
                cls.Evidence = "element not resolvable";
                // Even unresolvable elements get a rank, taken from the pack for the Unknown tier.
                cls.Rank = _pack.RankOf(cls.Tier);
                return cls;
            }

            // SafeName and the other readers catch their own exceptions and return an empty string
            // or 0, so a failed read degrades the result rather than stopping classification.
            cls.ElementName = SafeName(e);
            cls.CategoryName = e.Category?.Name ?? "";
            cls.SystemName = SystemNameOf(e);
            cls.LengthFeet = CurveLengthFeet(e);
            cls.CrossSizeInches = LargestConnectorSizeInches(e);
            BuiltInCategory bic = ResolveBic(e.Category);
            // The system name comes first, then the element name, lowercased. A keyword found in
            // either one counts as a match.
            string haystack = (cls.SystemName + " " + cls.ElementName).ToLowerInvariant();

            // The category pass sets the tier. The keyword fallback below only adds a flag and
            // evidence to it.
            ClassifyByCategory(e, bic, haystack, cls);

            // Fixed equipment by name keyword (point-based family instances only)
            if (!cls.IsFixedEquipment && !cls.Immovable && e is FamilyInstance
                && !(e.Location is LocationCurve)
                && MatchKeyword(cls.ElementName, _pack.FixedEquipmentKeywords, out string kwHit))
            {
                // Reached only when the category pass set neither flag, the element is a
                // point-placed family instance, and its name contains a fixed-equipment keyword.
                // The first keyword in pack order is the one reported. The tier is left unchanged.
                cls.IsFixedEquipment = true;
                cls.Evidence += $"; fixed equipment (name matched \"{kwHit}\")";
            }

            // Rank is read here after every tier change, so any tier set after this line would
            // leave a stale rank.
            cls.Rank = _pack.RankOf(cls.Tier);
            return cls;
        }

        private void ClassifyByCategory(Element e, BuiltInCategory bic, string haystack, PcagHierarchyClass cls)
        {
            // A category with no case here, including INVALID from ResolveBic, falls to default as
            // Unknown.
            switch (bic)
            {
                // ---- Structure ----
                case BuiltInCategory.OST_StructuralColumns:
                case BuiltInCategory.OST_StructuralFraming:
                case BuiltInCategory.OST_StructuralFoundation:
                case BuiltInCategory.OST_StructuralTruss:
                case BuiltInCategory.OST_Columns:
                case BuiltInCategory.OST_Floors:
                case BuiltInCategory.OST_Roofs:
                    // Structural categories, plus architectural columns, floors and roofs, become
                    // Structure and immovable with no further check.
                    cls.Tier = PcagSystemTier.Structure;
                    cls.Immovable = true;
                    cls.Evidence = "category: " + bic;
                    break;
                case BuiltInCategory.OST_Walls:
                    // Walls are split by structural usage. Only non-bearing walls are checked for
                    // a fire rating.
                    ClassifyWall(e, cls);
                    break;

                // ---- Architecture / life safety ----
                case BuiltInCategory.OST_Stairs:
                case BuiltInCategory.OST_Ceilings:
                case BuiltInCategory.OST_Doors:
                case BuiltInCategory.OST_Windows:
                    // Stairs, ceilings, doors and windows become immovable
                    // architectural/life-safety elements.
                    cls.Tier = PcagSystemTier.ArchitecturalLifeSafety;
                    cls.Immovable = true;
                    cls.Evidence = "category: " + bic;
                    break;

                // ---- Ducts ----
                case BuiltInCategory.OST_DuctCurves:
                case BuiltInCategory.OST_FabricationDuctwork:
                case BuiltInCategory.OST_DuctFitting:
                case BuiltInCategory.OST_DuctAccessory:
                    cls.Tier = PcagSystemTier.DuctMain;
                    // With a pack threshold of 24 in, for example, a 30 × 12 in duct (largest side
                    // 30) is Main and a 20 × 20 in duct is Branch. A part with no readable
                    // connector sizes measures 0 and is Branch.
                    cls.Segment = cls.CrossSizeInches >= _pack.DuctMainLargestSideInches ? PcagSegmentKind.Main : PcagSegmentKind.Branch;
                    cls.Evidence = $"category: {bic}; largest side {cls.CrossSizeInches:F1}\"";
                    // This must follow the size split, because a smoke-control match then forces
                    // Main whatever the size.
                    ApplySmokeControlLock(haystack, cls);
                    break;
                case BuiltInCategory.OST_DuctTerminal:
                case BuiltInCategory.OST_FlexDuctCurves:
                    // Terminals and flex duct are always branches and never get the smoke-control
                    // check.
                    cls.Tier = PcagSystemTier.DuctMain;
                    cls.Segment = PcagSegmentKind.Branch;
                    cls.Evidence = "category: " + bic + " (terminal/flex → branch)";
                    break;

                // ---- Pipes ----
                case BuiltInCategory.OST_PipeCurves:
                case BuiltInCategory.OST_FabricationPipework:
                case BuiltInCategory.OST_PipeFitting:
                case BuiltInCategory.OST_FlexPipeCurves:
                case BuiltInCategory.OST_PipeAccessory:
                    // Pipe categories take their tier from specialty keywords or the piping
                    // system, and their segment from geometry or diameter.
                    ClassifyPiping(e, bic, haystack, cls);
                    break;
                case BuiltInCategory.OST_PlumbingFixtures:
                    cls.Tier = PcagSystemTier.SanitaryVent;      // terminates the DWV system — fixed
                    cls.Segment = PcagSegmentKind.Branch;
                    // Marking fixtures as fixed here means the name-keyword fallback in Classify
                    // is skipped for them.
                    cls.IsFixedEquipment = true;
                    cls.Evidence = "category: OST_PlumbingFixtures (fixed location)";
                    break;
                case BuiltInCategory.OST_Sprinklers:
                    cls.Tier = PcagSystemTier.FireProtection;
                    cls.Segment = PcagSegmentKind.Branch;
                    cls.Evidence = "category: OST_Sprinklers";
                    break;
                case BuiltInCategory.OST_PipeInsulations:
                case BuiltInCategory.OST_DuctInsulations:
                    cls.Tier = PcagSystemTier.Unknown; // resolved via host element
                    cls.Evidence = "insulation (resolved via host element)";
                    break;

                // ---- Conduit / cable trays ----
                case BuiltInCategory.OST_Conduit:
                case BuiltInCategory.OST_ConduitFitting:
                {
                    // The diameter split is applied before the tier is chosen and holds for both
                    // tiers.
                    cls.Segment = cls.CrossSizeInches >= _pack.ConduitMainDiameterInches ? PcagSegmentKind.Main : PcagSegmentKind.Branch;
                    // A low-voltage keyword in the system or element name is the only thing that
                    // separates LowVoltage from ElectricalPower conduit.
                    if (MatchKeyword(haystack, _pack.LowVoltageKeywords, out string lvKw))
                    {
                        cls.Tier = PcagSystemTier.LowVoltage;
                        cls.Evidence = $"category: {bic}; LV keyword \"{lvKw}\"; ø {cls.CrossSizeInches:F2}\"";
                    }
                    else
                    {
                        cls.Tier = PcagSystemTier.ElectricalPower;
                        cls.Evidence = $"category: {bic}; ø {cls.CrossSizeInches:F2}\"";
                    }
                    break;
                }
                case BuiltInCategory.OST_ElectricalEquipment:
                    cls.Tier = PcagSystemTier.ElectricalPower;
                    cls.IsFixedEquipment = true;
                    cls.Segment = PcagSegmentKind.Main;
                    cls.Evidence = "category: OST_ElectricalEquipment (fixed)";
                    break;
                case BuiltInCategory.OST_LightingFixtures:
                    cls.Tier = PcagSystemTier.ElectricalPower;
                    cls.Segment = PcagSegmentKind.Branch;
                    cls.Evidence = "category: OST_LightingFixtures";
                    break;
                case BuiltInCategory.OST_CableTray:
                case BuiltInCategory.OST_CableTrayFitting:
                    // Cable tray is always a LowVoltage main; its size is measured but not used.
                    cls.Tier = PcagSystemTier.LowVoltage;
                    cls.Segment = PcagSegmentKind.Main;
                    cls.Evidence = "category: " + bic;
                    break;
                case BuiltInCategory.OST_MechanicalEquipment:
                    cls.IsFixedEquipment = true;
                    cls.Segment = PcagSegmentKind.Main;
                    // Any HVAC-domain connector makes the equipment DuctMain. Equipment with only
                    // other connector domains, or no connectors at all, becomes HydronicMain.
                    cls.Tier = HasDuctConnector(e) ? PcagSystemTier.DuctMain : PcagSystemTier.HydronicMain;
                    cls.Evidence = "category: OST_MechanicalEquipment (fixed; tier via connector domain)";
                    break;

                default:
                    cls.Tier = PcagSystemTier.Unknown;
                    // Evidence is always set here, so the later "; ..." appends in Classify always
                    // have text to extend.
                    cls.Evidence = "unmapped category: " + bic;
                    break;
            }
        }

        private void ClassifyWall(Element e, PcagHierarchyClass cls)
        {
            // Every wall is immovable, bearing or not; usage changes only the tier.
            cls.Immovable = true;
            bool structural = false;
            // If reading StructuralUsage throws, structural stays false and the wall is treated as
            // non-bearing.
            try
            {
                // Any usage other than NonBearing counts as structural.
                if (e is Wall wall) structural = wall.StructuralUsage != Autodesk.Revit.DB.Structure.StructuralWallUsage.NonBearing;
            }
            catch { }
            if (structural)
            {
                cls.Tier = PcagSystemTier.Structure;
                cls.Evidence = "wall: bearing/shear (StructuralUsage)";
                // The early return means a bearing wall gets no fire-rating constraint from this
                // method.
                return;
            }
            else
            {
                cls.Tier = PcagSystemTier.ArchitecturalLifeSafety;
                cls.Evidence = "wall: non-bearing";
            }
            // Any non-empty rating adds a position-locking constraint and appends the rating to
            // the evidence.
            string rating = FireRatingOf(e);
            if (!string.IsNullOrEmpty(rating))
            {
                cls.Constraints.Add(new PcagCodeConstraint
                {
                    Citation = "IBC 714 — rated assembly",
                    Note = "fire rating \"" + rating + "\" — penetrations require listed firestop systems",
                    LocksPosition = true,
                });
                cls.Evidence += "; rated (" + rating + ")";
            }
        }

        private void ClassifyPiping(Element e, BuiltInCategory bic, string haystack, PcagHierarchyClass cls)
        {
            // Specialty keywords win first; otherwise the system-level assignment sets the tier.
            if (MatchKeyword(haystack, _pack.MedGasKeywords, out string mgKw))
            {
                // Specialty lists are tried in a fixed order: MedGas, lab waste, RO/DI, fuel gas.
                // The first list with a hit wins, so a name that matches two lists gets the
                // earlier specialty.
                cls.Tier = PcagSystemTier.SpecialtyPlumbing;
                cls.Specialty = PcagSpecialtyKind.MedGas;
                cls.Evidence = "specialty: MedGas (matched \"" + mgKw + "\")";
                // This constraint is informational: it leaves LocksPosition false, unlike the
                // wall, slope and smoke-control constraints.
                cls.Constraints.Add(new PcagCodeConstraint
                {
                    Citation = "NFPA 99 / ASME B31.3",
                    Note = "process piping — certified MedGas installers only; Type K copper, cleaned for oxygen service; silver-brazed joints. Reroute is certified-labor rework; verify zone valve boxes, alarm panels, and manifold locations (fixed equipment) before moving.",
                    LocksPosition = false, // a reroute IS possible — just not casually
                });
            }
            else if (MatchKeyword(haystack, _pack.LabWasteKeywords, out string lwKw))
            {
                cls.Tier = PcagSystemTier.SpecialtyPlumbing;
                cls.Specialty = PcagSpecialtyKind.LabWaste;
                cls.Evidence = "specialty: lab waste (matched \"" + lwKw + "\")";
            }
            else if (MatchKeyword(haystack, _pack.RoDiKeywords, out string rdKw))
            {
                cls.Tier = PcagSystemTier.SpecialtyPlumbing;
                cls.Specialty = PcagSpecialtyKind.RoDi;
                cls.Evidence = "specialty: RO/DI (matched \"" + rdKw + "\")";
            }
            else if (MatchKeyword(haystack, _pack.FuelGasKeywords, out string fgKw))
            {
                cls.Tier = PcagSystemTier.SpecialtyPlumbing;
                cls.Specialty = PcagSpecialtyKind.FuelGas;
                cls.Evidence = "specialty: fuel gas (matched \"" + fgKw + "\")";
            }
            else
            {
                // System-based classification runs only when no specialty keyword matched.
                ClassifyPipingBySystem(e, haystack, cls);
            }

            // Segment: flex pipe is always a branch; else verticality/size.
            if (bic == BuiltInCategory.OST_FlexPipeCurves)
                cls.Segment = PcagSegmentKind.Branch;
            else if (cls.Tier == PcagSystemTier.SanitaryVent && IsVerticalRun(e))
            {
                // IsVerticalRun needs under 0.5 ft of plan offset and over 1 ft of rise. For
                // example, endpoints (0,0,0) and (0.2,0,10) count as a stack, and (0,0,0) and
                // (0,0,0.8) do not.
                cls.Segment = PcagSegmentKind.Main; // stack = vertical main
                cls.Evidence += "; vertical stack → main";
            }
            else
                cls.Segment = cls.CrossSizeInches >= _pack.PipeMainDiameterInches ? PcagSegmentKind.Main : PcagSegmentKind.Branch;

            // Drainage slope lock (sanitary/lab only) — code §704.1 locks the slope
            if (cls.Tier == PcagSystemTier.SanitaryVent || cls.Specialty == PcagSpecialtyKind.LabWaste)
                ApplyDrainSlopeLock(e, cls);
        }

        /// <summary>Piping tier by Revit PipingSystemType.SystemClassification first, keywords second.</summary>
        private void ClassifyPipingBySystem(Element e, string haystack, PcagHierarchyClass cls)
        {
            // Only a Pipe whose MEPSystem is a PipingSystem yields a classification. Fittings,
            // accessories, flex pipe and fabrication parts get null and go straight to keywords.
            MEPSystemClassification? cls2 = PipingClassificationOf(e);
            if (cls2 != null)
            {
                // Classifications not listed below fall through to the keyword checks.
                switch (cls2.Value)
                {
                    case MEPSystemClassification.SupplyHydronic:
                    case MEPSystemClassification.ReturnHydronic:
                        cls.Tier = PcagSystemTier.HydronicMain;
                        cls.Evidence = "piping classification: " + cls2.Value;
                        return;
                    case MEPSystemClassification.Sanitary:
                    case MEPSystemClassification.Vent:
                        cls.Tier = PcagSystemTier.SanitaryVent;
                        cls.Evidence = "piping classification: " + cls2.Value;
                        return;
                    case MEPSystemClassification.DomesticHotWater:
                    case MEPSystemClassification.DomesticColdWater:
                        cls.Tier = PcagSystemTier.DomesticWater;
                        cls.Evidence = "piping classification: " + cls2.Value;
                        return;
                    case MEPSystemClassification.FireProtectWet:
                    case MEPSystemClassification.FireProtectDry:
                    case MEPSystemClassification.FireProtectPreaction:
                    case MEPSystemClassification.FireProtectOther:
                        cls.Tier = PcagSystemTier.FireProtection;
                        cls.Evidence = "piping classification: " + cls2.Value;
                        return;
                }
            }
            // Keyword fallbacks run in the order sanitary, hydronic, fire protection, domestic,
            // and the first hit returns. A name holding both a sanitary and a domestic keyword is
            // therefore SanitaryVent.
            if (MatchKeyword(haystack, _pack.SanitaryKeywords, out string sanHit))
            {
                cls.Tier = PcagSystemTier.SanitaryVent;
                cls.Evidence = "system keyword \"" + sanHit + "\"";
                return;
            }
            if (MatchKeyword(haystack, _pack.HydronicKeywords, out string hyHit))
            {
                cls.Tier = PcagSystemTier.HydronicMain;
                cls.Evidence = "system keyword \"" + hyHit + "\"";
                return;
            }
            if (MatchKeyword(haystack, _pack.FireProtectionKeywords, out string fpHit))
            {
                cls.Tier = PcagSystemTier.FireProtection;
                cls.Evidence = "system keyword \"" + fpHit + "\"";
                return;
            }
            if (MatchKeyword(haystack, _pack.DomesticKeywords, out string dwHit))
            {
                cls.Tier = PcagSystemTier.DomesticWater;
                cls.Evidence = "system keyword \"" + dwHit + "\"";
                return;
            }
            // Short service codes ("hw", "cw", ...) must equal a whole token.
            if (MatchShortToken(haystack, DomesticShortTokens, out string domesticShort))
            {
                cls.Tier = PcagSystemTier.DomesticWater;
                cls.Evidence = "service token \"" + domesticShort + "\"";
                return;
            }
            // Unclassified piping falls back to the rule pack's default tier.
            if (Enum.TryParse(_pack.UnclassifiedPipeTier, out PcagSystemTier t)) cls.Tier = t;
            else cls.Tier = PcagSystemTier.DomesticWater;
            // The pack's default tier is a string parsed with Enum.TryParse, which is
            // case-sensitive in this overload. A value that doesn't parse gives DomesticWater.
            cls.Evidence = "unclassified piping → default tier " + cls.Tier;
        }

        private void ApplySmokeControlLock(string haystack, PcagHierarchyClass cls)
        {
            // Only the first matching keyword, in pack order, is named in the constraint and
            // evidence.
            if (!MatchKeyword(haystack, _pack.SmokeControlKeywords, out string kw)) return;
            cls.Constraints.Add(new PcagCodeConstraint
            {
                Citation = "IMC 513 / NFPA 92",
                Note = "smoke control / pressurization duct (matched \"" + kw + "\") — routing is life-safety constrained",
                LocksPosition = true,
            });
            cls.Segment = PcagSegmentKind.Main; // smoke-control duct is treated as a main
            cls.Evidence += "; smoke control (\"" + kw + "\")";
        }

        private void ApplyDrainSlopeLock(Element e, PcagHierarchyClass cls)
        {
            try
            {
                // Only elements with a location curve are checked. Fittings and accessories
                // without one return unlocked.
                Curve c = (e.Location as LocationCurve)?.Curve;
                if (c == null) return;
                XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
                // Plan-view length only; Z is dropped.
                double run = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0).GetLength();
                // Less than half a foot of plan run counts as vertical and is never slope-locked.
                // This also keeps the division below away from a near-zero run.
                if (run < 0.5) return; // vertical
                double dropIn = Math.Abs(p1.Z - p0.Z);
                // Coordinates are in feet, so drop/run is feet per foot and × 12 gives inches per
                // foot. Endpoints (0,0,10) and (8,0,9.9) give 0.1 / 8 × 12 = 0.15 in/ft. The drop
                // is unsigned, so either end may be the high one.
                double slopePerFt = dropIn / run * 12.0;
                // The 1e-9 margin lets a slope equal to the pack minimum still lock when floating
                // error puts it a hair below.
                if (slopePerFt + 1e-9 >= _pack.DrainSlopeLockMinInchPerFt)
                {
                    cls.Constraints.Add(new PcagCodeConstraint
                    {
                        Citation = "IPC 2021 §704.1",
                        Note = $"gravity drainage sloped {slopePerFt:F3} in/ft — reroute must preserve continuous slope",
                        LocksPosition = true,
                    });
                    cls.Evidence += $"; sloped {slopePerFt:F3} in/ft (code-locked)";
                }
            }
            catch { /* unbound curve / read failure — leave unlocked */ }
        }

        // ---------------- helpers ----------------

        private static string SafeName(Element e)
        {
            try
            {
                // Family instances read as "family name : element name", so keyword checks also
                // see the family name.
                if (e is FamilyInstance fi && fi.Symbol?.Family != null)
                    return fi.Symbol.Family.Name + " : " + e.Name;
                return e.Name ?? "";
            }
            catch { return ""; }
        }

        private static string SystemNameOf(Element e)
        {
            try
            {
                // MEPSystem works for pipe/duct/conduit; FabricationPart exposes ServiceName/ServiceId directly.
                if (e is FabricationPart fp)
                {
                    // ServiceName is read separately, so a failure in the configuration lookup
                    // below still leaves it usable.
                    string svc = "";
                    try { svc = fp.ServiceName ?? ""; } catch { }
                    // Human-readable service name via FabricationConfiguration.GetService(serviceId).Name
                    try
                    {
                        FabricationConfiguration cfg = FabricationConfiguration.GetFabricationConfiguration(e.Document);
                        FabricationService fs = cfg?.GetService(fp.ServiceId);
                        // If the configuration's service name exists and differs, ignoring case,
                        // from ServiceName, both are joined. Otherwise ServiceName alone is
                        // returned.
                        if (fs != null && !string.IsNullOrEmpty(fs.Name) && !string.Equals(fs.Name, svc, StringComparison.OrdinalIgnoreCase))
                            return (fs.Name + " " + svc).Trim();
                    }
                    catch { /* not ready / no config — fine */ }
                    return svc;
                }
                // For non-fabrication elements, the system-name parameter is tried first, then an
                // MEPCurve's system name. Anything else yields "".
                Parameter p = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
                string n = p?.AsString();
                if (!string.IsNullOrEmpty(n)) return n;
                if (e is MEPCurve mc && mc.MEPSystem != null) return mc.MEPSystem.Name ?? "";
            }
            catch { }
            return "";
        }

        private static MEPSystemClassification? PipingClassificationOf(Element e)
        {
            try
            {
                if (e is Pipe p && p.MEPSystem is PipingSystem ps)
                {
                    // The classification lives on the piping system's type, not on the system or
                    // the pipe.
                    ElementType type = e.Document.GetElement(ps.GetTypeId()) as ElementType;
                    if (type is PipingSystemType pst) return pst.SystemClassification;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// "Fire Rating" read from the element's type; null when the type or parameter is absent.
        /// </summary>
        private static string FireRatingOf(Element e)
        {
            try
            {
                // The rating is read from the element's type, so every instance of a type shares
                // it. Any exception is treated as "no rating".
                Element type = e.Document.GetElement(e.GetTypeId());
                return type == null ? null : FFParamCompat.GetFF(type, "Fire Rating")?.AsString(); // returns null when absent
            }
            catch { return null; }
        }

        private static double CurveLengthFeet(Element e)
        {
            // Point-based elements and unreadable curves give 0.
            try { return (e.Location as LocationCurve)?.Curve?.Length ?? 0; }
            catch { return 0; }
        }

        private static bool IsVerticalRun(Element e)
        {
            try
            {
                Curve c = (e.Location as LocationCurve)?.Curve;
                if (c == null) return false;
                XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
                double horiz = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0).GetLength();
                double vert = Math.Abs(p1.Z - p0.Z);
                return horiz < 0.5 && vert > 1.0;
            }
            catch { return false; }
        }

        /// <summary>Largest connector dimension in INCHES (connector Radius/Width/Height are in feet).</summary>
        private static double LargestConnectorSizeInches(Element e)
        {
            double maxFt = 0;
            try
            {
                // The connector manager is looked up on an MEPCurve, then a family instance's MEP
                // model, then a fabrication part; the first non-null one is used.
                ConnectorManager cm = (e as MEPCurve)?.ConnectorManager
                                    ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager
                                    ?? (e as FabricationPart)?.ConnectorManager;
                if (cm == null) return 0;
                foreach (Connector c in cm.Connectors)
                {
                    if (c == null) continue;
                    double ft = 0;
                    try
                    {
                        // A round connector of radius 0.25 ft gives 0.5 ft, which becomes 6 in at
                        // the end.
                        if (c.Shape == ConnectorProfileType.Round) ft = c.Radius * 2;
                        else if (c.Shape == ConnectorProfileType.Rectangular || c.Shape == ConnectorProfileType.Oval)
                            ft = Math.Max(c.Width, c.Height);
                    }
                    catch { }
                    // A rectangular 2 × 1 ft connector gives 2 ft, or 24 in. Other shapes, and
                    // connectors whose size read throws, count as 0.
                    if (ft > maxFt) maxFt = ft;
                }
            }
            catch { }
            // Returns 0 when there is no connector manager, which puts such elements below every
            // size threshold.
            return maxFt * 12.0; // feet -> inches
        }

        private static bool HasDuctConnector(Element e)
        {
            try
            {
                // Only family instances are checked. Any other element type returns false, and
                // MechanicalEquipment then becomes HydronicMain.
                ConnectorManager cm = (e as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (cm == null) return false;
                foreach (Connector c in cm.Connectors)
                    if (c != null && c.Domain == Domain.DomainHvac) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Whole-token matcher for short service codes: the haystack is split on separators and a
        /// token must EQUAL a short code, so "hw" never matches inside a longer word such as "hardware".
        /// Returns the matched code.
        /// </summary>
        private static bool MatchShortToken(string haystack, string[] tokens, out string matched)
        {
            matched = null;
            if (string.IsNullOrEmpty(haystack)) return false;
            // "domestic hw-supply" splits into "domestic", "hw" and "supply", so "hw" matches. A
            // code joined to letters, as in "hwsupply", does not.
            string[] parts = haystack.Split(new[] { ' ', '_', '-', '.', ':', '/', '(', ')', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts)
                foreach (string t in tokens)
                    if (string.Equals(p, t, StringComparison.OrdinalIgnoreCase))
                    { matched = t; return true; }
            return false;
        }

        private static bool MatchKeyword(string haystack, IList<string> keywords, out string matched)
        {
            matched = null;
            if (string.IsNullOrEmpty(haystack) || keywords == null) return false;
            foreach (string kw in keywords)
            {
                if (string.IsNullOrEmpty(kw)) continue;
                // This is plain substring search, unlike MatchShortToken. The first keyword in
                // list order that occurs anywhere wins, and empty entries are skipped so they
                // can't match everything.
                if (haystack.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                { matched = kw; return true; }
            }
            return false;
        }

        private static BuiltInCategory ResolveBic(Category c)
        {
            if (c == null) return BuiltInCategory.INVALID;
            // The cast does not validate the value, so a category id that names no enum member
            // still goes through and lands in the category switch's default.
            try { return (BuiltInCategory)c.Id.Value; }
            catch { return BuiltInCategory.INVALID; }
        }

        private Document ResolveDoc(ElementId linkId)
        {
            // A null or invalid link id means the host model.
            if (linkId == null || linkId == ElementId.InvalidElementId) return _hostDoc;
            return _linkDocs.TryGetValue(linkId, out Document d) ? d : null;
        }
    }
}
