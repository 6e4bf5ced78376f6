using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Services;

/// <summary>
/// A single step in a per-connector piping chain. The chain walks outward
/// from the pump's supply/return connector, alternating between "place an
/// accessory as a free coupling" and "draw a trunk pipe perpendicular to
/// it". The place-trunk-place cycle is what replaces the generic
/// SimpleCouplingDirect (Graph-5 X_pipe adapter), which used to host a
/// nipple + reducing couplings inline.
/// </summary>
public enum ChainStepKind
{
    /// <summary>
    /// The numeric values of the members follow their declaration order, so add new kinds at the
    /// end if these values are ever stored as numbers.
    /// </summary>
    Itm,
    Rfa,
    Pipe,
    /// <summary>
    /// Run-tap elbow-insert. Reads the ITM's reference run length (connector
    /// local X), subtracts a boundary margin, and splits into N upstream
    /// pieces + accessory + N downstream pieces.
    /// </summary>
    Tap,
    /// <summary>
    /// Size-conditional dispatch: at execute time, reads the upstream
    /// running pipe diameter, walks the branch list, and runs the first
    /// branch whose [MinDiamIn, MaxDiamIn] range covers it. Empty chain if
    /// no branch matches (already-correct size).
    /// </summary>
    SizeConditional
}

/// <summary>
/// Base step. <see cref="OrientationDeg"/> is an RFA-specific legacy field
/// (absolute degrees for placed MEP fittings); <see cref="Orient"/> is the
/// per-step fitting orientation bit-mask consumed by
/// <see cref="FittingRotation.Apply"/>, populated from
/// <c>fitting_configs.json</c> via
/// <see cref="FabricationFittingCatalog.ApplyOrientation"/>. Ignored by the
/// other step kinds (their placement path does not call
/// <see cref="FittingRotation.Apply"/>).
/// </summary>
public abstract class ChainStep
{
    /// <summary>
    /// Abstract and fixed per subclass, so a dispatch over Kind always matches the runtime type.
    /// </summary>
    public abstract ChainStepKind Kind { get; }
    /// <summary>Degrees. Applied to ITM / RFA placements; ignored elsewhere.</summary>
    public double OrientationDeg { get; set; }
    /// <summary>
    /// Per-step orientation bit-mask consumed by <see cref="FittingRotation.Apply"/>.
    /// Only <see cref="ItmStep"/> passes it into the placement call; <see cref="RfaStep"/>
    /// uses its own legacy <see cref="OrientationDeg"/> rotation path.
    /// </summary>
    public FittingOrientation Orient { get; set; }
}

/// <summary>
/// Place a plain-jane fitting built through Forge's standard
/// <c>OpenAndGenerate</c> flow (elbows, reducers, unions, valves, tees, caps).
/// Service ID 0 ("None"/"Pipe") falls back to straight-pipe sleeves upstream —
/// this mirrors the behavior of the previous single-accessory FAB Header path.
/// </summary>
public class ItmStep : ChainStep
{
    public override ChainStepKind Kind => ChainStepKind.Itm;

    /// <summary>Which headerNodes palette (0 = CarbonSteel, 1 = Schedule80). Used for metadata; the actual element is picked by name below.</summary>
    public int PaletteIdx { get; set; } = 0;
    /// <summary>Index inside that palette's Buttons array.</summary>
    public int ButtonIdx  { get; set; }
    /// <summary>
    /// -1 means no service is selected; 0 has its own meaning, described in the class summary.
    /// </summary>
    public int ServiceId  { get; set; } = -1;
    /// <summary>
    /// -1 means no condition index is set.
    /// </summary>
    public int ConditionIdx { get; set; } = -1;
    /// <summary>Registry key (e.g. "STD WELD ELBOW 90 LR"). Preferred over ButtonIdx when set — indices drift across palette rebuilds.</summary>
    public string? ServiceName { get; set; }
    /// <summary>
    /// Like ServiceName, a name here is steadier than ButtonIdx when palettes are rebuilt.
    /// </summary>
    public string? ButtonName  { get; set; }
}

/// <summary>
/// Loads an RFA family type and places one instance. Optional
/// <see cref="TypeName"/> falls through to the family's default type when empty.
/// <para>
/// When <see cref="PumpSideSizeIn"/> / <see cref="PipeSideSizeIn"/> are both non-NaN
/// the step is a <b>transition candidate</b>: at execute time, the placed
/// fitting's connectors are read back, and the connector whose nominal
/// diameter matches <see cref="PumpSideSizeIn"/> is connected to the pump's
/// header; the other is wired to the upstream pipe. This covers the two
/// fabricated transition fittings (Style 24 inline adapter, Style 16
/// reducing tee) — the caller no longer hard-codes
/// <see cref="FittingOrientation"/> flip-flops to compensate for whether
/// the placed tee's orientation puts the small side on the left or right.
/// </para>
/// </summary>
public class RfaStep : ChainStep
{
    public override ChainStepKind Kind => ChainStepKind.Rfa;

