/*
 * Holds the option, result and trace types for the terminal drop router, the log writer that
 * records each run, type resolvers for flex duct and mechanical system types, a guarded connector
 * join, the button-name token tables, and the pick filters. DropLog is used in order: RunHeader
 * records the Options once, Terminal writes one DropTrace block per terminal, Palette lists a
 * service's buttons the first time that service is seen, and RunFooter writes the RouteResult
 * totals. Every log step swallows its own errors, so a broken log folder or a bad format string
 * never stops routing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FentaRel.Models;
using FentaRel.Services.Clash;
using FentaRel.Services.Clash.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Selection;
using MepFlowDirection = Autodesk.Revit.DB.FlowDirectionType;

namespace FentaRel.Services.Routing
{
    public sealed partial class TerminalDropRouteService
    {
        // ---------- Options ----------
        public sealed class Options
        {
            /// <summary>
            /// RunHeader skips null rules and prints each remaining rule with its ToString; a null
            /// or empty list is logged as "cfm bands: none".
            /// </summary>
            public List<CfmSizingRule> CfmRules;
            public bool TapWithDamper;

            // Picks. -1 / "" = automatic matching.
            public int ServiceId = -1;
            public int TapItemIndex = -1;
            public int StraightItemIndex = -1;
            public int ElbowItemIndex = -1;
            public int ReducerItemIndex = -1;
            /// <summary>
            /// RunHeader logs this with at most one decimal, so 3.25 shows as "3.3in".
            /// </summary>
            public double StraightOffsetToleranceInches = 3.0;
            public bool AllowOffsetRouting = true;

            public bool UseCfmSizing = true;
            public bool AddFlex = true;
            public string FlexDuctTypeName = "";
            public string DuctSystemTypeName = "";

            public string TapButtonName = "";
            public string StraightButtonName = "";
            public string ElbowButtonName = "";
            public string ReducerButtonName = "";
            public string TapShape = "round";

            public string RoutingMode = "auto";

            public bool AvoidClashes = true;
            public bool IncludeLinksInClash = true;
            public double ClashBufferInches = 1.0;
        }

        // ---------- Result ----------
        public sealed class RouteResult
        {
            /// <summary>
            /// RunFooter reads TerminalsProcessed, RoutesCreated, Failed and Warnings.Count from
            /// this object.
            /// </summary>
            public bool Ok;
            public int TerminalsProcessed;
            public int RoutesCreated;
            public int Failed;
            /// <summary>
            /// Both lists start empty rather than null, so RunFooter can read Warnings.Count on a
            /// result that never received a warning.
            /// </summary>
            public List<string> Warnings = new List<string>();
            public List<ElementId> CreatedPartIds = new List<ElementId>();
            public string Error = "";
            public string LogPath = "";
        }

        private sealed class ButtonHit
        {
            public FabricationServiceButton Button;
            public int Score;
            public int Order;
        }

        // ---------- per-terminal diagnostic trace ----------
        /// Everything the engine decided for one terminal: sizes, service buttons, geometry,
        /// and whether the parts were committed or rolled back. One of these lands in
        /// the terminal-drops log per terminal.
        private sealed class DropTrace
        {
            public long TerminalId;
            public long MainId;
            public XYZ TapPoint;
            /// <summary>
            /// Terminal reads .Length on HostShape, TapButton, OutletShape, AimTurn, Route,
            /// StraightClash, SquareAim, NeckHeldBy, NeckOutcome, RigidPlan, RigidTarget,
            /// RigidShort, StraightButton, ReducerButton and ElbowButton, so these fields start as
            /// "" and must not be set to null.
            /// </summary>
            public string Level = "";
            public string Service = "";
            public string HostShape = "";
            public double MainSizeIn;
            public double NeckIn;
            public double Cfm;
            public double TargetIn;
            public double FlexRuleFt;
            public string TapCandidates = "";
            public string TapButton = "";

            public int TapProductEntries;
            public string TapCreate = "";
            public string TapPlacedVia = "";
            public string OutletShape = "";
            public double OutletIn;
            public string OutletDir = "";
            /// <summary>
            /// The aim values start as NaN so that Num prints "n/a" for any value never measured,
            /// instead of a misleading 0.00.
            /// </summary>
            public double AimBefore = double.NaN;
            public double AimQuality = double.NaN;
            public string AimTurn = "";
            public string AimNote = "";
            public double AimDot = double.NaN;
            public double OffsetIn;
            public string StraightClash = "";
            public string Route = "";
            public string FlexPlan = "";
            public string StationNote = "";
            public string SquareAim = "";
            public string SquareNote = "";
            public string RigidPlan = "";
            public string RigidShape = "";
            public string RigidTarget = "";

            public string TapFaces = "";
            public string TapSizeHow = "";
            /// <summary>
            /// Terminal logs this only when its magnitude exceeds Eps, and it prints the absolute
            /// value, so the log does not show which way the tap moved.
            /// </summary>
            public double StationShiftIn;
            public double RectNeckFlexIn;
            public string NeckHeldBy = "";
            public string NeckOutcome = "";
            public string NeckWarning = "";
            public string RectNeckShape = "";
            public string RectNeckText = "";
            /// <summary>
            /// While this stays NaN, the whole "rigid join" line is left out of the log.
            /// </summary>
            public double RigidJoinMissIn = double.NaN;
            public string RigidShort = "";
            public string RigidElbows = "";
            public ElementId FlexElemId;
            public int NeckConnId;
            public ElementId TerminalElemId;

            public string StraightButton = "";
            public string StraightCreate = "";
            public double StraightSizeIn;
            public string StraightSizeHow = "";
            public string StraightLengthHow = "";
            public string ReducerButton = "";
            public string ReducerCreate = "";
            public string Flex = "";
            public string ElbowButton = "";
            public string ElbowCreate = "";
            public string ElbowRot = "";
            public string ElbowAim = "";
            public double GapFt;
            /// <summary>
            /// The "lengths" line is written only when GapFt is above zero; FlexActualFt is
            /// appended only when it is above zero too.
            /// </summary>
            public double RigidFt;
            public double FlexFt;
            public double FlexActualFt;
            public string FitResult = "";
            public string PostClash = "";
            public string Optimize = "";
            public int PartsCreated;
            /// <summary>
            /// Selects the outcome line: OK with PartsCreated, or FAILED with Error, described as
            /// rolled back.
            /// </summary>
            public bool Ok;
            public string Error = "";
        }

        // ---------- log file ----------
        private sealed class DropLog
        {
            /// <summary>
            /// Left empty when the log path could not be built; Write then returns without doing
            /// anything.
            /// </summary>
            public string FilePath { get; }
            /// <summary>
            /// Keyed by service id, so each service's palettes are written once per DropLog. A
            /// service whose id could not be read is keyed as -1, so only the first such service
            /// gets logged.
            /// </summary>
            private readonly HashSet<int> _palettesLogged = new HashSet<int>();

            /// <summary>
            /// Any exception while building the folder or path leaves FilePath empty, which turns
            /// logging off instead of failing the run.
            /// </summary>
            public DropLog()
            {
                string p = "";
                try
                {
                    string dir = Path.Combine(App.UserDataDir, "logs");
                    Directory.CreateDirectory(dir);
                    // Every run appends to this one file; nothing here clears or rotates it.
                    p = Path.Combine(dir, "terminal-drops.log");
                }
                catch { p = ""; }
                FilePath = p;
            }

            private void Write(string text)
            {
                if (string.IsNullOrEmpty(FilePath)) return;
                // Each call opens, appends and closes the file. Write errors are dropped so that
                // logging cannot interrupt routing.
                try { File.AppendAllText(FilePath, text + Environment.NewLine, Encoding.UTF8); } catch { }
            }

            /// <summary>
            /// A null document or an unreadable Title gives an empty title; the header is still
            /// written.
            /// </summary>
            public void RunHeader(Document doc, Options o)
            {
                string title = "";
                try { title = doc?.Title ?? ""; } catch { }
                var sb = new StringBuilder();
                // The timestamp uses local time, and the per-terminal lines use the same clock.
                sb.AppendLine("==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  Terminal Drops run  doc=\"" + title + "\"");
                sb.AppendLine(Inv("     options: mode={0} tapShape={1} damper={2} cfmSizing={3} addFlex={4} offsetRouting={5} straightTol={6:0.#}in clash={7} links={8} buffer={9:0.#}in",
                    o.RoutingMode, o.TapShape, o.TapWithDamper, o.UseCfmSizing, o.AddFlex, o.AllowOffsetRouting, o.StraightOffsetToleranceInches,
                    o.AvoidClashes, o.IncludeLinksInClash, o.ClashBufferInches));
                sb.AppendLine(Inv("     overrides: service={0} tap=\"{1}\"/{2} straight=\"{3}\"/{4} elbow=\"{5}\"/{6} reducer=\"{7}\"/{8} flexType=\"{9}\" system=\"{10}\"",
                    o.ServiceId, o.TapButtonName, o.TapItemIndex, o.StraightButtonName, o.StraightItemIndex,
                    o.ElbowButtonName, o.ElbowItemIndex, o.ReducerButtonName, o.ReducerItemIndex,
                    o.FlexDuctTypeName, o.DuctSystemTypeName));
                if (o.CfmRules != null && o.CfmRules.Count > 0)
                    sb.AppendLine("     cfm bands: " + string.Join(" | ", o.CfmRules.Where(r => r != null).Select(r => r.ToString())));
                else
                    sb.AppendLine("     cfm bands: none");
                // TrimEnd removes the StringBuilder's trailing newline, because Write adds its
                // own.
                Write(sb.ToString().TrimEnd());
            }

            /// <summary>
            /// Builds one block per terminal. Line drops every key whose value is empty, so only
            /// the stages the engine actually reached appear. The run's warning list, if any,
            /// follows the outcome.
            /// </summary>
            public void Terminal(DropTrace t, List<string> warnings)
            {
                if (t == null) return;
                var sb = new StringBuilder();
                sb.AppendLine(Inv("-- terminal {0}  main {1}  tapPoint={2}  {3}",
                    t.TerminalId, t.MainId, Fmt(t.TapPoint), DateTime.Now.ToString("HH:mm:ss")));
                Line(sb, "level", t.Level);
                Line(sb, "service", t.Service);
                if (t.HostShape.Length > 0)
                    Line(sb, "main", Inv("{0} {1:0.##} in", t.HostShape, t.MainSizeIn));
                // The sizes line appears only once a target size above zero was set.
                if (t.TargetIn > 0)
                    Line(sb, "sizes", Inv("neck {0:0.##} in  cfm {1:0}  run {2:0.##} in  flex rule {3:0.##} ft",
                        t.NeckIn, t.Cfm, t.TargetIn, t.FlexRuleFt));
                Line(sb, "tap candidates", t.TapCandidates);
                Line(sb, "tap faces", t.TapFaces);
                if (t.TapButton.Length > 0)
                    Line(sb, "tap", Inv("\"{0}\"  created via {1}  placed via {2}  product entries {3}  size {4}",
                        t.TapButton, t.TapCreate, t.TapPlacedVia, t.TapProductEntries, t.TapSizeHow));
                // Example: OutletShape "round", OutletIn 8, AimQuality 0.87, AimBefore 0.5 and
                // AimTurn "90" give "round 8 in  dir ...  aim 0.87 (was 0.50, turned 90)". With
                // AimTurn empty, the "was/turned" part is left out.
                if (t.OutletShape.Length > 0)
                    Line(sb, "outlet", Inv("{0} {1:0.##} in  dir {2}  aim {3}{4}  toward {5}  {6}",
                        t.OutletShape, t.OutletIn, t.OutletDir, Num(t.AimQuality),
                        t.AimTurn.Length > 0 ? Inv(" (was {0}, turned {1})", Num(t.AimBefore), t.AimTurn) : "",
                        Num(t.AimDot), t.AimNote));
                if (t.Route.Length > 0)
                    Line(sb, "route", Inv("{0}  lateral offset {1:0.##} in  straight clash: {2}", t.Route, t.OffsetIn,
                        t.StraightClash.Length > 0 ? t.StraightClash : "none"));
                Line(sb, "flex plan", t.FlexPlan);
                if (Math.Abs(t.StationShiftIn) > Eps)
                    Line(sb, "tap station", Inv("moved {0:0.##} in along the main to line up with the diffuser", Math.Abs(t.StationShiftIn)));
                // StationNote uses the same "tap station" key, so a block can show two "tap
                // station" lines: the shift and the note.
                Line(sb, "tap station", t.StationNote);
                if (t.SquareAim.Length > 0)
                    Line(sb, "tap aim", "squared " + t.SquareAim + " for the rigid runout");
                Line(sb, "tap aim", t.SquareNote);
                if (t.NeckHeldBy.Length > 0)
                    Line(sb, "neck", "was connected to " + t.NeckHeldBy + (t.NeckOutcome.Length > 0 ? "; " + t.NeckOutcome : ""));
                if (t.RigidPlan.Length > 0)
                    Line(sb, "rigid plan", t.RigidPlan + (t.RigidTarget.Length > 0 ? "; ends on " + t.RigidTarget : ""));
                if (!double.IsNaN(t.RigidJoinMissIn))
                    Line(sb, "rigid join", Inv("run ends {0:0.###} in from the part on the neck{1}", t.RigidJoinMissIn,
                        t.RigidShort.Length > 0 ? "; short straights " + t.RigidShort : ""));
                if (t.GapFt > 0)
                    Line(sb, "lengths", Inv("gap {0:0.##} ft  rigid {1:0.##} ft  flex {2:0.##} ft{3}", t.GapFt, t.RigidFt, t.FlexFt,
                        t.FlexActualFt > 0 ? Inv(" (along its bend {0:0.##} ft)", t.FlexActualFt) : ""));
                if (t.StraightButton.Length > 0)
                    Line(sb, "straight", Inv("\"{0}\"  created via {1}  size {2:0.##} in ({3})  length {4}",
                        t.StraightButton, t.StraightCreate, t.StraightSizeIn, t.StraightSizeHow, t.StraightLengthHow));
                if (t.ReducerButton.Length > 0)
                    Line(sb, "reducer", Inv("\"{0}\"  created via {1}", t.ReducerButton, t.ReducerCreate));
                Line(sb, "flex", t.Flex);
                if (t.ElbowButton.Length > 0)
                    Line(sb, "elbow", Inv("\"{0}\"  created via {1}  rotation {2}  aim {3}  fit {4}",
                        t.ElbowButton, t.ElbowCreate, t.ElbowRot, t.ElbowAim, t.FitResult));
                Line(sb, "post clash", t.PostClash);
                Line(sb, "optimize", t.Optimize);
                sb.AppendLine(t.Ok
                    ? Inv("   outcome: OK ({0} parts committed)", t.PartsCreated)
                    : "   outcome: FAILED, rolled back: " + t.Error);
                // These warnings come from the caller's list and are written under this terminal's
                // block with a "warn:" prefix.
                if (warnings != null)
                {
                    foreach (string w in warnings) sb.AppendLine("   warn: " + w);
                }
                Write(sb.ToString().TrimEnd());
            }

            /// <summary>
            /// The totals come straight from the result; the warnings count is the whole run's
            /// list, not a per-terminal figure.
            /// </summary>
            public void RunFooter(RouteResult r)
            {
                Write(Inv("==== done: {0} terminals, {1} routed, {2} failed, {3} warnings",
                    r.TerminalsProcessed, r.RoutesCreated, r.Failed, r.Warnings.Count));
            }

            /// which buttons a service lists, per palette (logged once per service)
            public void Palette(FabricationService svc)
            {
                // Lists every palette of a service with its button names in palette and button
                // order, under the service name and id.
                if (svc == null) return;
                int sid = -1;
                try { sid = svc.ServiceId; } catch { }
                // HashSet.Add returns false for an id already logged, so later calls for the same
                // service write nothing.
                if (!_palettesLogged.Add(sid)) return;
                var sb = new StringBuilder();
                sb.AppendLine(Inv("   palettes of service \"{0}\" (id {1}):", SafeName(svc), sid));
                try
                {
                    // Each palette name, button count and button name is read in its own try, so
                    // one bad read leaves an empty entry or a zero count instead of ending the
                    // listing. The outer catch only handles failures outside those reads, such as
                    // reading PaletteCount, and the partial text is still written.
                    for (int p = 0; p < svc.PaletteCount; p++)
                    {
                        string pn = "";
                        try { pn = svc.GetPaletteName(p) ?? ""; } catch { }
                        var names = new List<string>();
                        int bc = 0;
                        try { bc = svc.GetButtonCount(p); } catch { }
                        for (int b = 0; b < bc; b++)
                        {
                            string bn = "";
                            try { bn = svc.GetButton(p, b)?.Name ?? ""; } catch { }
                            names.Add(bn);
                        }
                        // Example output: "[0] Fittings: Saddle Tap | Spiral Duct", with " | "
                        // between button names and an empty slot where a name could not be read.
                        sb.AppendLine(Inv("     [{0}] {1}: {2}", p, pn, string.Join(" | ", names)));
                    }
                }
                catch (Exception ex) { sb.AppendLine("     (palette read failed: " + ex.Message + ")"); }
                Write(sb.ToString().TrimEnd());
            }

            /// <summary>
            /// Null or empty values produce no line, which is how unset trace fields stay out of
            /// the log.
            /// </summary>
            private static void Line(StringBuilder sb, string key, string value)
            {
                if (string.IsNullOrEmpty(value)) return;
                sb.AppendLine("   " + key + ": " + value);
            }

            private static string Num(double v) => double.IsNaN(v) ? "n/a" : v.ToString("0.00", CultureInfo.InvariantCulture);

            /// <summary>
            /// Formats with the invariant culture so decimals always use a dot, whatever the
            /// machine's locale. If the format fails, the raw format string is returned instead of
            /// an exception.
            /// </summary>
            private static string Inv(string format, params object[] args)
            {
                try { return string.Format(CultureInfo.InvariantCulture, format, args); }
                catch { return format; }
            }
        }

        /// <summary>
        /// Resolves in this order: an exact case-insensitive name match, then the first type whose
        /// name contains the given text, then the first type with a Round shape, then the first
        /// whose name contains "round", then the first type found. Returns null only when the
        /// document has no flex duct types. Example: "flex" with no exact match picks the first
        /// type whose name contains "flex".
        /// </summary>
        private FlexDuctType ResolveFlexType(string name)
        {
            var types = new FilteredElementCollector(_doc).OfClass(typeof(FlexDuctType))
                .Cast<FlexDuctType>().ToList();
            if (types.Count == 0) return null;
            if (!string.IsNullOrWhiteSpace(name))
            {
                var byName = types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                          ?? types.FirstOrDefault(t => t.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                if (byName != null) return byName;
            }

            var round = types.FirstOrDefault(t => SafeFlexShape(t) == ConnectorProfileType.Round);
            if (round == null) round = types.FirstOrDefault(t => t.Name.IndexOf("round", StringComparison.OrdinalIgnoreCase) >= 0);
            return round ?? types[0];
        }

        /// <summary>
        /// If reading Shape throws, -1 is returned; it never equals ConnectorProfileType.Round, so
        /// that type is never chosen as the round fallback.
        /// </summary>
        private static ConnectorProfileType SafeFlexShape(FlexDuctType t)
        {
            try { return t.Shape; } catch { return (ConnectorProfileType)(-1); }
        }

        /// <summary>
        /// Tries name matching the same way as ResolveFlexType, then a system type whose
        /// classification matches the neck connector's duct system type, then a type named with
        /// "supply", then the first type. Returns null only when the document has no mechanical
        /// system types.
        /// </summary>
        private MechanicalSystemType ResolveSystemType(string name, Connector neck = null)
        {
            var types = new FilteredElementCollector(_doc).OfClass(typeof(MechanicalSystemType))
                .Cast<MechanicalSystemType>().ToList();
            if (types.Count == 0) return null;
            if (!string.IsNullOrWhiteSpace(name))
            {
                var byName = types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                          ?? types.FirstOrDefault(t => t.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                if (byName != null) return byName;
            }

            string cls = "";
            // With no neck, or an unreadable system type, this step is skipped. The match compares
            // enum member names as text, so it succeeds only when both enums use the same name,
            // such as SupplyAir.
            try { cls = (neck?.DuctSystemType.ToString()) ?? ""; } catch { }
            if (cls.Length > 0)
            {
                var match = types.FirstOrDefault(t =>
                {
                    try { return t.SystemClassification.ToString() == cls; }
                    catch { return false; }
                });
                if (match != null) return match;
            }
            // fall back to a type named supply, else the first type
            return types.FirstOrDefault(t => t.Name.IndexOf("supply", StringComparison.OrdinalIgnoreCase) >= 0) ?? types[0];
        }

        /// <summary>
        /// Returns false with a message for a null connector or for any exception from ConnectTo. A
        /// RegenerationFailedException is not caught here and reaches the caller.
        /// </summary>
        private static bool TryConnectPlain(Connector a, Connector b, out string message)
        {
            message = "";
            if (a == null || b == null)
            {
                message = "null connector";
                return false;
            }
            try
            {
                a.ConnectTo(b);
                return true;
            }
            catch (Exception ex) when (!(ex is RegenerationFailedException))
            {
                message = ex.Message;
                return false;
            }
        }

        // ---------- button name tokens ----------
        private static readonly string[] RectHostSquareTapTokens = { "tap", "sq tap", "square tap", "rect tap", "rectangular tap" };
        /// <summary>
        /// Each part kind has a positive list and a negative list of name fragments. Some fragments
        /// move between hosts: "collar", "heto" and "shoe" are positives for a round tap on a
        /// rectangular main but negatives for a saddle tap on a round main.
        /// </summary>
        private static readonly string[] RectHostSquareTapNegatives = { "square to round", "conical", "saddle", "collar", "heto", "take off", "takeoff", "take-off", "tee", "lateral", "cross", "rec on round", "boot", "shoe" };
        private static readonly string[] RectHostRoundTapTokens = { "conical tap", "spun press-on collar", "press-on collar", "collar", "tapered heto", "heto", "conical", "shoe" };
        private static readonly string[] RectHostRoundTapNegatives = { "saddle", "square", "sq ", "rect", "take off", "takeoff", "take-off", "tee", "lateral", "cross", "boot" };
        private static readonly string[] RoundHostTapTokens = { "saddle tap", "conical saddle tap", "saddle" };
        private static readonly string[] RoundHostTapNegatives = { "square", "sq ", "rect", "square to round", "take off", "takeoff", "take-off", "tee", "lateral", "cross", "boot", "shoe", "collar", "heto" };
        private static readonly string[] DamperTokens = { "damper", "w vd", "wvd", "w-vd", "with vd" };
        private static readonly string[] StraightNameTokens = { "spiral duct", "spiral", "round duct", "tube", "duct" };
        private static readonly string[] StraightNegativeTokens = { "rectangular", "rect", "square", "sq ", "oval", "flat", "coupling", "bend", "elbow", "tap", "reducer", "tee", "lateral", "offset", "cap", "collar", "heto", "cross", "transition", "canvas", "access", "damper", "hanger", "sleeve", "strap", "logo", "bought out" };
        /// <summary>
        /// The elbow lists end with the bare angles "45" and "90", after the more specific bend and
        /// elbow phrases.
        /// </summary>
        private static readonly string[] Elbow45NameTokens = { "45° bend", "45 bend", "bend - 45", "45 elbow", "elbow 45", "45 deg", "45" };
        private static readonly string[] Elbow90NameTokens = { "90° bend", "90 bend", "bend - 90", "90 elbow", "elbow 90", "90 deg", "90" };
        private static readonly string[] ElbowNegativeTokens = { "rectangular", "rect", "square", "sq ", "take off", "takeoff", "take-off", "lateral", "tee", "tap", "cheek", "cross" };
        private static readonly string[] ReducerNameTokens = { "reducer - c", "reducer - e", "reducer", "concentric", "eccentric" };
        private static readonly string[] ReducerNegativeTokens = { "rectangular", "rect", "square", "sq ", "with vd", "w vd", "damper", "lateral", "tee", "cross" };

        /// <summary>
        /// Matches a mixed number such as "1-1/2" (groups 1-3), a fraction such as "3/4" (groups
        /// 4-5), or a plain or decimal number such as "12.5" (group 6). The mixed form is tried
        /// first, so "1-1/2" is read whole rather than as "1" and then "1/2".
        /// </summary>
        private static readonly Regex InchNumber = new Regex(@"(\d+)-(\d+)/(\d+)|(\d+)/(\d+)|(\d+(?:\.\d+)?)", RegexOptions.Compiled);

        // ---------- selection filters ----------
        private sealed class AirTerminalFilter : ISelectionFilter
        {
            /// <summary>
            /// Allows only family instances in the Duct Terminal category. Any exception while
            /// reading the category rejects the element.
            /// </summary>
            public bool AllowElement(Element e)
            {
                try
                {
                    if (!(e is FamilyInstance)) return false;
                    return e.Category != null
                        && e.Category.Id.IntegerValueCompat() == (int)BuiltInCategory.OST_DuctTerminal;
                }
                catch { return false; }
            }
            /// <summary>
            /// Once an element passes, every reference on it is allowed.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => true;
        }

        private sealed class FabDuctFilter : ISelectionFilter
        {
            /// <summary>
            /// Allows only fabrication parts in the Fabrication Ductwork category, rejecting the
            /// element on any exception, the same way as the terminal filter.
            /// </summary>
            public bool AllowElement(Element e)
            {
                try
                {
                    if (!(e is FabricationPart)) return false;
                    return e.Category != null
                        && e.Category.Id.IntegerValueCompat() == (int)BuiltInCategory.OST_FabricationDuctwork;
                }
                catch { return false; }
            }
            public bool AllowReference(Reference r, XYZ p) => true;
        }
    }
}
