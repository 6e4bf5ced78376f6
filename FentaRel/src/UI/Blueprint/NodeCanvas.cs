/*
 * Custom-painted control that displays and edits a BlueprintGraph. Nodes are drawn as 190×64
 * cards, and connections as bezier wires from one node's output port to another node's input port.
 * Node positions stay in world units: OnPaint applies pan and zoom, and the mouse handlers map
 * back through ScreenToWorld. A left press either starts a wire from an output port, selects and
 * drags a node, or deselects. Mouse move then updates the drag or the dashed live wire, and the
 * release ends the drag or commits the wire. LoadGraph makes sure a start node and an end node
 * exist, and edits raise GraphChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.UI.Blueprint;

/// <summary>
/// Zoomable infinite canvas Control. Renders nodes, bezier connections, and handles mouse.
/// </summary>
public class NodeCanvas : Control
{
    // ── Colors ────────────────────────────────────────────────────────────────────
    private static readonly Color BgColor        = Color.FromArgb(18, 18, 30);
    private static readonly Color GridDotColor   = Color.FromArgb(50, 50, 70);
    private static readonly Color NodeBodyColor  = Color.FromArgb(38, 38, 58);
    private static readonly Color NodeBorderColor= Color.FromArgb(70, 70, 100);
    private static readonly Color SelectColor    = Color.FromArgb(80, 120, 255);
    private static readonly Color ConnColor      = Color.FromArgb(120, 160, 255);
    private static readonly Color PortColor      = Color.FromArgb(90, 90, 130);
    private static readonly Color PortHotColor   = Color.White;
    private static readonly Color TextColor      = Color.FromArgb(220, 220, 240);
    private static readonly Color SubTextColor   = Color.FromArgb(140, 140, 170);
    /// <summary>
    /// The dot grid uses 24-unit spacing, while SnapToGrid moves nodes in 12-unit steps, which is
    /// half a dot spacing.
    /// </summary>
    private const float GridSpacing = 24f;

    // ── State ────────────────────────────────────────────────────────────────────
    public BlueprintGraph Graph { get; private set; } = new();

    /// <summary>
    /// Kept within 0.25 to 2.5 by OnMouseWheel.
    /// </summary>
    private float  _zoom  = 1f;
    private PointF _pan   = new(0, 0);
    /// <summary>
    /// OnMouseDown returns after setting either _dragging or _connectingFrom, so a single press
    /// starts at most one of the two gestures.
    /// </summary>
    private BlueprintNode? _dragging;
    /// <summary>
    /// Where the node was grabbed, relative to its top-left corner in world units, so the node does
    /// not jump under the cursor while it is dragged.
    /// </summary>
    private PointF _dragOffset;
    private BlueprintNode? _connectingFrom;   // node whose output port is being dragged
    /// <summary>
    /// Stored in screen pixels and converted to world units only when the wire is painted.
    /// </summary>
    private PointF _connectingMouse;
    private BlueprintNode? _selected;

    public event EventHandler<BlueprintNode>? NodeSelected;
    public event EventHandler? GraphChanged;

    public NodeCanvas()
    {
        // The whole surface is repainted on every Invalidate. Double buffering combined with user
        // painting in WM_PAINT avoids flicker while dragging.
        DoubleBuffered = true;
        BackColor      = BgColor;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
               | ControlStyles.OptimizedDoubleBuffer, true);
    }

    // ── Public API ────────────────────────────────────────────────────────────────
    public void LoadGraph(BlueprintGraph graph)
    {
        // A null graph becomes an empty one. The start node goes in at index 0 and the end node is
        // appended. List order is paint order, so later nodes are drawn on top, and the hit tests
        // walk the list backwards to reach the topmost node first.
        Graph = graph ?? new BlueprintGraph();
        if (!Graph.Nodes.Any(n => n.IsStartNode)) Graph.Nodes.Insert(0, MakeStartNode());
        if (!Graph.Nodes.Any(n => n.IsEndNode))   Graph.Nodes.Add(MakeEndNode());
        Invalidate();
    }

    public void AddCommandNode(AvailableCommand cmd, PointF canvasPos)
    {
        // canvasPos becomes the node's top-left corner, so callers must pass world coordinates,
        // not screen coordinates.
        var node = new BlueprintNode
        {
            CommandClass   = cmd.FullClassName,
            DisplayName    = cmd.DisplayName,
            Description    = cmd.Description,
            HeaderColorHex = cmd.ColorHex,
            X              = canvasPos.X,
            Y              = canvasPos.Y,
        };
        Graph.Nodes.Add(node);
        Invalidate();
        RaiseChanged();
    }

    public void DeleteSelected()
    {
        // The start and end nodes cannot be deleted.
        if (_selected == null || _selected.IsStartNode || _selected.IsEndNode) return;
        // Connections are removed before the node, so no connection is left pointing at a node
        // that no longer exists.
        Graph.Connections.RemoveAll(c => c.FromNodeId == _selected.Id || c.ToNodeId == _selected.Id);
        Graph.Nodes.Remove(_selected);
        _selected = null;
        Invalidate();
        RaiseChanged();
    }

    public void Clear()
    {
        // LoadGraph then adds fresh start and end nodes. Neither this method nor LoadGraph raises
        // GraphChanged.
        Graph = new BlueprintGraph();
        LoadGraph(Graph);
    }

    // ── Rendering ────────────────────────────────────────────────────────────────
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        UITheme.SmoothGraphics(g);
        // Translate followed by Scale maps a point as screen = world × zoom + pan, the inverse of
        // ScreenToWorld. For example, with zoom 2 and pan (10, 0), world x 5 lands at screen x 20.
        g.TranslateTransform(_pan.X, _pan.Y);
        g.ScaleTransform(_zoom, _zoom);

        // The drawing order puts nodes last, so they cover the ends of the wires and the grid.
        DrawGrid(g);
        DrawConnections(g);
        DrawLiveConnection(g);
        DrawNodes(g);
    }

    private void DrawGrid(Graphics g)
    {
        // Inverts the transform to find the visible world rectangle, so dots are drawn only where
        // they can be seen.
        var left   = (-_pan.X / _zoom);
        var top    = (-_pan.Y / _zoom);
        var right  = left + Width / _zoom;
        var bottom = top  + Height / _zoom;

        using var brush = new SolidBrush(GridDotColor);
        for (float x = SnapToGrid(left); x < right; x += GridSpacing)
            for (float y = SnapToGrid(top); y < bottom; y += GridSpacing)
                g.FillEllipse(brush, x - 1, y - 1, 2, 2);
    }

    private void DrawConnections(Graphics g)
    {
        // Dividing the width by zoom keeps the stroke at about 2 screen pixels after scaling. The
        // pens for ports and borders do the same.
        using var pen = new Pen(ConnColor, 2f / _zoom);
        foreach (var conn in Graph.Connections)
        {
            var from = Graph.Nodes.FirstOrDefault(n => n.Id == conn.FromNodeId);
            var to   = Graph.Nodes.FirstOrDefault(n => n.Id == conn.ToNodeId);
            // A connection that names a node id no longer present in the graph is skipped instead
            // of drawn.
            if (from == null || to == null) continue;
            DrawBezier(g, pen, from.OutputPort, to.InputPort);
        }
    }

    private void DrawLiveConnection(Graphics g)
    {
        if (_connectingFrom == null) return;
        var world = ScreenToWorld(_connectingMouse);
        using var pen = new Pen(Color.FromArgb(180, ConnColor), 2f / _zoom)
        { DashStyle = DashStyle.Dash };
        DrawBezier(g, pen, _connectingFrom.OutputPort, world);
    }

    private void DrawBezier(Graphics g, Pen pen, PointF from, PointF to)
    {
        // The control points lie horizontally, at least 80 units out from each end. From x 100 to
        // x 300 the offset is max(100, 80) = 100, so both control points sit at x 200. A wire
        // running backwards, from 300 to 100, puts them at 400 and 0, which draws an S-shaped
        // loop.
        float cp = Math.Max(Math.Abs(to.X - from.X) * 0.5f, 80f);
        g.DrawBezier(pen,
            from,
            new PointF(from.X + cp, from.Y),
            new PointF(to.X   - cp, to.Y),
            to);
    }

    private void DrawNodes(Graphics g)
    {
        foreach (var node in Graph.Nodes)
            DrawNode(g, node);
    }

    private void DrawNode(Graphics g, BlueprintNode node)
    {
        bool sel = node == _selected;
        float header = 26f;
        float radius = 6f;

        // Shadow
        using (var shadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
            GfxExt.FillRoundedRect(g, shadow, node.X + 4, node.Y + 4, 190f, 64f, radius);

        // Body
        using (var body = new SolidBrush(NodeBodyColor))
            GfxExt.FillRoundedRect(g, body, node.X, node.Y, 190f, 64f, radius);

        // Header strip
        using (var hdr = new SolidBrush(node.HeaderColor))
            GfxExt.FillRoundedRectTop(g, hdr, node.X, node.Y, 190f, header, radius);

        // Border
        using var borderPen = new Pen(sel ? SelectColor : NodeBorderColor,
                                      (sel ? 2.5f : 1.2f) / _zoom);
        GfxExt.DrawRoundedRect(g, borderPen, node.X, node.Y, 190f, 64f, radius);

        // Title
        using var titleFont = new Font("Segoe UI Semibold", 8.5f);
        // The title is clipped to a 170×20 rectangle inside the header.
        g.DrawString(node.DisplayName, titleFont, Brushes.White,
            new RectangleF(node.X + 10, node.Y + 4, 170, 20));

        // Description
        if (!string.IsNullOrEmpty(node.Description))
        {
            using var descFont = new Font("Segoe UI", 7f);
            using var descBrush = new SolidBrush(SubTextColor);
            g.DrawString(TruncDesc(node.Description), descFont, descBrush,
                new RectangleF(node.X + 10, node.Y + header + 4, 170, 30));
        }

        // Ports
        if (!node.IsStartNode) DrawPort(g, node.InputPort, false);
        if (!node.IsEndNode)   DrawPort(g, node.OutputPort, true);
    }

    private void DrawPort(Graphics g, PointF center, bool isOutput)
    {
        float r = 7f / _zoom;
        // Finds the node that owns this port by hit-testing the port's position against every
        // node's port of the same kind, then checks whether any connection uses that node. If two
        // nodes' ports overlap, the first node in the list is the one checked.
        bool hasConn = isOutput
            ? Graph.Connections.Any(c => c.FromNodeId == NodeAtOutputPort(center)?.Id)
            : Graph.Connections.Any(c => c.ToNodeId   == NodeAtInputPort(center)?.Id);

        using var port = new SolidBrush(hasConn ? ConnColor : PortColor);
        using var ring = new Pen(PortHotColor, 1.5f / _zoom);
        g.FillEllipse(port, center.X - r, center.Y - r, r * 2, r * 2);
        g.DrawEllipse(ring, center.X - r, center.Y - r, r * 2, r * 2);

        // Small arrow indicator
        using var arrow = new SolidBrush(Color.FromArgb(180, PortHotColor));
        // The arrow sits to the right of an output port and to the left of an input port. Both use
        // the same right-pointing glyph, showing flow from left to right.
        float ax = isOutput ? center.X + r + 3f / _zoom : center.X - r - 6f / _zoom;
        // Dividing the font size by zoom keeps the glyph at a constant size on screen.
        g.DrawString(isOutput ? "▶" : "▶", new Font("Arial", 5f / _zoom),
            arrow, ax, center.Y - 4f / _zoom);
    }

    // ── Mouse handling ────────────────────────────────────────────────────────────
    protected override void OnMouseDown(MouseEventArgs e)
    {
        var world = ScreenToWorld(e.Location);

        // Check output ports first (start a connection)
        if (e.Button == MouseButtons.Left)
        {
            // Iterates over a snapshot of the nodes in reverse, so the topmost node wins. All
            // output ports are checked before any node body, so a port wins even where it overlaps
            // another node's body.
            foreach (var node in Graph.Nodes.ToList().AsEnumerable().Reverse())
            {
                if (!node.IsEndNode && HitPort(world, node.OutputPort))
                {
                    _connectingFrom  = node;
                    _connectingMouse = e.Location;
                    return;
                }
            }
            // Check node body (select/drag)
            foreach (var node in Graph.Nodes.ToList().AsEnumerable().Reverse())
            {
                if (node.Bounds.Contains(world))
                {
                    _selected     = node;
                    _dragging     = node;
                    _dragOffset   = new PointF(world.X - node.X, world.Y - node.Y);
                    NodeSelected?.Invoke(this, node);
                    Invalidate();
                    return;
                }
            }
            // Deselect
            _selected = null;
            Invalidate();
        }
        else if (e.Button == MouseButtons.Right)
        {
            // LastOrDefault picks the node drawn on top, matching the reversed search used for the
            // left button.
            var hit = Graph.Nodes.LastOrDefault(n => n.Bounds.Contains(ScreenToWorld(e.Location)));
            if (hit != null) ShowNodeContextMenu(hit, e.Location);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragging != null)
        {
            var world = ScreenToWorld(e.Location);
            // The snap applies to the node's top-left corner. For example, world x 107 with an
            // offset of 20 gives 87, which rounds to 84, the nearest multiple of 12.
            _dragging.X = SnapToGrid(world.X - _dragOffset.X);
            _dragging.Y = SnapToGrid(world.Y - _dragOffset.Y);
            Invalidate();
            // GraphChanged fires on every mouse move during a drag, not once when the drag ends.
            RaiseChanged();
            return;
        }
        if (_connectingFrom != null)
        {
            _connectingMouse = e.Location;
            Invalidate();
            return;
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // A drag ends on the release of any button.
        if (_dragging != null) { _dragging = null; return; }

        // Only a left-button release completes or cancels a pending wire. Dropping it anywhere
        // other than an input port just clears it.
        if (_connectingFrom != null && e.Button == MouseButtons.Left)
        {
            var world = ScreenToWorld(e.Location);
            foreach (var node in Graph.Nodes)
            {
                // Skips wires from a node to itself and wires into the start node. The first input
                // port hit takes the wire, and an identical from→to pair is not added a second
                // time.
                if (node == _connectingFrom || node.IsStartNode) continue;
                if (HitPort(world, node.InputPort))
                {
                    if (!Graph.Connections.Any(c =>
                            c.FromNodeId == _connectingFrom.Id && c.ToNodeId == node.Id))
                    {
                        Graph.Connections.Add(new BlueprintConnection
                        {
                            FromNodeId = _connectingFrom.Id,
                            ToNodeId   = node.Id
                        });
                        RaiseChanged();
                    }
                    break;
                }
            }
            _connectingFrom = null;
            Invalidate();
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Each wheel step multiplies zoom by 1.1 or 0.9, within the 0.25 to 2.5 range. Scaling is
        // around the point mapped by _pan, not around the cursor.
        float factor = e.Delta > 0 ? 1.1f : 0.9f;
        _zoom = Math.Max(0.25f, Math.Min(2.5f, _zoom * factor));
        Invalidate();
    }

    private void ShowNodeContextMenu(BlueprintNode node, Point screenPt)
    {
        // A new menu is built on each right-click, for the node that was hit.
        var menu = new ContextMenuStrip();
        var del  = new ToolStripMenuItem("Delete Node");
        // Sets _selected so that DeleteSelected acts on this node, which still refuses the start
        // and end nodes.
        del.Click += (s, e) => { _selected = node; DeleteSelected(); };
        // Delete is offered only for ordinary nodes. Disconnect All is offered for every node,
        // including the start and end nodes.
        if (!node.IsStartNode && !node.IsEndNode) menu.Items.Add(del);

        var disconnect = new ToolStripMenuItem("Disconnect All");
        disconnect.Click += (s, e) =>
        {
            Graph.Connections.RemoveAll(c => c.FromNodeId == node.Id || c.ToNodeId == node.Id);
            Invalidate(); RaiseChanged();
        };
        menu.Items.Add(disconnect);
        menu.Show(this, screenPt);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────────
    private PointF ScreenToWorld(PointF screen) =>
        new((screen.X - _pan.X) / _zoom, (screen.Y - _pan.Y) / _zoom);

    /// <summary>
    /// Converts to world units as (screen − pan) / zoom.
    /// </summary>
    private PointF ScreenToWorld(Point screen)  => ScreenToWorld(new PointF(screen.X, screen.Y));

    /// <summary>
    /// Rounds to the nearest multiple of 12. For example, 17 gives 12 and 19 gives 24.
    /// </summary>
    private static float SnapToGrid(float v) => (float)Math.Round(v / 12f) * 12f;

    private bool HitPort(PointF world, PointF port)
    {
        // Dividing by zoom keeps the hit square at 28×28 screen pixels at any zoom level.
        float hit = 14f / _zoom;
        return Math.Abs(world.X - port.X) < hit && Math.Abs(world.Y - port.Y) < hit;
    }

    /// <summary>
    /// Used by DrawPort to map a port position back to the node that owns it.
    /// </summary>
    private BlueprintNode? NodeAtOutputPort(PointF world) =>
        Graph.Nodes.FirstOrDefault(n => HitPort(world, n.OutputPort));

    private BlueprintNode? NodeAtInputPort(PointF world) =>
        Graph.Nodes.FirstOrDefault(n => HitPort(world, n.InputPort));

    /// <summary>
    /// A string longer than 50 characters becomes its first 47 characters plus "…", 48 characters
    /// in all.
    /// </summary>
    private static string TruncDesc(string s) =>
        s.Length > 50 ? s[..47] + "…" : s;

    private void RaiseChanged() => GraphChanged?.Invoke(this, EventArgs.Empty);

    // Factory helpers for start/end
    private BlueprintNode MakeStartNode() => new()
    {
        DisplayName  = "▶  START",
        IsStartNode  = true,
        HeaderColorHex = "#00AA44",
        Description  = "Execution begins here.",
        X = 40, Y = 160,
    };

    /// <summary>
    /// The default end node sits at x 640, on the same row (y 160) as the default start node at x
    /// 40.
    /// </summary>
    private BlueprintNode MakeEndNode() => new()
    {
        DisplayName = "⬛  END",
        IsEndNode   = true,
        HeaderColorHex = "#CC2233",
        Description = "Execution ends here.",
        X = 640, Y = 160,
    };
}
