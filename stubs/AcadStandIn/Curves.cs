// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): curves (line, circle, arc,
// lightweight polyline) with real parameters, lengths, points at distance, derivatives, closest points and
// areas, built on line and arc segments. AutoCAD cannot run here; this is not Autodesk's code.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>One line or arc piece of a curve, with the curve-parameter range it covers.</summary>
    internal sealed class Seg
    {
        internal bool IsArc;
        internal Point3d A, B;                 // line ends (also arc ends)
        internal Point3d C; internal double R, A0, Sweep; // arc: start angle and signed sweep
        internal double P0, P1;
        internal static Seg Line(Point3d a, Point3d b, double p0, double p1) => new Seg { A = a, B = b, P0 = p0, P1 = p1 };
        internal static Seg Arc(Point3d c, double r, double a0, double sweep, double p0, double p1)
        {
            var s = new Seg { IsArc = true, C = c, R = r, A0 = a0, Sweep = sweep, P0 = p0, P1 = p1 };
            s.A = s.At(0); s.B = s.At(1);
            return s;
        }
        /// <summary>An arc from a to b with a polyline bulge (tan of a quarter of the included angle).</summary>
        internal static Seg Bulge(Point3d a, Point3d b, double bulge, double p0, double p1)
        {
            double chord = a.DistanceTo(b);
            if (Math.Abs(bulge) < 1e-12 || chord < 1e-12) return Line(a, b, p0, p1);
            double sweep = 4 * Math.Atan(bulge);
            double r = chord / (2 * Math.Abs(Math.Sin(sweep / 2)));
            var mid = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, a.Z);
            var dir = (b - a).GetNormal();
            var left = new Vector3d(-dir.Y, dir.X, 0);
            double h = r * Math.Cos(sweep / 2);      // centre distance from chord, sign follows the bulge
            var c = mid + left * (bulge > 0 ? h : -h);
            double a0 = Math.Atan2(a.Y - c.Y, a.X - c.X);
            var s = new Seg { IsArc = true, C = c, R = r, A0 = a0, Sweep = sweep, P0 = p0, P1 = p1 };
            s.A = a; s.B = b;
            return s;
        }
        internal double Len => IsArc ? R * Math.Abs(Sweep) : A.DistanceTo(B);
        internal Point3d At(double t) => IsArc
            ? new Point3d(C.X + R * Math.Cos(A0 + Sweep * t), C.Y + R * Math.Sin(A0 + Sweep * t), C.Z)
            : A + (B - A) * t;
        /// <summary>Derivative with respect to the curve parameter.</summary>
        internal Vector3d Deriv(double t)
        {
            double dp = P1 - P0; if (dp == 0) dp = 1;
            if (!IsArc) return (B - A) / dp;
            double a = A0 + Sweep * t;
            return new Vector3d(-Math.Sin(a), Math.Cos(a), 0) * (R * Sweep / dp);
        }
        internal double Closest(Point3d p, bool extend)
        {
            if (!IsArc)
            {
                var d = B - A; double l2 = d.DotProduct(d);
                if (l2 == 0) return 0;
                double t = (p - A).DotProduct(d) / l2;
                return extend ? t : Math.Max(0, Math.Min(1, t));
            }
            double ang = Math.Atan2(p.Y - C.Y, p.X - C.X);
            double rel = Norm(Sweep >= 0 ? ang - A0 : A0 - ang);
            double tt = rel / Math.Abs(Sweep);
            if (tt <= 1) return tt;
            // outside the arc: the nearer end
            return At(0).DistanceTo(p) <= At(1).DistanceTo(p) ? 0 : 1;
        }
        internal static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
        internal IEnumerable<Point3d> Extent()
        {
            yield return A; yield return B;
            if (!IsArc) yield break;
            for (int k = 0; k < 4; k++)
            {
                double q = k * Math.PI / 2;
                double rel = Norm(Sweep >= 0 ? q - A0 : A0 - q);
                if (rel <= Math.Abs(Sweep)) yield return new Point3d(C.X + R * Math.Cos(q), C.Y + R * Math.Sin(q), C.Z);
            }
        }
        /// <summary>Signed area between the chord and the arc (counter-clockwise positive).</summary>
        internal double ArcArea => IsArc ? 0.5 * R * R * (Sweep - Math.Sin(Sweep)) : 0;
    }

    public abstract partial class Curve : Entity
    {
        internal abstract List<Seg> Segs();
        const double OnCurveTol = 1e-6;

        public virtual double StartParam => Segs()[0].P0;
        public virtual double EndParam => Segs().Last().P1;
        public virtual Point3d StartPoint { get => Segs()[0].A; set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get => Segs().Last().B; set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual bool Closed { get => StartPoint.DistanceTo(EndPoint) < 1e-9; set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual double Area => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        internal double TotalLength => Segs().Sum(s => s.Len);

        (Seg seg, double t, double before) Locate(double param)
        {
            var segs = Segs();
            double tol = 1e-9 * Math.Max(1, Math.Abs(EndParam));
            if (param < segs[0].P0 - tol || param > segs.Last().P1 + tol) throw new Runtime.Exception(ErrorStatus.InvalidInput, "parameter out of range");
            double before = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                if (param <= s.P1 + tol || i == segs.Count - 1)
                {
                    double t = s.P1 == s.P0 ? 0 : Math.Max(0, Math.Min(1, (param - s.P0) / (s.P1 - s.P0)));
                    return (s, t, before);
                }
                before += s.Len;
            }
            throw new Runtime.Exception(ErrorStatus.InvalidInput);
        }
        (Seg seg, double t, double before) AtDist(double dist)
        {
            var segs = Segs();
            double total = segs.Sum(s => s.Len), tol = 1e-9 * Math.Max(1, total);
            if (dist < -tol || dist > total + tol) throw new Runtime.Exception(ErrorStatus.InvalidInput, "distance out of range");
            double before = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                if (dist <= before + s.Len + tol || i == segs.Count - 1)
                    return (s, s.Len == 0 ? 0 : Math.Max(0, Math.Min(1, (dist - before) / s.Len)), before);
                before += s.Len;
            }
            throw new Runtime.Exception(ErrorStatus.InvalidInput);
        }
        (Seg seg, double t, double before, double d) Nearest(Point3d p, bool extend)
        {
            (Seg, double, double, double) best = (null, 0, 0, double.MaxValue);
            double before = 0;
            var segs = Segs();
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                double t = s.Closest(p, extend && !s.IsArc && (i == 0 || i == segs.Count - 1));
                if (extend && !s.IsArc && segs.Count > 1) t = i == 0 ? Math.Min(t, 1) : i == segs.Count - 1 ? Math.Max(t, 0) : t;
                double d = s.At(t).DistanceTo(p);
                if (d < best.Item4) best = (s, t, before, d);
                before += s.Len;
            }
            return best;
        }

        public Point3d GetPointAtParameter(double value) { var l = Locate(value); return l.seg.At(l.t); }
        public double GetDistanceAtParameter(double value) { var l = Locate(value); return l.before + l.seg.Len * l.t; }
        public Point3d GetPointAtDist(double value) { var l = AtDist(value); return l.seg.At(l.t); }
        public double GetParameterAtPoint(Point3d point)
        {
            var n = Nearest(point, false);
            if (n.d > OnCurveTol * Math.Max(1, TotalLength)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "point is not on the curve");
            return n.seg.P0 + (n.seg.P1 - n.seg.P0) * n.t;
        }
        public double GetDistAtPoint(Point3d point)
        {
            var n = Nearest(point, false);
            if (n.d > OnCurveTol * Math.Max(1, TotalLength)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "point is not on the curve");
            return n.before + n.seg.Len * n.t;
        }
        public Vector3d GetFirstDerivative(double value) { var l = Locate(value); return l.seg.Deriv(l.t); }
        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));
        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend) { var n = Nearest(givenPoint, extend); return n.seg.At(n.t); }
        /// <summary>
        /// The direction is ignored here, so this gives the plain closest point. AutoCAD finds the
        /// closest point as seen along the given direction.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend) => GetClosestPointTo(givenPoint, extend);

        internal override IEnumerable<Point3d> ExtentPoints() => Segs().SelectMany(s => s.Extent());
        internal override double PickDistance(Point3d p) => Nearest(p, false).d;
        /// <summary>Signed enclosed area of the segments taken as a closed loop (counter-clockwise positive).</summary>
        internal double LoopArea()
        {
            var segs = Segs();
            double a = 0;
            var pts = segs.Select(s => s.A).ToList();
            pts.Add(segs.Last().B);
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % pts.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2 + segs.Sum(s => s.ArcArea);
        }
    }

    public sealed partial class Line : Curve
    {
        Point3d _s, _e;
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { _s = pointer1; _e = pointer2; }
        public override Point3d StartPoint { get => _s; set => _s = value; }
        public override Point3d EndPoint { get => _e; set => _e = value; }
        public override bool Closed { get => false; set { } }
        public double Length => _s.DistanceTo(_e);
        public double Angle => Seg.Norm(Math.Atan2(_e.Y - _s.Y, _e.X - _s.X));
        public Vector3d Delta => _e - _s;
        public Vector3d Normal => Vector3d.ZAxis;
        internal override List<Seg> Segs() => new List<Seg> { Seg.Line(_s, _e, 0, Length) };
        public override void TransformBy(Matrix3d m) { _s = _s.TransformBy(m); _e = _e.TransformBy(m); }
        internal override void Fields(Filer f) { base.Fields(f); f.Pt("start", ref _s); f.Pt("end", ref _e); }
    }

    public sealed partial class Circle : Curve
    {
        Point3d _c; double _r; Vector3d _n = Vector3d.ZAxis;
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { _c = center; _n = normal; _r = radius; }
        public Point3d Center { get => _c; set => _c = value; }
        public double Radius
        {
            get => _r;
            set { if (value <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "radius must be positive"); _r = value; }
        }
        public Vector3d Normal { get => _n; set => _n = value; }
        public override bool Closed { get => true; set { } }
        public override double Area => Math.PI * _r * _r;
        /// <summary>
        /// The circle is built in the XY plane at the centre's Z, so Normal is stored but plays no
        /// part in the geometry. In AutoCAD a circle lies in the plane that its normal sets.
        /// </summary>
        internal override List<Seg> Segs() => new List<Seg> { Seg.Arc(_c, _r, 0, 2 * Math.PI, 0, 2 * Math.PI) };
        public override void TransformBy(Matrix3d m) { _c = _c.TransformBy(m); _r *= m.ScaleFactor; }
        internal override void Fields(Filer f) { base.Fields(f); f.Pt("center", ref _c); f.Dbl("radius", ref _r); }
    }

    public sealed partial class Arc : Curve
    {
        Point3d _c; double _r, _a0, _a1; Vector3d _n = Vector3d.ZAxis;
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { _c = center; _r = radius; _a0 = startAngle; _a1 = endAngle; }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) : this(center, radius, startAngle, endAngle) { _n = normal; }
        public Point3d Center { get => _c; set => _c = value; }
        public double Radius { get => _r; set => _r = value; }
        public double StartAngle { get => Seg.Norm(_a0); set => _a0 = value; }
        public double EndAngle { get => Seg.Norm(_a1); set => _a1 = value; }
        public Vector3d Normal { get => _n; set => _n = value; }
        /// <summary>Counter-clockwise from the start angle to the end angle, 0 to 2π.</summary>
        public double TotalAngle { get { double t = Seg.Norm(EndAngle - StartAngle); return t == 0 ? 2 * Math.PI : t; } }
        public double Length => _r * TotalAngle;
        public override bool Closed { get => false; set { } }
        public override double Area => Math.Abs(0.5 * _r * _r * (TotalAngle - Math.Sin(TotalAngle)));
        /// <summary>
        /// As with Circle, Normal is not used. Angles and points are taken in the XY plane rather
        /// than in the arc's own plane, as AutoCAD does.
        /// </summary>
        internal override List<Seg> Segs() => new List<Seg> { Seg.Arc(_c, _r, StartAngle, TotalAngle, StartAngle, StartAngle + TotalAngle) };
        public override void TransformBy(Matrix3d m)
        {
            var s = StartPoint.TransformBy(m); var e = EndPoint.TransformBy(m);
            _c = _c.TransformBy(m); _r *= m.ScaleFactor;
            bool mirrored = m.Apply(Vector3d.XAxis).CrossProduct(m.Apply(Vector3d.YAxis)).Z < 0;
            double a = Math.Atan2(s.Y - _c.Y, s.X - _c.X), b = Math.Atan2(e.Y - _c.Y, e.X - _c.X);
            if (mirrored) { _a0 = b; _a1 = a; } else { _a0 = a; _a1 = b; }
        }
        internal override void Fields(Filer f)
        { base.Fields(f); f.Pt("center", ref _c); f.Dbl("radius", ref _r); f.Ang("start", ref _a0); f.Ang("end", ref _a1); }
    }

    public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }

    public sealed partial class Polyline : Curve
    {
        internal List<(Point2d p, double b, double sw, double ew)> V = new List<(Point2d, double, double, double)>();
        bool _closed; double _elev, _cw;
        public Polyline() { }
        public Polyline(int vertices) { }
        public int NumberOfVertices => V.Count;
        public override bool Closed { get => _closed; set => _closed = value; }
        /// <summary>
        /// Normal is always the Z axis here, and a set is ignored. In AutoCAD a polyline's normal
        /// can be changed.
        /// </summary>
        public Vector3d Normal { get => Vector3d.ZAxis; set { } }
        public double ConstantWidth
        {
            get => _cw;
            set { _cw = value; for (int i = 0; i < V.Count; i++) V[i] = (V[i].p, V[i].b, value, value); }
        }
        public bool HasBulges => V.Any(v => v.b != 0);
        public double Length => V.Count < 2 ? 0 : TotalLength;
        public override double Area => V.Count < 3 && !HasBulges ? 0 : Math.Abs(LoopArea());
        void Check(int i, int n) { if (i < 0 || i >= n) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "vertex index " + i); }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > V.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "vertex index " + index);
            V.Insert(index, (pt, bulge, startWidth, endWidth));
        }
        public Point2d GetPoint2dAt(int index) { Check(index, V.Count); return V[index].p; }
        public Point3d GetPoint3dAt(int index) { Check(index, V.Count); return new Point3d(V[index].p.X, V[index].p.Y, _elev); }
        public double GetBulgeAt(int index) { Check(index, V.Count); return V[index].b; }
        int SegCount => V.Count < 2 ? 0 : (_closed ? V.Count : V.Count - 1);
        public SegmentType GetSegmentType(int index)
        {
            if (V.Count == 1) return SegmentType.Point;
            if (V.Count == 0 || index < 0 || index >= SegCount) return SegmentType.Empty;
            var a = V[index].p; var b = V[(index + 1) % V.Count].p;
            if (a.IsEqualTo(b)) return SegmentType.Coincident;
            return V[index].b == 0 ? SegmentType.Line : SegmentType.Arc;
        }
        internal override List<Seg> Segs()
        {
            if (V.Count == 0) throw new Runtime.Exception(ErrorStatus.DegenerateGeometry, "polyline has no vertices");
            var r = new List<Seg>();
            if (V.Count == 1) { var p = GetPoint3dAt(0); r.Add(Seg.Line(p, p, 0, 0)); return r; }
            for (int i = 0; i < SegCount; i++)
                r.Add(Seg.Bulge(GetPoint3dAt(i), GetPoint3dAt((i + 1) % V.Count), V[i].b, i, i + 1));
            return r;
        }
        public override Point3d EndPoint { get => _closed && V.Count > 0 ? GetPoint3dAt(0) : base.EndPoint; set { } }
        public override void TransformBy(Matrix3d m)
        {
            bool mirrored = m.Apply(Vector3d.XAxis).CrossProduct(m.Apply(Vector3d.YAxis)).Z < 0;
            double s = m.ScaleFactor;
            for (int i = 0; i < V.Count; i++)
            {
                var p = new Point3d(V[i].p.X, V[i].p.Y, _elev).TransformBy(m);
                V[i] = (new Point2d(p.X, p.Y), mirrored ? -V[i].b : V[i].b, V[i].sw * s, V[i].ew * s);
            }
            _elev = new Point3d(0, 0, _elev).TransformBy(m).Z;
            _cw *= s;
        }
        internal override void CloneFixup() { V = new List<(Point2d, double, double, double)>(V); }
        internal override void Fields(Filer f)
        {
            base.Fields(f);
            f.Bool("closed", ref _closed); f.Dbl("elevation", ref _elev); f.Dbl("width", ref _cw);
            f.Vertices("vertices", ref V);
        }
        internal override string DxfTypeName => "LWPOLYLINE";
    }
}
