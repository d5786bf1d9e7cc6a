// Stand-in for AutoCAD's .NET API: offsets and intersections of curves, line segments of polylines,
// circle thickness, MText background fill, and boundary tracing. AutoCAD cannot run here; this is not
// Autodesk's code.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Geometry
{
    public class LineSegment3d
    {
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public LineSegment3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public double Length => StartPoint.DistanceTo(EndPoint);
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    using Autodesk.AutoCAD.Geometry;

    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }

    internal static class SegMath
    {
        /// <summary>Intersections of two segments; extendA/extendB take a line segment as infinite.</summary>
        internal static IEnumerable<Point3d> Cross(Seg a, Seg b, bool extendA, bool extendB)
        {
            if (!a.IsArc && !b.IsArc) return LineLine(a, b, extendA, extendB);
            if (a.IsArc && b.IsArc) return ArcArc(a, b);
            return a.IsArc ? LineArc(b, a, extendB) : LineArc(a, b, extendA);
        }
        static bool OnArc(Seg s, Point3d p)
        {
            double ang = Math.Atan2(p.Y - s.C.Y, p.X - s.C.X);
            double rel = Seg.Norm(s.Sweep >= 0 ? ang - s.A0 : s.A0 - ang);
            return rel <= Math.Abs(s.Sweep) + 1e-9 || Math.Abs(rel - 2 * Math.PI) < 1e-9;
        }
        static IEnumerable<Point3d> LineLine(Seg a, Seg b, bool ea, bool eb)
        {
            var d1 = a.B - a.A; var d2 = b.B - b.A;
            double den = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(den) < 1e-12) yield break;
            var w = b.A - a.A;
            double t = (w.X * d2.Y - w.Y * d2.X) / den, u = (w.X * d1.Y - w.Y * d1.X) / den;
            const double e = 1e-9;
            if ((ea || (t >= -e && t <= 1 + e)) && (eb || (u >= -e && u <= 1 + e))) yield return a.A + d1 * t;
        }
        static IEnumerable<Point3d> LineArc(Seg l, Seg arc, bool extendLine)
        {
            var d = l.B - l.A; var f = l.A - arc.C;
            double A = d.X * d.X + d.Y * d.Y, B = 2 * (f.X * d.X + f.Y * d.Y), C = f.X * f.X + f.Y * f.Y - arc.R * arc.R;
            double disc = B * B - 4 * A * C;
            if (A == 0 || disc < 0) yield break;
            double sq = Math.Sqrt(disc);
            foreach (var t in disc == 0 ? new[] { -B / (2 * A) } : new[] { (-B - sq) / (2 * A), (-B + sq) / (2 * A) })
            {
                if (!extendLine && (t < -1e-9 || t > 1 + 1e-9)) continue;
                var p = l.A + d * t;
                if (OnArc(arc, p)) yield return p;
            }
        }
        static IEnumerable<Point3d> ArcArc(Seg a, Seg b)
        {
            double dx = b.C.X - a.C.X, dy = b.C.Y - a.C.Y, dd = Math.Sqrt(dx * dx + dy * dy);
            if (dd < 1e-12 || dd > a.R + b.R + 1e-9 || dd < Math.Abs(a.R - b.R) - 1e-9) yield break;
            double x = (dd * dd + a.R * a.R - b.R * b.R) / (2 * dd);
            double h = Math.Sqrt(Math.Max(0, a.R * a.R - x * x));
            var m = new Point3d(a.C.X + x * dx / dd, a.C.Y + x * dy / dd, a.C.Z);
            foreach (var s in h == 0 ? new[] { 0.0 } : new[] { -1.0, 1.0 })
            {
                var p = new Point3d(m.X - s * h * dy / dd, m.Y + s * h * dx / dd, m.Z);
                if (OnArc(a, p) && OnArc(b, p)) yield return p;
            }
        }
    }

    public abstract partial class Curve
    {
        /// <summary>
        /// Offset copies. A positive distance moves a line or a polyline to the left of its direction
        /// of travel (inward for a counter-clockwise closed polyline) and makes a circle or an arc larger.
        /// </summary>
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist) =>
            throw new Runtime.Exception(ErrorStatus.NotApplicable, GetType().Name + " has no offset");

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
            => IntersectPoints(this, entityPointer, intersectType, points);
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, long thisGraphicSystemMarker, long otherGraphicSystemMarker)
            => IntersectPoints(this, entityPointer, intersectType, points);

        /// <summary>
        /// Intersections are worked out in the XY plane only, and each point takes its Z from one
        /// of the two pieces. Extension applies only to an entity made of a single piece. AutoCAD's
        /// IntersectWith finds true 3D intersections.
        /// </summary>
        internal static void IntersectPoints(Entity a, Entity b, Intersect type, Point3dCollection points)
        {
            var sa = Pieces(a); var sb = Pieces(b);
            bool ea = type == Intersect.ExtendThis || type == Intersect.ExtendBoth;
            bool eb = type == Intersect.ExtendArgument || type == Intersect.ExtendBoth;
            foreach (var x in sa)
                foreach (var y in sb)
                    foreach (var p in SegMath.Cross(x, y, ea && sa.Count == 1, eb && sb.Count == 1))
                        if (!points.Cast<Point3d>().Any(q => q.DistanceTo(p) < 1e-9)) points.Add(p);
        }
        /// <summary>The line and arc pieces of an entity: a curve's own, a block's or a hatch's boundary.</summary>
        static List<Seg> Pieces(Entity e)
        {
            switch (e)
            {
                case Curve c: return c.Segs();
                case Hatch h: return Enumerable.Range(0, h.Loops.Count).SelectMany(i => { var pl = new Polyline(); foreach (var (p, b) in h.Loops[i].v) pl.AddVertexAt(pl.NumberOfVertices, p, b, 0, 0); pl.Closed = true; return pl.Segs(); }).ToList();
                case BlockReference br:
                    var parts = new DBObjectCollection(); br.Explode(parts);
                    return parts.OfType<Entity>().SelectMany(Pieces).ToList();
                default:
                    var x = e.GeometricExtents;
                    var r = new Polyline();
                    r.AddVertexAt(0, new Point2d(x.MinPoint.X, x.MinPoint.Y), 0, 0, 0); r.AddVertexAt(1, new Point2d(x.MaxPoint.X, x.MinPoint.Y), 0, 0, 0);
                    r.AddVertexAt(2, new Point2d(x.MaxPoint.X, x.MaxPoint.Y), 0, 0, 0); r.AddVertexAt(3, new Point2d(x.MinPoint.X, x.MaxPoint.Y), 0, 0, 0);
                    r.Closed = true;
                    return r.Segs();
            }
        }
    }

    public abstract partial class Entity
    {
        public virtual void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
            => Curve.IntersectPoints(this, entityPointer, intersectType, points);
    }

    public sealed partial class Line
    {
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            var n = LeftNormal(EndPoint - StartPoint) * d;
            var c = (Line)Clone(); c.StartPoint = StartPoint + n; c.EndPoint = EndPoint + n;
            return new DBObjectCollection { c };
        }
        internal static Vector3d LeftNormal(Vector3d dir) { var u = dir.GetNormal(); return new Vector3d(-u.Y, u.X, 0); }
    }

    public sealed partial class Circle
    {
        double _thickness;
        public double Thickness { get => _thickness; set => _thickness = value; }
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            if (Radius + d <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "offset larger than the radius");
            var c = (Circle)Clone(); c.Radius = Radius + d;
            return new DBObjectCollection { c };
        }
    }

    public sealed partial class Arc
    {
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            if (Radius + d <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "offset larger than the radius");
            var c = (Arc)Clone(); c.Radius = Radius + d;
            return new DBObjectCollection { c };
        }
    }

    public sealed partial class Polyline
    {
        public LineSegment3d GetLineSegmentAt(int index)
        {
            if (GetSegmentType(index) != SegmentType.Line && GetSegmentType(index) != SegmentType.Coincident)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "segment " + index + " is not a line");
            return new LineSegment3d(GetPoint3dAt(index), GetPoint3dAt((index + 1) % NumberOfVertices));
        }

        /// <summary>
        /// Each segment moves to its left by d (arcs change radius), and neighbouring segments are
        /// joined at the intersection of their offset lines, or at the offset vertex where an arc meets.
        /// </summary>
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            var segs = Segs().Where(s => s.Len > 1e-12).ToList();
            if (segs.Count == 0) throw new Runtime.Exception(ErrorStatus.DegenerateGeometry, "nothing to offset");
            Vector3d NormalAt(Seg s, double t) { var dv = s.IsArc ? s.Deriv(t) : s.B - s.A; return Line.LeftNormal(dv); }
            Seg Moved(Seg s)
            {
                if (!s.IsArc) { var n = NormalAt(s, 0) * d; return Seg.Line(s.A + n, s.B + n, 0, 1); }
                double r = s.R + (s.Sweep > 0 ? -d : d);   // left of a counter-clockwise arc is its centre side
                if (r <= 1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput, "offset collapses an arc");
                return Seg.Arc(s.C, r, s.A0, s.Sweep, 0, 1);
            }
            var moved = segs.Select(Moved).ToList();
            int n0 = moved.Count;
            var pts = new List<Point3d>();
            for (int i = 0; i < n0; i++)
            {
                if (i == 0 && !Closed) { pts.Add(moved[0].A); continue; }
                var prev = moved[(i - 1 + n0) % n0]; var cur = moved[i];
                Point3d p = cur.A;
                if (!prev.IsArc && !cur.IsArc)
                {
                    var hit = SegMath.Cross(prev, cur, true, true).ToList();
                    if (hit.Count > 0) p = hit[0];
                }
                pts.Add(p);
            }
            var pl = (Polyline)Clone();
            pl.V = new List<(Point2d, double, double, double)>();
            for (int i = 0; i < n0; i++)
                pl.V.Add((new Point2d(pts[i].X, pts[i].Y), segs[i].IsArc ? Math.Tan(segs[i].Sweep / 4) : 0, 0, 0));
            if (!Closed) pl.V.Add((new Point2d(moved[n0 - 1].B.X, moved[n0 - 1].B.Y), 0, 0, 0));
            return new DBObjectCollection { pl };
        }
    }

    public partial class MText
    {
        bool _bgFill, _bgUse;
        public bool BackgroundFill { get => _bgFill; set => _bgFill = value; }
        public bool UseBackgroundColor { get => _bgUse; set => _bgUse = value; }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    using Autodesk.AutoCAD.Geometry;

    public partial class Editor
    {
        /// <summary>The smallest closed curve of the current space around the point, as a new polyline.</summary>
        public DBObjectCollection TraceBoundary(Point3d seedPoint, bool detectIslands)
        {
            // This stub ignores detectIslands and only copies the single closed curve of least
            // area that contains the seed point. It skips curves whose Closed getter throws.
            // AutoCAD instead builds the boundary from all objects around the point, as the
            // BOUNDARY command does.
            var r = new DBObjectCollection();
            Curve best = null; double area = double.MaxValue;
            foreach (var e in SpaceEntities().OfType<Curve>())
            {
                bool closed;
                try { closed = e.Closed || e is Circle; } catch { continue; }
                if (!closed || !Region.Inside(e, seedPoint)) continue;
                double a = Math.Abs(e.LoopArea());
                if (a < area) { area = a; best = e; }
            }
            if (best == null) return r;
            var pl = new Polyline();
            foreach (var s in best.Segs())
            {
                if (s.IsArc && Math.Abs(s.Sweep) >= 2 * Math.PI - 1e-9)
                {
                    var h = Seg.Arc(s.C, s.R, s.A0, Math.PI, 0, 1);
                    pl.AddVertexAt(pl.NumberOfVertices, new Point2d(h.A.X, h.A.Y), 1, 0, 0);
                    pl.AddVertexAt(pl.NumberOfVertices, new Point2d(h.B.X, h.B.Y), 1, 0, 0);
                    continue;
                }
                pl.AddVertexAt(pl.NumberOfVertices, new Point2d(s.A.X, s.A.Y), s.IsArc ? Math.Tan(s.Sweep / 4) : 0, 0, 0);
            }
            pl.Closed = true;
            r.Add(pl);
            return r;
        }
    }
}
