/*
 * Part of the hanger placement service: it holds the per-run state (skip and adjustment counters,
 * caches, clearance data) and the static helpers that read the document's Revit fabrication
 * configuration. The constructor migrates the settings' support list and then syncs it against the
 * hanger-like buttons found in the loaded fabrication services. That list comes through a static
 * cache keyed by document and loaded-service count. Other helpers list service and button names,
 * and the placed parts' services in the host and its links. One more decides whether an element is
 * underground from its route intent, fabrication service name or system name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services.Hangers;

namespace FentaRel.Services
{
    public partial class HangerService
    {
        /// <summary>
        /// Document and settings are fixed at construction; the settings object is also updated in
        /// the constructor.
        /// </summary>
        private readonly Document _doc;
        private readonly HangerSettings _cfg;
        private string _lastPlacementFailure;
        /// <summary>
        /// Counters of hangers skipped, nudged, stretched or rescued for each reason, read through
        /// the matching public properties.
        /// </summary>
        private int _clashSkippedHangers;
        private int _wallSkippedHangers;
        private int _linkedFabSkippedHangers;
        private int _linkedFabNudgedHangers;
        private int _linkedFabStretchedHangers;
        private int _linkedFabRescuedHangers;
        private int _rescueKeptUnverified;
        public int ClashSkippedHangers { get { return _clashSkippedHangers; } }
        public int WallSkippedHangers { get { return _wallSkippedHangers; } }
        public int LinkedFabSkippedHangers { get { return _linkedFabSkippedHangers; } }
        public int LinkedFabNudgedHangers { get { return _linkedFabNudgedHangers; } }
        public int LinkedFabStretchedHangers { get { return _linkedFabStretchedHangers; } }
        public int LinkedFabRescuedHangers { get { return _linkedFabRescuedHangers; } }
        public int RescueKeptUnverified { get { return _rescueKeptUnverified; } }
        public bool SuppressBlockedRescue { get; set; }
        private LinkedFabAvoidanceChecker _linkedFabCheck;
        private LinkedFabAvoidanceChecker.Scoped _scoped;
        private int _hostMepSkippedHangers;
        private WallAvoidanceChecker _wallCheck;
        private int _branchSkippedHangers;
        public int HostMepSkippedHangers { get { return _hostMepSkippedHangers; } }
        public int BranchSkippedHangers { get { return _branchSkippedHangers; } }
        Autodesk.Revit.DB.FabricationConfiguration _fabConfigCache;
        Autodesk.Revit.DB.Family _riserClampFamily;
        bool _riserClampLookupAttempted;
        /// <summary>
        /// Static, so one cached list is shared by every instance; it is valid only for the
        /// document key and service count stored beside it.
        /// </summary>
        private static IList<FabSupportInfo> _supportsCache;
        private List<XYZ> _hangerLocationCache;
        /// <summary>
        /// Both margins are a quarter foot, three inches.
        /// </summary>
        private const double BranchZoneMarginFt = 0.25;
        private const double ZoneMergeGapFt = 0.25;
        /// <summary>
        /// A negative sentinel, distinct from any non-negative distance.
        /// </summary>
        public const double RodPathBlocked = -1d;
        private HashSet<HangerWholeRunLayout.Run> _alternateRuns;
        private int _alternateRunsSolved;
        private int _alternateRunsShort;
        private int _alternateRunsUnchanged;
        private int _alternateVirtual;
        /// <summary>
        /// Upper bound on tries when searching alternates.
        /// </summary>
        private const int AlternateSearchBudget = 600;
        /// <summary>
        /// User-facing reason text; the other reason constants below serve the same role for their
        /// own cases.
        /// </summary>
        internal const string BeamBlockedReason = "A beam or truss stands where the rod would go, and hanging from beams and trusses is off (Hanger Settings, Coordination).";
        /// <summary>
        /// One sixth of a foot, two inches.
        /// </summary>
        private const double BeamPadFt = 0.16666666666666666;
        private FramingClearanceChecker _framingCheck;
        private Dictionary<long, List<(double, double)>> _beamZones;
        private View3D _beamDeckView;
        private bool _beamDeckViewLooked;
        private int _beamSkippedHangers;
        private FentaRel.UI.HangerPlacementProgress _progress;
        private Dictionary<long, List<HangerRunLayout.Point>> _catalogRetainedStations;
        private Dictionary<long, HangerRunLayout.Point?> _hostAxes;
        private List<KeyValuePair<ElementId, double[]>> _hangerBodies;
        /// <summary>
        /// One hundred ninety-second of a foot, one sixteenth of an inch.
        /// </summary>
        private const double BodyShrinkFeet = 0.005208333333333333;
        internal const string HangerInTheWayReason = "The hanger of the pipe beside stands in the way at every nearby station.";
        private Dictionary<long, HangerService.RodClearance> _rodClearance;
        private View3D _rodClearanceView;
        internal const string RodBlockedReason = "A duct, pipe, conduit or tray stands above the pipe where the rod would go.";
        private Dictionary<long, List<XYZ>> _supportPoints;
        private HashSet<long> _supportUnplaced;
        private Dictionary<(long, int), HangerService.RunEndWalk> _runEndWalks;
        private bool _wholeRunKeptPartial;
        private Dictionary<long, (long element, double off)> _elbowHolders;

        /// <summary>
        /// Builds the list of structural categories from four settings flags, in a fixed order:
        /// framing, columns, floors, roofs. With every flag off the list is empty, not null.
        /// </summary>
        private IList<ElementId> GetEnabledStructuralCategoryIds()
        {
            List<ElementId> ids = new List<ElementId>();
            if (_cfg.UseStructuralFraming)
                ids.Add(new ElementId(BuiltInCategory.OST_StructuralFraming));
            if (_cfg.UseStructuralColumns)
                ids.Add(new ElementId(BuiltInCategory.OST_StructuralColumns));
            if (_cfg.UseFloors)
                ids.Add(new ElementId(BuiltInCategory.OST_Floors));
            if (_cfg.UseRoofs)
                ids.Add(new ElementId(BuiltInCategory.OST_Roofs));
            return ids;
        }

        /// <summary>
        /// A null element or category gives id 0, which matches none of the six duct and pipe
        /// categories (straight, flex and fabrication for each), so the result is false. Any
        /// exception while reading the id also yields false.
        /// </summary>
        private static bool IsDuctOrPipeHost(Autodesk.Revit.DB.Element e)
        {
            try {
                var cid = e?.Category?.Id == null ? (long?)null : FentaRel.Models.ElementIdCompat.IntegerValueCompat(e.Category.Id);
                long id = cid ?? 0;
                return id == (long)BuiltInCategory.OST_DuctCurves
                    || id == (long)BuiltInCategory.OST_FlexDuctCurves
                    || id == (long)BuiltInCategory.OST_FabricationDuctwork
                    || id == (long)BuiltInCategory.OST_PipeCurves
                    || id == (long)BuiltInCategory.OST_FlexPipeCurves
                    || id == (long)BuiltInCategory.OST_FabricationPipework;
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts as an empty report so callers can read it before any placement run without a null
        /// check.
        /// </summary>
        public FentaRel.Services.Hangers.HangerPlacementReport LastPlacementReport { get; private set; } = new FentaRel.Services.Hangers.HangerPlacementReport();

        /// <summary>
        /// Keys compare without regard to case.
        /// </summary>
        private readonly Dictionary<string, Autodesk.Revit.DB.FabricationServiceButton> _buttonCache
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Cached riser-clamp symbols by nominal size.</summary>
        private readonly Dictionary<string, Autodesk.Revit.DB.FamilySymbol> _riserClampSymbolsBySize
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool ShowProgress { get; set; } = true;

        private Dictionary<long, List<HangerRunLayout.Point>> _placedRunStations = new Dictionary<long, List<HangerRunLayout.Point>>();

        /// <summary>
        /// Migration runs before the sync so the sync works on the migrated support list. A null
        /// cfg skips both calls. Exceptions from either call are swallowed, so the service is still
        /// built when the fabrication configuration cannot be read.
        /// </summary>
        public HangerService(Document doc, HangerSettings cfg)
        {
            _doc = doc;
            _cfg = cfg;
            try
            {
                cfg?.EnsureSupportsMigrated();
                cfg?.SyncSupportsFromLoadedServices(GetFabricationSupportServicesCached(doc));
            }
            catch { }
        }

        /// <summary>
        /// The cache key is the loaded-service count plus the document path, or the title when the
        /// path is empty. For example, the same saved project with 12 services loaded on two calls
        /// returns the cached list; after a 13th service loads, the list is rebuilt. If the count
        /// cannot be read it stays -1, the cache is bypassed and the result is rebuilt.
        /// </summary>
        public static IList<FabSupportInfo> GetFabricationSupportServicesCached(Document doc)
        {
            int serviceCount = -1;
            try
            {
                FabricationConfiguration config = FabricationConfiguration.GetFabricationConfiguration(doc);
                if (config != null)
                    serviceCount = GetLoadedServicesSafe(config).Count;
            }
            catch { }

            // Unsaved documents have no path, so the title stands in as the key.
            string docKey = "";
            try { docKey = doc?.PathName ?? ""; } catch { }
            if (string.IsNullOrEmpty(docKey))
            {
                try { docKey = doc?.Title ?? ""; } catch { }
            }

            // All three parts must match; a hit returns the same list instance, not a copy.
            if (_supportsCache != null && serviceCount >= 0 && serviceCount == _supportsCacheServiceCount
                && string.Equals(docKey, _supportsCacheDocKey, StringComparison.Ordinal))
                return _supportsCache;

            IList<FabSupportInfo> supports = GetFabricationSupportServices(doc);
            _supportsCache = supports;
            _supportsCacheServiceCount = serviceCount;
            _supportsCacheDocKey = docKey;
            return supports;
        }

        /// <summary>
        /// Gathers every button name from every palette of every loaded service, deduplicated
        /// without regard to case and sorted. A failing palette or button is skipped. An exception
        /// elsewhere keeps the names found so far.
        /// </summary>
        public static List<string> GetAllFabricationServiceButtonNames(Document doc)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            FabricationConfiguration config;
            try { config = FabricationConfiguration.GetFabricationConfiguration(doc); }
            catch { return new List<string>(); }
            if (config == null)
                return new List<string>();

            try
            {
                foreach (FabricationService service in GetLoadedServicesSafe(config))
                {
                    if (service == null) continue;
                    int paletteCount = 0;
                    try { paletteCount = service.PaletteCount; } catch { }
                    for (int palette = 0; palette < paletteCount; palette++)
                    {
                        int buttonCount;
                        try { buttonCount = service.GetButtonCount(palette); }
                        catch { continue; }
                        for (int index = 0; index < buttonCount; index++)
                        {
                            FabricationServiceButton button;
                            try { button = service.GetButton(palette, index); }
                            catch { continue; }
                            if (button != null && !string.IsNullOrEmpty(button.Name))
                                names.Add(button.Name);
                        }
                    }
                }
            }
            catch { }
            return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// ServiceId is the service's index in the loaded-service list, taken before the final sort
        /// by name. The id therefore follows load order, not the returned order. Services with no
        /// hanger-like button are left out.
        /// </summary>
        public static IList<FabSupportInfo> GetFabricationSupportServices(Document doc)
        {
            var result = new List<FabSupportInfo>();
            FabricationConfiguration config;
            try { config = FabricationConfiguration.GetFabricationConfiguration(doc); }
            catch { return result; }
            if (config == null)
                return result;

            try
            {
                IList<FabricationService> services = GetLoadedServicesSafe(config);
                for (int i = 0; i < services.Count; i++)
                {
                    FabricationService service = services[i];
                    if (service == null) continue;
                    List<string> buttons = EnumerateHangerButtonNames(service);
                    if (buttons.Count == 0) continue;
                    result.Add(new FabSupportInfo { ServiceId = i, ServiceName = service.Name, ButtonNames = buttons });
                }
            }
            catch { }
            result.Sort((a, b) => string.Compare(a.ServiceName, b.ServiceName, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>
        /// Deduplication uses List.Contains, which compares case-sensitively, so two names
        /// differing only in case are both kept. The final sort ignores case.
        /// </summary>
        private static List<string> EnumerateHangerButtonNames(FabricationService svc)
        {
            var names = new List<string>();
            try
            {
                int paletteCount = svc.PaletteCount;
                for (int palette = 0; palette < paletteCount; palette++)
                {
                    int buttonCount;
                    try { buttonCount = svc.GetButtonCount(palette); }
                    catch { continue; }
                    for (int index = 0; index < buttonCount; index++)
                    {
                        try
                        {
                            FabricationServiceButton button = svc.GetButton(palette, index);
                            if (button == null || string.IsNullOrEmpty(button.Name)) continue;
                            if (!LooksLikeHanger(button.Name)) continue;
                            if (!names.Contains(button.Name))
                                names.Add(button.Name);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// Plain substring test on the lowercased name, so "Clevis Hanger 2in" and "Pipe Supports"
        /// both match, as does any longer word containing a keyword.
        /// </summary>
        private static bool LooksLikeHanger(string buttonName)
        {
            string lower = buttonName.ToLowerInvariant();
            return lower.Contains("hanger") || lower.Contains("support") || lower.Contains("strut")
                || lower.Contains("clevis") || lower.Contains("trapeze") || lower.Contains("riser clamp")
                || lower.Contains("roller");
        }

        /// <summary>
        /// Reads service names from fabrication parts actually placed in the host document and in
        /// each loaded link, not from the configuration. Names are deduplicated without regard to
        /// case and sorted; a null document gives an empty list.
        /// </summary>
        public static IList<string> GetProjectFabricationServiceNames(Document doc)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (doc == null)
                return new List<string>();

            CollectServicesFromDoc(doc, names);
            try
            {
                foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    Document linkDoc = null;
                    // A link that is not loaded gives no document and is skipped.
                    try { linkDoc = link.GetLinkDocument(); } catch { }
                    if (linkDoc != null)
                        CollectServicesFromDoc(linkDoc, names);
                }
            }
            catch { }
            return names.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Adds each non-blank service name to the shared set; an exception ends the scan, but
        /// names already added stay in the set.
        /// </summary>
        private static void CollectServicesFromDoc(Document d, HashSet<string> sink)
        {
            try
            {
                foreach (FabricationPart part in new FilteredElementCollector(d).OfClass(typeof(FabricationPart)).Cast<FabricationPart>())
                {
                    string serviceName = null;
                    try { serviceName = part.ServiceName; } catch { }
                    if (!string.IsNullOrWhiteSpace(serviceName))
                        sink.Add(serviceName);
                }
            }
            catch { }
        }

        /// <summary>
        /// Lists loaded configuration services rather than placed parts; deduplication here is
        /// case-sensitive, sorting is not.
        /// </summary>
        public static IList<string> GetAllFabricationServiceNames(Document doc)
        {
            var names = new List<string>();
            FabricationConfiguration config;
            try { config = FabricationConfiguration.GetFabricationConfiguration(doc); }
            catch { return names; }
            if (config == null)
                return names;

            try
            {
                IList<FabricationService> services = GetLoadedServicesSafe(config);
                for (int i = 0; i < services.Count; i++)
                {
                    FabricationService service = services[i];
                    if (service != null && !string.IsNullOrEmpty(service.Name) && !names.Contains(service.Name))
                        names.Add(service.Name);
                }
            }
            catch { }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// Returns an empty list on any exception, so callers can iterate without a null check.
        /// </summary>
        private static IList<FabricationService> GetLoadedServicesSafe(FabricationConfiguration cfg)
        {
            try { return cfg.GetAllLoadedServices(); }
            catch { return new List<FabricationService>(); }
        }

        /// <summary>
        /// Same walk as the hanger-button enumeration but with no keyword filter.
        /// </summary>
        private static List<string> EnumerateButtonNames(FabricationService svc)
        {
            var names = new List<string>();
            try
            {
                int paletteCount = svc.PaletteCount;
                for (int palette = 0; palette < paletteCount; palette++)
                {
                    int buttonCount;
                    try { buttonCount = svc.GetButtonCount(palette); }
                    catch { continue; }
                    for (int index = 0; index < buttonCount; index++)
                    {
                        try
                        {
                            FabricationServiceButton button = svc.GetButton(palette, index);
                            if (button != null && !string.IsNullOrEmpty(button.Name) && !names.Contains(button.Name))
                                names.Add(button.Name);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// Three checks in order, the first true winning: stored route intent, then the fabrication
        /// service name, then the system name parameter. The parameter's value string is preferred
        /// over its raw string, and a missing parameter gives an empty string, which is not
        /// underground.
        /// </summary>
        public static bool IsUnderground(Element elem)
        {
            if (FentaRel.Services.Electrical.ConduitRouteIntentStorage.IsUnderground(elem))
                return true;
            if (elem is FabricationPart part && ContainsUG(part.ServiceName))
                return true;
            Parameter systemParam = elem.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
            string systemName = systemParam?.AsValueString() ?? systemParam?.AsString() ?? "";
            return ContainsUG(systemName);
        }

        /// <summary>
        /// Matches UG, U/G or underground as a whole token, ignoring case. A letter or digit on
        /// either side blocks the match: "UG-Storm" and "Storm U/G" match, but "PLUG" and "UG2" do
        /// not.
        /// </summary>
        private static bool ContainsUG(string s)
        {
            if (string.IsNullOrEmpty(s))
                return false;
            return Regex.IsMatch(s, @"(?<![\p{L}\p{N}])(?:UG|U/G|underground)(?![\p{L}\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
