// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): hatches with their boundary loops
// (the area is computed from the loops), groups, and the DoubleCollection of loop bulges. AutoCAD cannot
// run here; this is not Autodesk's code.
using System.Collections.ObjectModel;
using System.Globalization;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    [Flags]
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16, NotClosed = 32, SelfIntersecting = 64, TextIsland = 128, Duplicate = 256 }
    public enum HatchStyle { Normal = 0, Outer = 1, Ignore = 2 }

    public class DoubleCollection : Collection<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] values) { foreach (var v in values) Add(v); }
    }

    public class Hatch : Entity
    {
        string _pattern = "SOLID";
        int _ptype = 1, _style;
        double _scale = 1, _angle, _space = 1;
        bool _assoc;
        /// <summary>Each loop: its flags and its vertices with bulges.</summary>
        internal List<(int flags, List<(Point2d p, double b)> v)> Loops = new List<(int, List<(Point2d, double)>)>();

        public string PatternName => _pattern;
        public double PatternScale { get => _scale; set => _scale = value; }
        public double PatternAngle { get => _angle; set => _angle = value; }
        public double PatternSpace { get => _space; set => _space = value; }
        public bool Associative { get => _assoc; set => _assoc = value; }
        public HatchStyle HatchStyle { get => (HatchStyle)_style; set => _style = (int)value; }
        /// <summary>
        /// The setter ignores its value and the getter always gives the Z axis. AutoCAD stores the
        /// hatch normal, so hatches on tilted planes keep the normal they were given there.
        /// </summary>
        public Vector3d Normal { get => Vector3d.ZAxis; set { } }

        public void SetHatchPattern(HatchPatternType patType, string patName) { _ptype = (int)patType; _pattern = patName ?? ""; }
        /// <summary>
        /// Only checks that at least one loop was appended, throwing InvalidInput if none was. The
        /// argument is ignored and no pattern lines are computed, whereas AutoCAD's EvaluateHatch
        /// works out the fill for the current pattern and boundary.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { if (Loops.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "hatch has no boundary"); }

        /// <summary>A loop made of the boundary curves (closed polylines, circles, or curves that chain into a loop).</summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            var v = new List<(Point2d, double)>();
            foreach (ObjectId id in dbObjIds)
            {
                var o = id.GetObjectInternal();
                if (!(o is Curve c)) throw new Runtime.Exception(ErrorStatus.NotThatKindOfClass, "hatch boundary must be a curve");
                foreach (var s in c.Segs())
                {
                    if (s.A.DistanceTo(s.B) < 1e-12 && !s.IsArc) continue;
                    if (s.IsArc && Math.Abs(s.Sweep) >= 2 * Math.PI - 1e-9)
                    {   // a full circle: two half arcs
                        var half = Seg.Arc(s.C, s.R, s.A0, Math.Sign(s.Sweep) * Math.PI, 0, 1);
                        double bb = Math.Sign(s.Sweep);
                        v.Add((new Point2d(half.A.X, half.A.Y), bb)); v.Add((new Point2d(half.B.X, half.B.Y), bb));
                        continue;
                    }
                    v.Add((new Point2d(s.A.X, s.A.Y), s.IsArc ? Math.Tan(s.Sweep / 4) : 0));
                }
            }
            if (v.Count < 2) throw new Runtime.Exception(ErrorStatus.InvalidInput, "hatch loop needs a closed boundary");
            Loops.Add(((int)loopType, v));
        }
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            var v = new List<(Point2d, double)>();
            for (int i = 0; i < vertices.Count; i++) v.Add((vertices[i], bulges != null && i < bulges.Count ? bulges[i] : 0));
            if (v.Count > 1 && v[0].Item1.IsEqualTo(v[v.Count - 1].Item1)) v.RemoveAt(v.Count - 1);
            Loops.Add(((int)loopType, v));
        }

        Polyline LoopCurve(int i)
        {
            var pl = new Polyline();
            foreach (var (p, b) in Loops[i].v) pl.AddVertexAt(pl.NumberOfVertices, p, b, 0, 0);
            pl.Closed = true;
            return pl;
        }
        static bool Outer(int flags) => (flags & ((int)HatchLoopTypes.External | (int)HatchLoopTypes.Outermost)) != 0;
        /// <summary>Outer loops add their area, the other loops (holes) take theirs away.</summary>
        public double Area
        {
            get
            {
                double a = 0;
                for (int i = 0; i < Loops.Count; i++)
                {
                    double la = Math.Abs(LoopCurve(i).LoopArea());
                    a += Outer(Loops[i].flags) || Loops.Count == 1 ? la : -la;
                }
                return Math.Max(0, a);
            }
        }
        internal override IEnumerable<Point3d> ExtentPoints() => Enumerable.Range(0, Loops.Count).SelectMany(i => LoopCurve(i).ExtentPoints());
        internal override double PickDistance(Point3d p)
        {
            double best = double.MaxValue;
            for (int i = 0; i < Loops.Count; i++)
            {
                var c = LoopCurve(i);
                if (Region.Inside(c, p)) return 0;
                best = Math.Min(best, c.PickDistance(p));
            }
            return best;
        }
        public override void TransformBy(Matrix3d m)
        {
            bool mirrored = m.Apply(Vector3d.XAxis).CrossProduct(m.Apply(Vector3d.YAxis)).Z < 0;
            Loops = Loops.Select(l => (l.flags, l.v.Select(x => { var q = new Point3d(x.p.X, x.p.Y, 0).TransformBy(m); return (new Point2d(q.X, q.Y), mirrored ? -x.b : x.b); }).ToList())).ToList();
            var d = m.Apply(new Vector3d(Math.Cos(_angle), Math.Sin(_angle), 0));
            _angle = Seg.Norm(Math.Atan2(d.Y, d.X));
            _scale *= m.ScaleFactor;
        }
        internal override void CloneFixup() { Loops = Loops.Select(l => (l.flags, l.v.ToList())).ToList(); }
        internal override void Fields(Filer f)
        {
            base.Fields(f);
            f.Str("pattern", ref _pattern, "SOLID"); f.Int("patterntype", ref _ptype, 1); f.Dbl("scale", ref _scale, 1); f.Ang("angle", ref _angle);
            f.Dbl("spacing", ref _space, 1); f.Bool("associative", ref _assoc);
            var ic = CultureInfo.InvariantCulture;
            var l = Loops.Select(x => x.flags.ToString(ic) + "|" + string.Join(";", x.v.Select(q => Fmt.N(q.p.X) + "," + Fmt.N(q.p.Y) + (q.b != 0 ? "," + Fmt.N(q.b) : "")))).ToList();
            f.Strs("loops", ref l);
            if (f.Reading)
                Loops = l.Select(s =>
                {
                    var parts = s.Split('|');
                    var v = parts[1].Split(';').Select(t => t.Split(',').Select(n => double.Parse(n, ic)).ToArray())
                                    .Select(d => (new Point2d(d[0], d[1]), d.Length > 2 ? d[2] : 0)).ToList();
                    return (int.Parse(parts[0], ic), v);
                }).ToList();
        }
    }

    /// <summary>A named (or anonymous "*A") set of entities; each member carries the group as a persistent reactor.</summary>
    public class Group : DBObject
    {
        string _desc = "";
        bool _selectable = true;
        List<ObjectId> _ids = new List<ObjectId>();
        public Group() { }
        public Group(string description, bool selectable) { _desc = description ?? ""; _selectable = selectable; }
        public string Description { get => _desc; set => _desc = value ?? ""; }
        public string Name => (OwnerObj as DBDictionary)?.NameAt(ObjectId) ?? "";
        public void Append(ObjectId id)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase, "add the group to the group dictionary first");
            if (!(id.Obj is Entity e)) throw new Runtime.Exception(ErrorStatus.NotThatKindOfClass, "only entities can be grouped");
            if (_ids.Contains(id)) return;
            _ids.Add(id);
            e.AddPersistentReactor(ObjectId);
        }
        public void Append(ObjectIdCollection ids) { foreach (ObjectId i in ids) Append(i); }
        public void Remove(ObjectId id) { _ids.Remove(id); id.Obj?.RemovePersistentReactor(ObjectId); }
        public ObjectId[] GetAllEntityIds() => _ids.Where(i => !i.IsErased).ToArray();
        public bool Has(Entity e) => _ids.Contains(e.ObjectId);
        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            foreach (var i in _ids) if (erasing) i.Obj?.RemovePersistentReactor(ObjectId); else i.Obj?.AddPersistentReactor(ObjectId);
        }
        internal override void CloneFixup() { _ids = new List<ObjectId>(); }
        internal override void Fields(Filer f)
        {
            f.Str("description", ref _desc); f.Bool("selectable", ref _selectable, true); f.Ids("entities", ref _ids);
        }
        internal override string DxfTypeName => "GROUP";
    }
}
