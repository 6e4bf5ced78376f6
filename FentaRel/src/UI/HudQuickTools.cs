/*
 * Defines the fixed palette of HUD quick tools, runs them and turns their JSON replies into a
 * one-line status. Each tool is an immutable record. Tools with a route key are sent through a
 * handler that the caller supplies. Tools without one (UsesOriginalAction) are refused by Dispatch
 * and must be run some other way. Panel entries all share the hub/open-panel route and carry their
 * workspace path in the message. A caller passes the same key to Dispatch and then to
 * DescribeResult, which looks the tool up again and reads ok, cancelled, error, info and requested
 * from the reply.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace FentaRel.UI
{
    /// <summary>Palette item with a HUD label, group, help text, icon name, and optional route key.</summary>
    public sealed class HudQuickTool
    {
        /// <summary>
        /// Lookup key, matched ordinally by TryGet. Routed tools use a quick/ prefix, panel entries
        /// get panel/ plus their path, and the six unrouted entries use plain names such as Set
        /// Hangers.
        /// </summary>
        public string Key { get; }
        public string Label { get; }
        /// <summary>
        /// Group text is compared verbatim in DescribeResult. Only entries whose group is exactly
        /// Repair connections get the requested and missing-info messages, so renaming that group
        /// changes their status text.
        /// </summary>
        public string Group { get; }
        public string Help { get; }
        /// <summary>Icon name used by the HUD palette.</summary>
        public string Icon { get; }
        /// <summary>Launcher promoted on the HUD quick row.</summary>
        public bool IsPrimary { get; }
        /// <summary>
        /// True when no route key was given; Dispatch answers these tools with the unknown-tool
        /// error instead of calling the handler.
        /// </summary>
        internal bool UsesOriginalAction { get { return Route == null; } }
        /// <summary>
        /// Route name passed as the first argument of the handler given to Dispatch.
        /// </summary>
        internal string Route { get; }
        /// <summary>
        /// Set only by Panel. When present, Dispatch sends it as the path field, and DescribeResult
        /// reports success as the label plus opened.
        /// </summary>
        internal string PanelPath { get; }
        /// <summary>
        /// All values are stored as given, with no null or format check. Many palette entries pass
        /// primary as a bare positional true.
        /// </summary>
        internal HudQuickTool(
            string key, string label, string group, string help, string icon,
            bool primary = false, string route = null, string panelPath = null)
        {
            Key = key; Label = label; Group = group; Help = help; Icon = icon;
            IsPrimary = primary; Route = route; PanelPath = panelPath;
        }
    }

    public static class HudQuickTools
    {
        /// <summary>
        /// Builds a panel-opening entry: the key becomes panel/ plus path, the route is always
        /// hub/open-panel, and path is kept as PanelPath. For example, path clash yields key
        /// panel/clash and, on dispatch, route("hub/open-panel", {path: "clash"}).
        /// </summary>
        static HudQuickTool Panel(string path, string label, string group, string help, string icon,
            bool primary = false)
        {
            return new HudQuickTool("panel/" + path, label, group, help, icon, primary,
                "hub/open-panel", path);
        }

        /// <summary>Complete HUD quick tool palette.</summary>
        public static readonly IReadOnlyList<HudQuickTool> Tools = Array.AsReadOnly(new[]
        {
            new HudQuickTool("quick/disconnect-previous", "Back", "Repair connections",
                "Show the previous saved fabrication connector finding in Revit. Run Find Disconnects first. Navigation does not repair connections.",
                "DisconnectPrevious", true, route: "fab/disconnect-previous"),
            new HudQuickTool("quick/find-disconnects", "Find Disconnects", "Repair connections",
                "Scan all fabrication open ends and compatibility issues, then show the first finding in Revit. Use Back and Next to review them. An open end may be intentional; this scan does not repair connections.",
                "FindDisconnects", true, route: "fab/find-disconnects"),
            new HudQuickTool("quick/disconnect-next", "Next", "Repair connections",
                "Show the next saved fabrication connector finding in Revit. Run Find Disconnects first. Navigation does not repair connections.",
                "DisconnectNext", true, route: "fab/disconnect-next"),
            new HudQuickTool("quick/heal-pipe", "Heal Pipe", "Repair connections",
                "Repair open fabrication connectors within the selected parts. Check direction, size and loaded service, then join with the required native coupling. Review first; unsupported or ambiguous pairs remain unchanged.",
                "FabHeal", true, route: "fab/launch-heal"),
            new HudQuickTool("quick/connect-to", "Connect To…", "Repair connections",
                "Choose a fabrication connection tool: repair nearby open ends on the same service within 1 inch, or request Revit Route and Fill. Review the repair scope or continue routing in Revit.",
                "ConnectTo", true, route: "fab/launch-connect-to"),
            new HudQuickTool("quick/disconnect-results", "Disconnect results", "Repair connections",
                "Scan all fabrication parts and open the full connector results list. Review open ends and compatibility issues; this scan does not repair connections.",
                "DisconnectResults", route: "fab/disconnect-results"),
            new HudQuickTool("quick/fab-reconnect", "Fab Reconnect", "Repair connections",
                "Repair nearby fabrication ends on the same service within 1 inch. Uses selected fabrication parts, or asks before scanning the whole model when none are selected. May stretch a straight or move a free part.",
                "FabReconnect", route: "fab/launch-reconnect"),
            new HudQuickTool("quick/heal-runs", "Heal Runs", "Repair connections",
                "Scan the whole model for gaps up to 3 inches between straight standard MEP curves, including pipes, ducts, conduit and cable tray. Review before extending segments; selection does not limit this scan. Fabrication parts use Heal Pipe.",
                "HealRuns", route: "mep/launch-heal-runs"),
            new HudQuickTool("Set Hangers", "Hangers", "Supports and sleeves",
                "Place hangers on the current selection using saved Hanger Settings.",
                "AutoHangers", primary: true),
            new HudQuickTool("Set Racks", "Racks", "Supports and sleeves",
                "Choose elevation, then place racks on two or more selected pipes using saved Rack Settings.",
                "Rack", primary: true),
            new HudQuickTool("Sleeves", "Sleeves", "Supports and sleeves",
                "Choose walls, floors, both, or footings; place sleeves on selected parts only.",
                "ModelSleeves", primary: true),
            new HudQuickTool("Annotate", "Annotate", "Annotate and number",
                "Choose a saved tag preset. The preset controls selection or active-view scope.",
                "TagFabParts", primary: true),
            new HudQuickTool("Dimension", "Dimension", "Annotate and number",
                "Choose options in a plan, section, or elevation. Uses the selection, or the active view when nothing is selected.",
                "DimensionFromWalls", primary: true),
            new HudQuickTool("Item Numbering", "Item numbers", "Annotate and number",
                "Open Spool Items; review a numbered preview before applying it.",
                "Renumber", primary: true),
            new HudQuickTool("quick/route-and-fill", "Route and Fill", "Route and align",
                "Request Revit's fabrication Route and Fill command, then continue in Revit. Revit decides availability for the current context.",
                "RouteAndFill", true, route: "fab/launch-route-and-fill"),
            Panel("multi-system-routing", "Multi-system routing", "Route and align",
                "Open the existing routing workspace to choose systems and review routes.",
                "MultiSystemRouting", true),
            new HudQuickTool("quick/align-3d", "Align 3D", "Route and align",
                "Pick the stationary reference connector, then the connector on a free fabrication part to move. Align its position and orientation in 3D; ends remain unconnected. Connected parts must be disconnected deliberately first.",
                "Align3D", true, route: "fab/align-3d"),
            new HudQuickTool("quick/branch-out", "Branch Out", "Route and align",
                "Pick a straight fabrication main, then one or several straight branches. Choose a loaded-service takeoff to connect perpendicular branches to the main. All connections are checked before the batch is kept.",
                "BranchOut", true, route: "fab/branch-out"),
            new HudQuickTool("quick/auto-route-branch", "AutoRoute Branch", "Route and align",
                "Pick two standard pipes or two standard ducts (MEPCurves), main first. Conduit and mixed types are unsupported. This is not fabrication Branch Out.",
                "AutoRouteBranch", true, route: "auto-route/branch-from-selection"),
            new HudQuickTool("quick/snap-to-master", "Snap to Master", "Route and align",
                "Pick a master, then elements to align by centerline projection. Supports fabrication parts, MEP curves, and compatible accessories; not 3D plane alignment.",
                "SnapToMaster", true, route: "align/snap-to-master"),
            new HudQuickTool("quick/align-bottom", "Align Bottom", "Route and align",
                "Use preselected MEP parts or pick them, then choose bottom-of-insulation elevation and alignment mode. Boundary gaps may need Route and Fill afterward.",
                "AlignBottom", true, route: "fab/launch-align-bottom"),
            Panel("fabrication", "Fabrication tools", "Route and align",
                "Open the existing fabrication workspace and service tools.", "Fabrication"),
            Panel("mep-engine", "MEP Engine", "Route and align",
                "Open existing branch, tap, alignment, and reroute tools with their selection requirements.", "MepEngine"),
            Panel("hanger-settings", "Hanger settings", "Supports and sleeves",
                "Review hanger configuration before using Hangers.", "HangerSettings"),
            Panel("rack-settings", "Rack settings", "Supports and sleeves",
                "Review rack configuration and the existing build/scan tools.", "RackSettings"),
            Panel("sleeves", "Sleeve settings", "Supports and sleeves",
                "Open sleeve options and the existing placement tools.", "SleeveSettings"),
            Panel("fab-tags", "Tag presets", "Annotate and number",
                "Configure saved fabrication tag presets for Annotate.", "TagSettings"),
            Panel("auto-dimension", "Dimension settings", "Annotate and number",
                "Open existing dimension options and tools.", "DimensionSettings"),
            Panel("spool-manager", "Spool manager", "Annotate and number",
                "Open the existing spool review and management workspace.", "SpoolManager"),
            Panel("ductwork", "Ductwork", "Ductwork and electrical",
                "Open the existing ductwork workspace to review scope and fitting tools.", "Ductwork"),
            Panel("electrical", "Electrical", "Ductwork and electrical",
                "Open the existing electrical workspace; review each tool's context before applying changes.", "Electrical"),
            Panel("manual-conduit", "Manual conduit", "Ductwork and electrical",
                "Open the existing manual conduit routing workspace.", "ManualConduit"),
            Panel("clash", "Clash Detect", "Review and setup",
                "Open the existing clash review workspace; opening it does not scan or move elements.", "ClashDetect"),
        });

        /// <summary>
        /// Linear scan of Tools comparing keys ordinally, so case and spacing must match exactly,
        /// and the first equal key wins. A null or unknown key matches nothing, leaves tool null
        /// and returns false.
        /// </summary>
        public static bool TryGet(string key, out HudQuickTool tool)
        {
            foreach (HudQuickTool candidate in Tools)
            {
                if (string.Equals(candidate.Key, key, StringComparison.Ordinal))
                { tool = candidate; return true; }
            }
            tool = null;
            return false;
        }

        /// <summary>
        /// Dispatches one known routed HUD tool through the given route handler
        /// and returns the handler's result.
        /// </summary>
        internal static JObject Dispatch(
            string key,
            Func<string, JObject, JObject> route)
        {
            HudQuickTool tool;
            // Unknown keys and unrouted tools get the same error reply, so a caller cannot tell
            // them apart from the JSON alone.
            if (!TryGet(key, out tool) || tool.UsesOriginalAction)
                return new JObject { ["ok"] = false, ["error"] = "Choose a known HUD quick tool." };
            // Checked after the lookup, so an unknown key still gets the unknown-tool error even
            // when the handler is null.
            if (route == null)
                return new JObject { ["ok"] = false, ["error"] = "The HUD dispatcher is unavailable." };
            // Non-panel tools send an empty object; only panel entries add the path field.
            var msg = new JObject();
            if (tool.PanelPath != null) msg["path"] = tool.PanelPath;
            // The handler's reply is returned unchanged, including null; DescribeResult later
            // turns a null into the returned-no-result text.
            return route(tool.Route, msg);
        }

        /// <summary>
        /// Produces the status line for a reply from the tool named by key. Checks run in a fixed
        /// order: unknown key, null reply, cancelled, failure, then the success cases. A reply with
        /// cancelled true is therefore reported as cancelled even when it also carries an error.
        /// </summary>
        internal static string DescribeResult(string key, JObject result)
        {
            HudQuickTool tool;
            if (!TryGet(key, out tool)) return "Choose a known HUD quick tool.";
            if (result == null) return tool.Label + " returned no result.";
            // A missing cancelled field casts to null and is treated as not cancelled.
            if ((bool?)result["cancelled"] == true) return tool.Label + " cancelled.";
            string error = (string)result["error"];
            // Anything but an explicit ok of true counts as failure, including a missing ok field.
            // The message prefers error, then info, then a generic sentence. For example,
            // {ok:false, info:"No parts selected"} on Heal Pipe gives "Heal Pipe: No parts
            // selected".
            if ((bool?)result["ok"] != true)
            {
                if (string.IsNullOrWhiteSpace(error)) error = (string)result["info"];
                return tool.Label + ": " + (string.IsNullOrWhiteSpace(error)
                    ? "The action did not complete." : error);
            }
            // Any successful panel reply is reported as opened, and its info is ignored.
            if (tool.PanelPath != null) return tool.Label + " opened.";
            // Route and Fill is not in the Repair connections group, so it needs its own
            // continue-in-Revit message; this check also ignores info.
            if (tool.Key == "quick/route-and-fill")
                return "Route and Fill requested — continue in Revit.";
            // For repair tools, a requested flag of true produces the continue-in-Revit message
            // and takes precedence over info.
            if (tool.Group == "Repair connections") {
                if ((bool?)result["requested"] == true)
                    return tool.Label + " requested — continue in Revit.";
            }
            string info = (string)result["info"];
            // Repair tools with no info get an explicit prompt instead of a plain finished. For
            // example, Heal Pipe returning {ok:true} yields "Heal Pipe returned no outcome
            // details. Review the native result."
            if (tool.Group == "Repair connections" && string.IsNullOrWhiteSpace(info))
                return tool.Label + " returned no outcome details. Review the native result.";
            if (!string.IsNullOrWhiteSpace(info)) return info;
            // Reached only when a non-repair, non-panel tool other than Route and Fill succeeds
            // without info.
            return tool.Label + " finished.";
        }
    }
}
