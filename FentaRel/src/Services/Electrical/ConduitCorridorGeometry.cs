/*
 * Turns one JSON room boundary made of bound straight line segments into a preliminary routing
 * graph, returned as a JSON response whose ok flag is set only when every check passes. Build
 * validates and chains the loop, drops straight-through collinear vertices and rejects
 * self-intersection. It then rotates the polygon into a frame set by its longest edge and requires
 * every edge to be axis-aligned there. A four-vertex polygon yields one centerline; otherwise
 * strips cut at each distinct vertex X become rectangular cells, joined by portals and legs that
 * are mapped back to world coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Preliminary graph authority: accepts one already-resolved horizontal closed line boundary
    /// and decomposes its actual polygon by exact even–odd strips. Remaining statuses are explicit.
    /// </summary>
    public static class ConduitCorridorGeometry
    {
        /// <summary>
        /// Mutable 2D point; every geometric helper below works on these rather than on JSON
        /// tokens.
        /// </summary>
        private sealed class P { internal double X, Y; internal P(double x, double y) { X = x; Y = y; } }
        /// <summary>
        /// Axis-aligned rectangle in the rotated frame with X0&lt;X1 and Y0&lt;Y1; Center is
        /// recomputed on each access, and Portals collects the midpoints of sides shared with
        /// neighbouring cells.
        /// </summary>
        private sealed class Cell { internal int Id; internal double X0, X1, Y0, Y1; internal P Center => new((X0 + X1) / 2, (Y0 + Y1) / 2); internal readonly List<P> Portals = new(); }
        /// <summary>
        /// Shared length tolerance in feet, used for point equality, collinearity, strip widths and
        /// adjacency, and echoed in the response as toleranceFt.
        /// </summary>
        private const double Tol = 1e-6;
        private static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);
        /// <summary>
        /// Only JSON integer or float tokens are read; a missing token, a numeric string or any
        /// other type yields NaN, which the later Finite checks reject.
        /// </summary>
        private static double Num(JToken t) => t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) ? (double)t : double.NaN;
        /// <summary>
        /// Twice the signed area of triangle abc: positive when c lies left of a→b, zero when the
        /// three points are collinear.
        /// </summary>
        private static double Cross(P a, P b, P c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        private static double Distance(P a, P b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        /// <summary>
        /// A non-object token gives a point with NaN coordinates instead of throwing.
        /// </summary>
        private static P Point(JToken t) { var o = t as JObject; return new P(Num(o?["x"]), Num(o?["y"])); }
        private static bool Same(P a, P b) => Distance(a, b) <= Tol;
        /// <summary>
        /// The collinearity slack scales with segment length so long edges are not held to a
        /// tighter angular test; the padded bounding box then limits the match to the segment
        /// itself.
        /// </summary>
        private static bool On(P p, P a, P b) => Math.Abs(Cross(a, b, p)) <= Tol * Math.Max(1, Distance(a, b)) && p.X >= Math.Min(a.X, b.X) - Tol && p.X <= Math.Max(a.X, b.X) + Tol && p.Y >= Math.Min(a.Y, b.Y) - Tol && p.Y <= Math.Max(a.Y, b.Y) + Tol;
        private static bool Intersect(P a, P b, P c, P d)
        {
            var d1 = Cross(a, b, c); var d2 = Cross(a, b, d); var d3 = Cross(c, d, a); var d4 = Cross(c, d, b);
            // Either a proper crossing, where each segment's endpoints lie on opposite sides of
            // the other, or any endpoint touching the other segment, so shared endpoints and
            // collinear overlaps count as intersecting.
            return ((d1 * d2 < 0) && (d3 * d4 < 0)) || On(a, c, d) || On(b, c, d) || On(c, a, b) || On(d, a, b);
        }
        private static double PointSegment(P p, P a, P b)
        {
            var dx = b.X - a.X; var dy = b.Y - a.Y; var den = dx * dx + dy * dy;
            // Projection parameter clamped to [0,1] so the nearest point stays on the segment; a
            // zero-length segment falls back to a.
            var t = den == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / den));
            return Distance(p, new P(a.X + t * dx, a.Y + t * dy));
        }
        /// <summary>
        /// Zero when the segments touch, otherwise the smallest of the four endpoint-to-segment
        /// distances.
        /// </summary>
        private static double SegmentDistance(P a, P b, P c, P d) => Intersect(a, b, c, d) ? 0 : Math.Min(Math.Min(PointSegment(a, c, d), PointSegment(b, c, d)), Math.Min(PointSegment(c, a, b), PointSegment(d, a, b)));
        private static bool Inside(P p, IList<P> polygon)
        {
            // Even-odd ray cast toward +X; a point on any edge counts as inside. The Y test is
            // false for horizontal edges and short-circuits, so the division never sees a zero
            // denominator.
            bool inside = false; for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            { var a = polygon[j]; var b = polygon[i]; if (On(p, a, b)) return true; if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside; }
            return inside;
        }
        /// <summary>
        /// Each value is compared with the last kept value, not the previous one, so 0, 0.7e-6 and
        /// 1.4e-6 collapse to 0 and 1.4e-6.
        /// </summary>
        private static List<double> Unique(IEnumerable<double> values)
        { var sorted = values.OrderBy(v => v).ToList(); var result = new List<double>(); foreach (var v in sorted) if (result.Count == 0 || v - result[result.Count - 1] > Tol) result.Add(v); return result; }

        public static JObject Build(JObject request)
        {
            var diagnostics = new JArray(); var paths = new JArray(); var cells = new JArray(); var portals = new JArray(); var normalized = new JArray();
            // Starts as a failed, unsupported result; every early return hands back this object
            // with ok false and one diagnostic explaining the stop.
            var response = new JObject { ["ok"] = false, ["canApply"] = false, ["geometryStatus"] = "unsupported", ["paths"] = paths, ["cells"] = cells, ["portals"] = portals, ["normalizedBoundary"] = normalized, ["diagnostics"] = diagnostics, ["toleranceFt"] = Tol, ["scope"] = "Preliminary room-boundary graph only; no native fitting, wall-opening, clearance or placement verification." };
            // Only records a diagnostic; each caller returns immediately afterward.
            Action<string,string> blocked = (code,text)=>diagnostics.Add(new JObject{["code"]=code,["message"]=text});
            var loops = request?["loops"] as JArray; double z = Num(request?["levelZFt"]);
            // levelZFt supplies the z written on every output point; the boundary's own elevation
            // is checked separately against the first segment.
            if (!Finite(z) || loops == null || loops.Count != 1 || !(loops[0] is JObject)) { blocked("loops","One exact closed boundary loop is required; holes, multiple components and missing level datum are unsupported."); return response; }
            var segments = loops[0]?["segments"] as JArray;
            if (segments == null || segments.Count < 4 || segments.Count > 2048 || segments.Any(s => !(s is JObject))) { blocked("segments","Provide 4–2048 ordered exact line segments."); return response; }
            var raw = new List<P>(); double? levelZ = null;
            for (int i = 0; i < segments.Count; i++)
            {
                var s = segments[i]; var curveClass = s["curveClass"]?.Type == JTokenType.String ? (string)s["curveClass"] : null;
                // Only bound lines tagged with one of these two class names pass; arcs and other
                // curves are refused rather than tessellated.
                if ((curveClass != "Autodesk.Revit.DB.Line" && curveClass != "Line") || !(s["isBound"]?.Type == JTokenType.Boolean && (bool)s["isBound"])) { blocked("curve","Curves and unbound/non-line geometry are unsupported; no tessellation approximation is inferred."); return response; }
                var a = s["hostStart"] as JObject; var b = s["hostEnd"] as JObject; var p = Point(a); var q = Point(b); var za = Num(a?["z"]); var zb = Num(b?["z"]);
                // Coordinates beyond 1e7 in magnitude and segments no longer than Tol are
                // rejected.
                if (!Finite(p.X) || !Finite(p.Y) || !Finite(q.X) || !Finite(q.Y) || !Finite(za) || !Finite(zb) || new[]{p.X,p.Y,q.X,q.Y}.Any(v=>Math.Abs(v)>1e7) || Distance(p,q)<=Tol) { blocked("point","Finite bounded nondegenerate line endpoints are required."); return response; }
                // The first segment's start z becomes the plane that every other endpoint must
                // match within Tol.
                if (levelZ == null) levelZ = za;
                if (Math.Abs(za - levelZ.Value) > Tol || Math.Abs(zb - levelZ.Value) > Tol) { blocked("plane","Sloped or nonhorizontal room boundaries are unsupported."); return response; }
                // The modulo wraps the last segment back to the first, so the loop must close as
                // well as chain.
                var nextStart = Point(segments[(i + 1) % segments.Count]["hostStart"]);
                if (!Finite(nextStart.X) || !Finite(nextStart.Y) || !Same(q,nextStart)) { blocked("disconnected","Boundary line endpoints do not form an ordered connected loop."); return response; }
                // Only start points are kept, since each end has been shown equal to the next
                // start.
                raw.Add(p);
            }
            bool changed = true; while (changed && raw.Count > 3)
            {
                changed = false; for (int i=0;i<raw.Count;i++)
                {
                    // Removes b when a, b and c are collinear and the dot product of a→b and b→c
                    // is positive, meaning b lies between its neighbours; a reversing spike has a
                    // negative dot product and is kept for the self-intersection test to reject.
                    // The scan restarts after each removal because indices shift.
                    var a=raw[(i+raw.Count-1)%raw.Count];var b=raw[i];var c=raw[(i+1)%raw.Count];if (Math.Abs(Cross(a,b,c)) <= 1e-8*Math.Max(1,Distance(a,c)) && (b.X-a.X)*(c.X-b.X)+(b.Y-a.Y)*(c.Y-b.Y)>0){raw.RemoveAt(i);changed=true;break;}
                }
            }
            response["inputSegmentCount"] = segments.Count; response["collapsedVertexCount"] = raw.Count;
            if (raw.Count < 4 || raw.Count > 256) { blocked("vertices","Collapsed polygon must contain 4–256 vertices."); return response; }
            // Every pair of non-adjacent edges is tested, with the last and first edges treated as
            // adjacent; any crossing or touch blocks, so only simple polygons continue.
            for (int i=0;i<raw.Count;i++) for (int j=i+1;j<raw.Count;j++) { if (j==i+1 || (i==0 && j==raw.Count-1)) continue; if (Intersect(raw[i],raw[(i+1)%raw.Count],raw[j],raw[(j+1)%raw.Count])) { blocked("self-intersection","Self-touching or intersecting polygons are unsupported."); return response; } }
            // Picks the longest edge, breaking ties by smaller min X then min Y, so the frame does
            // not depend on where the loop starts.
            int start = Enumerable.Range(0,raw.Count).OrderByDescending(i=>Distance(raw[i],raw[(i+1)%raw.Count])).ThenBy(i=>Math.Min(raw[i].X,raw[(i+1)%raw.Count].X)).ThenBy(i=>Math.Min(raw[i].Y,raw[(i+1)%raw.Count].Y)).First();
            // Folds the edge angle into [0, π/2): C# % keeps the sign, so −π/3 becomes −π/3 + π/2
            // = π/6, the same result as an edge at 30° or 120°. Angles within 1e-8 of a quarter
            // turn snap to 0 so axis-aligned rooms stay unrotated.
            var a0 = raw[start]; var b0 = raw[(start+1)%raw.Count]; double theta = Math.Atan2(b0.Y-a0.Y,b0.X-a0.X)%(Math.PI/2); if (theta < 0) theta += Math.PI/2; if (theta < 1e-8 || Math.PI/2-theta < 1e-8) theta = 0;
            double cos=Math.Cos(theta), sin=Math.Sin(theta), ox=raw.Min(p=>p.X), oy=raw.Min(p=>p.Y);
            // Translates by the minimum world X and Y, then rotates by −theta; W below applies the
            // exact inverse and adds the request z.
            P F(P p) => new((p.X-ox)*cos+(p.Y-oy)*sin, -(p.X-ox)*sin+(p.Y-oy)*cos);
            var poly = raw.Select(F).ToList();
            // Each rotated edge must have its X or Y extent within Tol, that is, be horizontal or
            // vertical in the common frame.
            for(int i=0;i<poly.Count;i++){var a=poly[i];var b=poly[(i+1)%poly.Count];if(Math.Min(Math.Abs(a.X-b.X),Math.Abs(a.Y-b.Y))>Tol) { blocked("nonorthogonal","The exact line polygon is not orthogonal in one common rotated frame."); return response; }}
            // Shoelace area; Abs discards orientation so clockwise and counter-clockwise loops
            // both work, and rotation leaves the value equal to the world area.
            double area=Math.Abs(Enumerable.Range(0,poly.Count).Sum(i=>poly[i].X*poly[(i+1)%poly.Count].Y-poly[(i+1)%poly.Count].X*poly[i].Y))/2; if(area<=Tol){blocked("area","Polygon area is degenerate.");return response;}
            // normalizedBoundary lists the collapsed vertices in world coordinates with the
            // request z.
            JObject W(P p) => new JObject{["x"]=ox+p.X*cos-p.Y*sin,["y"]=oy+p.X*sin+p.Y*cos,["z"]=z}; foreach(var p in raw)normalized.Add(new JObject{["x"]=p.X,["y"]=p.Y,["z"]=z});
            response["boundaryAreaFt2"]=area; response["frameAngleRadians"]=theta;
            if (poly.Count==4)
            {
                // Opposite sides must match within Tol and adjacent sides must differ by at least
                // 1e-4, so a square has no long axis and is blocked.
                var edgeWidths=Enumerable.Range(0,4).Select(i=>Distance(raw[i],raw[(i+1)%4])).ToArray(); if(Math.Abs(edgeWidths[0]-edgeWidths[2])>Tol||Math.Abs(edgeWidths[1]-edgeWidths[3])>Tol||Math.Abs(edgeWidths[0]-edgeWidths[1])<1e-4){blocked("rectangle-axis","Rectangle needs a unique long axis; square/ambiguous axis remains unresolved.");return response;}
                // e indexes a short edge: for widths 10, 4, 10, 4, e is 1 and the centerline joins
                // the midpoints of edges 1 and 3 with width 4. The two ends are ordered by world X
                // then Y so the direction is deterministic.
                int e=edgeWidths[0]<edgeWidths[1]?0:1; P mid(int i)=>new((raw[i].X+raw[(i+1)%4].X)/2,(raw[i].Y+raw[(i+1)%4].Y)/2); var center=new[]{mid(e),mid((e+2)%4)}; if(center[0].X>center[1].X || (center[0].X==center[1].X && center[0].Y>center[1].Y)) Array.Reverse(center);
                paths.Add(new JObject{["key"]="rectangle-axis",["widthFt"]=edgeWidths[e],["basis"]="exact-rectangle-short-edge-midpoints",["centerline"]=new JArray(center.Select(p=>new JObject{["x"]=p.X,["y"]=p.Y,["z"]=z}))});
                response["geometryStatus"]="rectangular-boundary";response["ok"]=true;return response;
            }
            var xs=Unique(poly.Select(p=>p.X)); var cellList=new List<Cell>();
            // For each strip between consecutive distinct Xs, a vertical line at its mid X crosses
            // only the non-vertical edges that strictly span it, and the sorted crossings pair
            // bottom to top into cells. For an L with vertices
            // (0,0),(4,0),(4,2),(2,2),(2,5),(0,5), xs are 0, 2 and 4: strip 0–2 gives cell y 0–5
            // and strip 2–4 gives cell y 0–2.
            for(int i=1;i<xs.Count;i++){double x0=xs[i-1],x1=xs[i],mx=(x0+x1)/2;if(x1-x0<=Tol)continue;var ys=new List<double>();for(int k=0;k<poly.Count;k++){var a=poly[k];var b=poly[(k+1)%poly.Count];if(mx>Math.Min(a.X,b.X)&&mx<Math.Max(a.X,b.X))ys.Add(a.Y+(b.Y-a.Y)*(mx-a.X)/(b.X-a.X));}ys.Sort();if(ys.Count%2!=0){blocked("parity","Even-odd polygon intersections are ambiguous.");return response;}for(int k=0;k<ys.Count;k+=2){if(ys[k+1]-ys[k]<=Tol)continue;if(cellList.Count>=1024){blocked("cell-cap","Exact strip decomposition exceeds 1024 cells; no partial graph is accepted.");return response;}var c=new Cell{Id=cellList.Count,X0=x0,X1=x1,Y0=ys[k],Y1=ys[k+1]};if(!Inside(c.Center,poly)){blocked("cell-interior","An even-odd cell is not inside the actual polygon.");return response;}cellList.Add(c);}}
            // Cells must sum to the shoelace area within max(1e-5, area×1e-8); in the L example 10
            // + 4 = 14.
            double cellArea=cellList.Sum(c=>(c.X1-c.X0)*(c.Y1-c.Y0));response["cellAreaFt2"]=cellArea;if(Math.Abs(cellArea-area)>Math.Max(1e-5,area*1e-8)){blocked("area-proof","Cell coverage does not conserve actual polygon area within numeric tolerance.");return response;}
            var adjacency=cellList.Select(c=>new HashSet<int>()).ToArray();
            // Cells are adjacent only when one's right side meets the other's left side within Tol
            // and their Y spans overlap by more than Tol; the portal sits at the middle of that
            // overlap, which is (2,1) with width 2 for the L.
            for(int i=0;i<cellList.Count;i++)for(int j=i+1;j<cellList.Count;j++){var a=cellList[i];var b=cellList[j];if(!(Math.Abs(a.X1-b.X0)<=Tol)&&!(Math.Abs(b.X1-a.X0)<=Tol))continue;double oy0=Math.Max(a.Y0,b.Y0),oy1=Math.Min(a.Y1,b.Y1);if(oy1-oy0<=Tol)continue;var p=new P(Math.Abs(a.X1-b.X0)<=Tol?(a.X1+b.X0)/2:(b.X1+a.X0)/2,(oy0+oy1)/2);adjacency[i].Add(j);adjacency[j].Add(i);a.Portals.Add(p);b.Portals.Add(p);portals.Add(new JObject{["key"]="portal-"+portals.Count,["point"]=W(p),["cells"]=new JArray("cell-"+i,"cell-"+j),["widthFt"]=oy1-oy0});}
            if(cellList.Count==0){blocked("cells","No positive interior cells were found.");return response;}
            // Breadth-first search from cell 0; cells that touch only at a corner have no portal,
            // so a room pinched to a point fails here.
            var seen=new HashSet<int>();var queue=new Queue<int>();queue.Enqueue(0);while(queue.Count>0){int c=queue.Dequeue();if(seen.Add(c))foreach(int n in adjacency[c])queue.Enqueue(n);}if(seen.Count!=cellList.Count){blocked("disconnected","The interior cell graph is disconnected; point contacts are not route portals.");return response;}
            int portalLeg=0; foreach(var c in cellList)
            {
                var corners=new[]{new P(c.X0,c.Y0),new P(c.X1,c.Y0),new P(c.X1,c.Y1),new P(c.X0,c.Y1)};cells.Add(new JObject{["key"]="cell-"+c.Id,["corners"]=new JArray(corners.Select(W)),["areaFt2"]=(c.X1-c.X0)*(c.Y1-c.Y0)});
                // The centerline runs through the center along the longer side, and its width is
                // the shorter side; a square cell runs horizontally in the rotated frame.
                P start2,end2;double width;if(c.X1-c.X0>=c.Y1-c.Y0){start2=new P(c.X0,c.Center.Y);end2=new P(c.X1,c.Center.Y);width=c.Y1-c.Y0;}else{start2=new P(c.Center.X,c.Y0);end2=new P(c.Center.X,c.Y1);width=c.X1-c.X0;}
                paths.Add(new JObject{["key"]="cell-axis-"+c.Id,["cellKey"]="cell-"+c.Id,["widthFt"]=width,["basis"]="exact-cell-major-axis-no-longitudinal-cap",["centerline"]=new JArray(W(start2),W(end2))});
                foreach(var portal in c.Portals)
                {
                    var legPoints = new List<P> { c.Center };
                    // Portals lie on vertical cell sides, so the leg goes vertically from the
                    // center to the portal's Y and then horizontally to the portal.
                    var orthogonal = new P(c.Center.X, portal.Y); // reject diagonal center-to-portal shortcuts
                    if (!Same(legPoints.Last(), orthogonal)) legPoints.Add(orthogonal);
                    // Coincident points are skipped, so a portal level with the center gives one
                    // straight segment.
                    if (!Same(legPoints.Last(), portal)) legPoints.Add(portal);
                    if (legPoints.Count < 2) continue;
                    double clearWidth = double.PositiveInfinity;
                    // Clearance is the smallest distance from any leg segment to any polygon edge;
                    // for cell 0 of the L, the leg (1,2.5)→(1,1)→(2,1) is 1 foot from the edges at
                    // y=0 and x=0, giving widthFt 2.
                    for (int li = 1; li < legPoints.Count; li++) for (int pi = 0; pi < poly.Count; pi++) clearWidth = Math.Min(clearWidth, SegmentDistance(legPoints[li - 1], legPoints[li], poly[pi], poly[(pi + 1) % poly.Count]));
                    if (!Finite(clearWidth) || clearWidth <= Tol)
                    {
                        blocked("portal-width", "A center-to-portal path has no positive boundary clearance; no graph is accepted.");
                        // Only paths is emptied so no partial route survives, and ok stays false.
                        paths.Clear(); return response;
                    }
                    paths.Add(new JObject{["key"]="portal-leg-"+(portalLeg++),["cellKey"]="cell-"+c.Id,["widthFt"]=clearWidth*2,["basis"]="twice-minimum-actual-boundary-distance",["centerline"]=new JArray(legPoints.Select(W))});
                }
            }
            // Reached only when every cell is connected and every leg has positive clearance.
            response["geometryStatus"]="orthogonal-exact-cell-portal-graph";response["ok"]=true;return response;
        }
    }
}