    /// <summary>
    /// The family to load; TypeName picks a type within that family.
    /// </summary>
    public string? FamilyName { get; set; }
    /// <summary>
    /// Empty or null falls back to the family's default type.
    /// </summary>
    public string? TypeName   { get; set; }
    /// <summary>NominalValue (legacy) or Diameter (current Forge generators)
    /// on the target fitting type. Required when
    /// <see cref="PumpSideSizeIn"/> / <see cref="PipeSideSizeIn"/> are set.</summary>
    public RfaTypeMatch TypeMatch { get; set; } = RfaTypeMatch.Select;

    /// <summary>
    /// Parameter *names* the RFA family uses to expose its small/large face
    /// sizes — varies per family since the generators are hand-authored and
    /// don't share a naming convention. e.g. <c>InSize</c>/<c>OutSize</c>
    /// on the Style 24 inline adapter, <c>Main</c>/<c>Branch</c> on the
    /// Style 16 reducing tee. When null, the placement path skips type-name
    /// pre-finding (the chain author committed to picking a sized type
    /// elsewhere, e.g. hardcoded <see cref="TypeName"/>) rather than guessing
    /// a parameter that may not exist. Dual-aware: at runtime, tries the
    /// instance then the family symbol.
    /// </summary>
    public string? ParamSmallerSize { get; set; }
    /// <summary>
    /// Pairs with ParamSmallerSize; leave both null to skip the pre-selection of a type by size.
    /// </summary>
    public string? ParamLargerSize  { get; set; }
    /// <summary>Optional parameter name to set to the pump-side nominal diameter
    /// after placement + connector assignment (e.g. Style 16 <c>DrainDiameter</c>
    /// for the cap branch). Only honored on transition RFAs — when Pump/Pipe
    /// side disambiguation hasn't fired, this param is left untouched.</summary>
    public string? ParamSingleSize  { get; set; }

    /// <summary>Match FittingConnectorConfig.NominalSizeIn against this
    /// value (case-insensitive, trimmed) when choosing which fitting
    /// connector should face the pump-side header instead of the adjacent
    /// upstream trunk. Example: Style 16 with ("6 in","1 in") + this=1
    /// picks the 1-inch branch over the stacked main-barrel port.
    /// NaN disables the override; the default positional_main_branch
    /// geometric heuristic then applies.</summary>
    public double PumpSideSizeIn { get; set; } = double.NaN;

    /// <summary>Same role, but for the non-pump side (the connector wired
    /// to <c>state.Prev</c>). Used when the larger of the two stacked
    /// ports should actually face upstream. NaN disables.</summary>
    public double PipeSideSizeIn { get; set; } = double.NaN;

    /// <summary>Extra string parameters to set on the instance after placement, for RFA families whose
    /// combobox parameters must be configured post-instantiation (e.g. Pressure Protective's
    /// PressureMeasure / Type / Material). Param names match the RFA's own; values are applied
    /// via the dual-param/symbol setter so both instance- and type-level shared params work.</summary>
    public Dictionary<string, string> ParamEquals { get; set; } = new();
}

/// <summary>
/// Emit a single trunk pipe of the given FMC digit and length. Replaces
/// SimpleCouplingDirect's inline straight sleeve — a chain author puts one
/// of these between every pair of accessories to reproduce the equivalent
/// + straight sleeve subcomponent SimpleCouplingDirect used to host.
/// </summary>
public class PipeStep : ChainStep
{
    /// <summary>
    /// The default values below give a one-foot pipe whose service is resolved through the keyword
    /// cascade.
    /// </summary>
    public override ChainStepKind Kind => ChainStepKind.Pipe;

    /// <summary>Digit of the FMC service; -1 = resolve via <see cref="StraightKeyword"/> keyword cascade.</summary>
    public int ServiceId { get; set; } = -1;
    /// <summary>Case-insensitive substring probed against pump.Name/Service/Description when ServiceId &lt; 0. Empty uses caller default.</summary>
    public string? StraightKeyword { get; set; }
    /// <summary>Length in feet.</summary>
    public double LengthFt { get; set; } = 1.0;
}

