/*
 * Holds the user-defined button models, which are saved and loaded through Newtonsoft.Json. A
 * button carries a script, an ordered chain of task class names, or a blueprint graph of nodes
 * joined by connections. Colors and node geometry are computed on read and marked JsonIgnore, so
 * only the hex strings and the X/Y coordinates are stored. AvailableCommand supplies a fixed
 * catalog of tasks. Each entry pairs a full class name with its display text, a category and a
 * header color hex.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;

namespace FentaRel.Models
{
    // Defines a user-created button that can be task-linked or blueprint-based.
    public class CustomButtonDef
    {
        /// <summary>
        /// Each new instance gets a fresh GUID written as 32 hex digits with no hyphens (the "N"
        /// format). A stored Id read back through the setter replaces it, so a saved button keeps
        /// its identity.
        /// </summary>
        public string               Id               { get; set; } = Guid.NewGuid().ToString("N");
        public CustomButtonMode     Mode             { get; set; }
        public string               Name             { get; set; } = "My Button";
        public string               Description      { get; set; } = "";
        public string               IconLabel        { get; set; } = "?";

        /// <summary>
        /// Parsed from IconColorHex on every read and never serialized, so the hex string is the
        /// only saved color. A string that ColorTranslator.FromHtml rejects throws inside the try
        /// and falls back to RoyalBlue, the same color as the default "#4169E1".
        /// </summary>
        [JsonIgnore]
        public Color IconColor
        {
            get
            {
                try   { return ColorTranslator.FromHtml(IconColorHex); }
                catch { return Color.RoyalBlue; }
            }
        }
        public string IconColorHex     { get; set; } = "#4169E1";
        public string ScriptCode       { get; set; } = "";

        /// <summary>Ordered task chain — one predefined task class name per step, run in sequence.</summary>
        public List<string> CommandChain { get; set; } = new List<string>(); // ordered task chain (BatchRun)
        public BlueprintGraph       Graph            { get; set; } = new BlueprintGraph();
        public string               CompiledDllPath  { get; set; } = "";
        public string               CompiledClass    { get; set; } = "";

        /// <summary>
        /// Combines App.UserDataDir with "CustomButtons" and tries to create that folder on every
        /// read. Any failure is swallowed, so callers still get the path even when the folder could
        /// not be made.
        /// </summary>
        public static string DefaultStoragePath
        {
            get
            {
                string dir = System.IO.Path.Combine(App.UserDataDir, "CustomButtons");
                try { if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }
    }

    // Node-graph for the blueprint programming mode.
    public class BlueprintGraph
    {
        /// <summary>
        /// Nodes and Connections are kept as flat lists. Connections refer to nodes only through
        /// their Id strings, so a node's Id must stay unique and unchanged for its links to
        /// resolve.
        /// </summary>
        public List<BlueprintNode>       Nodes       { get; set; } = new List<BlueprintNode>();
        public List<BlueprintConnection> Connections { get; set; } = new List<BlueprintConnection>();
    }

    public class BlueprintNode
    {
        /// <summary>
        /// Shared layout sizes for every node. Bounds and the two port points are built from W and
        /// H, so changing these moves where the ports sit.
        /// </summary>
        [JsonIgnore] public const float W = 190f, H = 64f, HeaderH = 26f, PortRadius = 7f;

        public string Id           { get; set; } = Guid.NewGuid().ToString("N");
        public string CommandClass { get; set; } = "";   // "" for Start/End terminal nodes
        public string DisplayName  { get; set; } = "";
        public string Description  { get; set; } = "";
        public string HeaderColorHex { get; set; } = "#4169E1";

        [JsonIgnore]
        public Color HeaderColor
        {
            // Same fallback as IconColor: a hex string that cannot be parsed gives RoyalBlue
            // instead of throwing.
            get { try { return ColorTranslator.FromHtml(HeaderColorHex); } catch { return Color.RoyalBlue; } }
        }
        public float X { get; set; }
        public float Y { get; set; }
        public bool IsStartNode { get; set; }
        public bool IsEndNode   { get; set; }

        /// <summary>
        /// Derived from X, Y, W and H each time and not saved. The ports sit at mid-height on the
        /// left and right edges. Example: a node at X=100, Y=50 has its input at (100, 82) and its
        /// output at (290, 82).
        /// </summary>
        [JsonIgnore] public RectangleF Bounds     => new RectangleF(X, Y, W, H);
        [JsonIgnore] public PointF     InputPort  => new PointF(X,     Y + H / 2);
        [JsonIgnore] public PointF     OutputPort => new PointF(X + W, Y + H / 2);
    }

    public class BlueprintConnection
    {
        /// <summary>
        /// Same GUID scheme as the node Ids. FromNodeId and ToNodeId have no default and stay null
        /// until they are assigned.
        /// </summary>
        public string Id         { get; set; } = Guid.NewGuid().ToString("N");
        public string FromNodeId { get; set; }
        public string ToNodeId   { get; set; }
    }

    /// <summary>Metadata about an ExternalCommand available to the node graph.</summary>
    public class AvailableCommand
    {
        /// <summary>
        /// The full class name, including its namespace, such as
        /// "FentaRel.Commands.TagSleevesCommand" in the catalog below.
        /// </summary>
        public string FullClassName { get; set; }
        public string DisplayName   { get; set; }
        public string Description   { get; set; }
        public string Category      { get; set; }
        public string ColorHex      { get; set; } // node header

        /// <summary>Catalog of predefined tasks — one entry per task class.</summary>
        public static IReadOnlyList<AvailableCommand> All { get; } = new List<AvailableCommand>
        {
            new AvailableCommand{ FullClassName="FentaRel.Commands.SleeveModelerCommand", DisplayName="Model Sleeves",       Category="Sleeves",   ColorHex="#1E90FF", Description="Detect wall penetrations and place sleeve families."},
            new AvailableCommand{ FullClassName="FentaRel.Commands.TagSleevesCommand",    DisplayName="Tag Sleeves",         Category="Sleeves",   ColorHex="#1E90FF", Description="Tag all sleeve instances with overlap avoidance."},
            new AvailableCommand{ FullClassName="FentaRel.Commands.TagFabPartsCommand",   DisplayName="Tag Fab Parts (ITM)", Category="Tagging",    ColorHex="#2EB85C", Description="Tag fabrication parts with ITM data."},
            new AvailableCommand{ FullClassName="FentaRel.Commands.FixTagOverlapsCommand",DisplayName="Fix Tag Overlaps",    Category="Tagging",    ColorHex="#FFC107", Description="Arrange selected tags near hosts; report remaining layout issues."},
            new AvailableCommand{ FullClassName="FentaRel.Commands.DimensionFromWallsCommand", DisplayName="Dimension From Walls", Category="Dimensions", ColorHex="#9333EA", Description="Create dimensions from walls to MEP centerlines."},
            new AvailableCommand{ FullClassName="FentaRel.Commands.AutoCoordinateCommand",DisplayName="Auto-Coordinate",     Category="Fabrication",ColorHex="#0DCAB2", Description="Eliminate unnecessary routing dog-legs."},
            new AvailableCommand{ FullClassName="FentaRel.Commands.ValidateConnectorsCommand",DisplayName="Validate Connectors",Category="ITM Tools",  ColorHex="#6435C8", Description="Check for open/mismatched connectors."},
            new AvailableCommand{ FullClassName="FentaRel.Commands.AutoSpoolCommand",     DisplayName="Auto-Spool (By Run)", Category="Spooling",  ColorHex="#00A86B", Description="Auto-group fabrication parts into spool runs."},
            new AvailableCommand{ FullClassName="FentaRel.Commands.GenerateSpoolSheetsCommand", DisplayName="Generate Spool Sheets", Category="Spooling", ColorHex="#00A86B", Description="Select a Revit assembly and design its views, parts schedule and sheet layout."},
            new AvailableCommand{ FullClassName="FentaRel.Commands.AutoPlaceHangersCommand",DisplayName="Auto-Place Hangers",  Category="Hangers",    ColorHex="#A0522D", Description="Place hangers at code-compliant intervals."},
            new AvailableCommand{ FullClassName="FentaRel.Commands.FixUnsupportedLengthsCommand",DisplayName="Fix Unsupported Lengths",Category="Hangers",ColorHex="#A0522D",Description="Split over-span MEP segments."},
            new AvailableCommand{ FullClassName="FentaRel.Commands.ClashDetectCommand",   DisplayName="Detect Clashes",      Category="Clash",        ColorHex="#D21E3C", Description="Check MEP vs linked model clashes."},
            new AvailableCommand{ FullClassName="FentaRel.Commands.QualityControlCommand", DisplayName="Run QC Checks",       Category="Quality Control", ColorHex="#28A0C8", Description="Run all QC checks on the model."},
        };
    }
}
