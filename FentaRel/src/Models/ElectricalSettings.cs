using System.Collections.Generic;

namespace FentaRel.Models
{
    // ══════════════════════════════════════════════════════════════════════════
    //  ElectricalSettings — v2.0 conduit routing pipeline parameters
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// NEC / NFPA 70 code-profile template.  The tunable parameters are
    /// bundled into named code profiles so the user can pick "NEC 3-circuits"
    /// rather than tuning each number individually.
    /// </summary>
    public class CodeProfile
    {
        public string Name              { get; set; }
        public string Region            { get; set; }

        /// <summary>Max 3-wire branch circuits per conduit (NEC 2023 = 3).</summary>
        public int    MaxCircuitsPerRun { get; set; } = 3;

        /// <summary>Max fill ratio % to trigger upsize (NEC Table 1 Chapter 9 = 40%).</summary>
        public double MaxFillPercent    { get; set; } = 40.0;

        /// <summary>Circuits at which the ampacity derate kicks in (NEC 310.15(B)(3)(a) = 3).</summary>
        public int    DerateThreshold   { get; set; } = 3;
        public string Note              { get; set; }

        /// <summary>Factory list of bundled code profiles.</summary>
        public static System.Collections.Generic.List<CodeProfile> Presets =>
            new System.Collections.Generic.List<CodeProfile>
            {
                new CodeProfile {
                    // The first entry is the default profile; ElectricalSettings relies on its
                    // position and name.
                    Name = "NEC (US) — 3 circuits / run",
                    Region = "NEC 2023",
                    MaxCircuitsPerRun = 3, MaxFillPercent = 40.0, DerateThreshold = 3,
                    Note = "Standard NEC 310.15(B)(3)(a). 3 branch circuits per conduit avoids the 80% ampacity derate.",
                },
                new CodeProfile {
                    Name = "NEC (US) — 4 circuits with derate",
                    Region = "NEC 2023",
                    MaxCircuitsPerRun = 4, MaxFillPercent = 40.0, DerateThreshold = 3,
                    Note = "Allows 4 circuits per run; conductors must be derated to 80% ampacity.",
                },
                new CodeProfile {
                    Name = "Liberal — 5 circuits / run",
                    Region = "Custom",
                    MaxCircuitsPerRun = 5, MaxFillPercent = 40.0, DerateThreshold = 3,
                    Note = "Some jurisdictions / utilities permit up to 5 circuits per raceway with appropriate derating.",
                },
                new CodeProfile {
                    Name = "IEC (Europe) — 6 circuits",
                    Region = "IEC 60364",
                    MaxCircuitsPerRun = 6, MaxFillPercent = 45.0, DerateThreshold = 4,
                    Note = "IEC 60364 reference grouping factor — actual practice varies by national annex.",
                },
                new CodeProfile {
                    Name = "Custom",
                    Region = "Custom",
                    MaxCircuitsPerRun = 3, MaxFillPercent = 40.0, DerateThreshold = 3,
                    Note = "User-defined — adjust each field manually.",
                },
            };
    }

    /// <summary>
    /// Pipe-rack physical spacing parameters for conduit racks.
    /// </summary>
    public class RackSpacing
    {
        /// <summary>Gap between adjacent conduits (ft). Default 0.5".</summary>
        public double ConduitToConduit { get; set; } = 0.5 / 12.0;

        /// <summary>Minimum end-to-end pad per strut.</summary>
        public double StrutEndPad      { get; set; } = 2.0 / 12.0;

        /// <summary>Maximum horizontal span between struts along a run.</summary>
        public double StrutSpan        { get; set; } = 10.0;

        /// <summary>Distance from the path endpoint to the first strut.</summary>
        public double FirstStrutOffset { get; set; } = 1.0;

        /// <summary>Maximum conduits bundled on a single strut.</summary>
        public int    MaxConduitsPerStrut { get; set; } = 6;

        /// <summary>Maximum single-strut width before splitting to a second tier.
        /// 2.0 ft = 24".</summary>
        public double MaxStrutWidthFt    { get; set; } = 2.0;

        /// <summary>Vertical spacing between hanger tiers when a rack exceeds MaxStrutWidthFt.
        /// 6" default.</summary>
        public double RackTierVerticalSpacingFt { get; set; } = 0.5;

        /// <summary>Preferred family name for the strut.</summary>
        public string StrutFamilyName    { get; set; } = "";

        /// <summary>Preferred type name within StrutFamilyName.</summary>
        public string StrutTypeName      { get; set; } = "";

        /// <summary>Same, but for the small standoff/spacer block used inside each bundle group.</summary>
        public string ClampFamilyName    { get; set; } = "";
        public string ClampTypeName      { get; set; } = "";

        /// <summary>When true (default), clamps are placed along each strut's span.</summary>
        public bool PlaceClamps          { get; set; } = true;

        /// <summary>When true (default), strut fixtures are placed along each elevated
        /// run.  Set false to suppress strut placement while keeping clamps.</summary>
        public bool PlaceStruts          { get; set; } = true;
    }

    /// <summary>
    /// Top-level v2.0 settings.  Captures every parameter the routing commands need.
    /// </summary>
    public class ElectricalSettings
    {
        public string CodeProfileName        { get; set; } = "NEC (US) — 3 circuits / run";
        /// <summary>
        /// Takes a fresh copy of preset 0, so this name and the profile only match while the first
        /// preset keeps this name.
        /// </summary>
        public CodeProfile ActiveProfile     { get; set; } = CodeProfile.Presets[0];

        public double TrunkHeightFt          { get; set; } = 9.0;
        public double TrunkClearanceFt       { get; set; } = 1.0;

        public string ConduitTypeName        { get; set; } = "EMT";
        public bool   RouteAlongGrids        { get; set; } = true;
        public bool   BrightenPanels         { get; set; } = true;
        /// <summary>
        /// Defaults to zero; nothing here sets a stick length.
        /// </summary>
        public double ConduitStickLengthFt   { get; set; }

        public RackSpacing Rack              { get; set; } = new RackSpacing();

        /// <summary>Group leaves by (Destination tap × conduit size) instead of just destination.</summary>
        public bool BundleByConduitSize      { get; set; } = true;

        /// <summary>"rack" (default, struts carry everything) vs "flat".</summary>
        public string RoutingStyle           { get; set; } = "rack";

        /// <summary>When true (default), auto-detect the trunk Z.
        /// Set false to use the explicit TrunkHeightFt override instead.</summary>
        public bool   AutoDetectTrunkZ        { get; set; } = true;

        /// <summary>Clearance from the overhead structure surface to the bottom of
        /// the rack (ft). Default 12".</summary>
        public double RackClearanceAboveCeilingFt  { get; set; } = 1.0;


        /// <summary>Max panel-to-conduit-end routing distance (ft) for the main routing pass.</summary>
        public double MaxDistanceFromPanelFt  { get; set; } = 500.0;
    }
}