/// <summary>
/// Run-tap elbow-insert: reads the ITM connector's local X as the reference run length,
/// subtracts a fixed boundary margin, and splits into N upstream pieces + accessory (auto-
/// oriented toward the header to absorb lateral offset/tag clearance) + N downstream
/// pieces. Used by the Tag-column analog and Branch-column analog hydraulic-table header generators
/// so service-adder RFAs can be placed inline on the pump's barrel without overlapping
/// its body.
/// </summary>
/// <remarks>
/// The placement orte reads the upstream running pipe size at execute time after the
/// first upstream trunk piece is placed, and uses that size for the ITM and header.
/// </remarks>
public class TapStep : ChainStep
{
    /// <summary>
    /// Only Accessory is a nested step; the offset and stub lengths are plain numbers in feet.
    /// </summary>
    public override ChainStepKind Kind => ChainStepKind.Tap;

    /// <summary>Sub-chain placed at the tap point — typically a single <see cref="RfaStep"/> for the service adder.</summary>
    public ChainStep? Accessory { get; set; }
    /// <summary>Distance from the pump's tag-side / upstream-pipe-side connector face to the
    /// tap-elbow connector face, in feet. Lets the lateral fitting sit visibly outside the
    /// pump envelope while the gap hosts the parallel RFA + trunk pieces.</summary>
    public double TapOffsetFt { get; set; } = 0.5;
    /// <summary>Lateral-bypass <c>FittingOrientation</c> for the tap elbow —
    /// <see cref="FittingOrientation.Top"/> arcs the ITM up around the RFA column;
    /// <see cref="FittingOrientation.Bottom"/> arcs it down. Lookup must match a
    /// symmetric pair in <c>fitting_configs.json</c>.
    /// <para>
    /// Direction-relative inside-corner flip: BoltedDryCooler tag-side taps
    /// (pump origin Top) place the tap at pump W about world Z; place_tap_4seg_final's
    /// Side transform mirrors world Y, which maps the unplaced tap's outlet
    /// (pre-rotation +Z) to world +Z. For a pump with headAngle = 180° (tag on
    /// the +X axis at pump origin) — Top sits visually BELOW the tag horizontal.
    /// The mirrored pair (Bottom =
    /// <c>FentaRel.ItmFrame.Fittings.TagRunTapElbowBottom</c>) lands on the visual outside
    /// corner. Chain authors targeting the BoltedDryCooler tag column MUST set this to
    /// <see cref="FittingOrientation.Top"/> with the displayed flip-flop (post-mirror
    /// vertical = Top, which mirrors to Bottom in catalog space).
    /// </para>
    /// </summary>
    public FittingOrientation TapDirection { get; set; } = FittingOrientation.Top;
    /// <summary>Length of each of the two upstream trunk pieces, in feet. The ACCESSORY
    /// piece (placed by auto-orientation) typically absorbs the lateral vertical span
    /// <c>abs(TapOffsetFt) − StubLengthFt</c>; smaller values insert the fitting closer
    /// to the pump.</summary>
    public double StubLengthFt { get; set; } = 0.25;
}

/// <summary>Upstream-size predicate: runs <see cref="Branches"/> in order,
/// firing the first branch whose [MinDiamIn, MaxDiamIn] inclusive range
/// covers the running upstream diameter. Branches with a non-finite
/// bound dispose of "no bound on that side".</summary>
public class SizeConditionalStep : ChainStep
{
    /// <summary>
    /// Runs at most one branch; with no matching branch, or an empty list, nothing is placed.
    /// </summary>
    public override ChainStepKind Kind => ChainStepKind.SizeConditional;
    /// <summary>
    /// Order matters: when ranges overlap, the earlier branch wins, so list narrower ranges first.
    /// </summary>
    public List<SizeConditionalBranch> Branches { get; set; } = new();
}

/// <summary>One arm of a <see cref="SizeConditionalStep"/>. Match when
/// <c>MinDiamIn &lt;= upstreamDiam &lt;= MaxDiamIn</c>. NaN on either side
/// means "no bound on that side" (matches everything from / to that end).</summary>
public class SizeConditionalBranch
{
    /// <summary>
    /// Both bounds are NaN by default, so a new branch matches every diameter until a bound is set.
    /// </summary>
    public double    MinDiamIn { get; set; } = double.NaN;
    /// <summary>
    /// The bound is inclusive, so a branch with MinDiamIn 4 and MaxDiamIn 4 matches only a 4-inch
    /// upstream pipe.
    /// </summary>
    public double    MaxDiamIn  { get; set; } = double.NaN;
    /// <summary>
    /// Marked non-null without holding a value, so a branch built without a Step holds null at run
    /// time.
    /// </summary>
    public ChainStep Step      { get; set; } = null!;
}
