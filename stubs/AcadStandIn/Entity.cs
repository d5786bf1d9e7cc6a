// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices.Entity): the drawable object with
// layer, colour, linetype and line weight, extents and transforms. AutoCAD cannot run here; this is not
// Autodesk's code.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight
    {
        ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9,
        LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25,
        LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53,
        LineWeight060 = 60, LineWeight070 = 70, LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100,
        LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211
    }

    public struct Extents3d
    {
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }
        public void TransformBy(Matrix3d m)
        {
            var a = MinPoint; var b = MaxPoint;
            var pts = new[] { new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(a.X, b.Y, a.Z), new Point3d(b.X, b.Y, a.Z),
                              new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(a.X, b.Y, b.Z), new Point3d(b.X, b.Y, b.Z) }
                      .Select(p => p.TransformBy(m)).ToList();
            MinPoint = MaxPoint = pts[0];
            foreach (var p in pts) AddPoint(p);
        }
        internal static Extents3d Of(IEnumerable<Point3d> pts)
        {
            var l = pts.ToList();
            if (l.Count == 0) throw new Runtime.Exception(ErrorStatus.NotApplicable, "no extents");
            var e = new Extents3d(l[0], l[0]);
            foreach (var p in l) e.AddPoint(p);
            return e;
        }
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public abstract partial class Entity : DBObject
    {
        string _layer;
        Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        string _linetype;
        double _ltscale = 1;
        int _lw = (int)LineWeight.ByLayer;
        bool _visible = true;

        public string Layer
        {
            get => _layer ?? "0";
            set
            {
                var db = Database ?? HostApplicationServices.WorkingDatabase;
                if (db != null && !db.LayerTableObj.Has(value)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "no layer " + value);
                _layer = db != null ? ((LayerTableRecord)db.LayerTableObj[value].GetObjectInternal()).Name : value;
            }
        }
        public ObjectId LayerId
        {
            get { var db = Database ?? HostApplicationServices.WorkingDatabase; return db != null && db.LayerTableObj.Has(Layer) ? db.LayerTableObj[Layer] : ObjectId.Null; }
            set => _layer = ((LayerTableRecord)value.GetObjectInternal()).Name;
        }
        public Color Color { get => _color; set => _color = value ?? Color.FromColorIndex(ColorMethod.ByLayer, 256); }
        public int ColorIndex
        {
            get => _color.ColorMethod == ColorMethod.ByColor ? 256 : _color.ColorIndex;
            set => _color = Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }
        public string Linetype
        {
            get => _linetype ?? "ByLayer";
            set
            {
                var db = Database ?? HostApplicationServices.WorkingDatabase;
                var t = db == null ? null : (LinetypeTable)db.LinetypeTableId.GetObjectInternal();
                if (t != null && !t.Has(value)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "no linetype " + value);
                _linetype = t != null ? ((LinetypeTableRecord)t[value].GetObjectInternal()).Name : value;
            }
        }
        public ObjectId LinetypeId
        {
            get { var db = Database ?? HostApplicationServices.WorkingDatabase; var t = (LinetypeTable)db?.LinetypeTableId.GetObjectInternal(); return t != null && t.Has(Linetype) ? t[Linetype] : ObjectId.Null; }
            set => _linetype = ((LinetypeTableRecord)value.GetObjectInternal()).Name;
        }
        public double LinetypeScale { get => _ltscale; set => _ltscale = value; }
        public LineWeight LineWeight { get => (LineWeight)_lw; set => _lw = (int)value; }
        public bool Visible { get => _visible; set => _visible = value; }
        public string BlockName => (OwnerObj as BlockTableRecord)?.Name ?? "";

        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);
        public void SetDatabaseDefaults(Database db)
        {
            if (db == null) return;
            _layer = ((LayerTableRecord)db.Clayer.GetObjectInternal()).Name;
            _linetype = ((LinetypeTableRecord)db.Celtype.GetObjectInternal()).Name;
            // Colour, lineweight and linetype scale are reset here to ByLayer, ByLayer and 1.
            // AutoCAD's SetDatabaseDefaults instead takes them from the database's current
            // settings (CECOLOR, CELWEIGHT, CELTSCALE), so entities built here can differ from
            // AutoCAD's whenever a drawing's current colour, lineweight or linetype scale is not
            // the default.
            _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            _lw = (int)LineWeight.ByLayer;
            _ltscale = 1;
            OnDatabaseDefaults(db);
        }
        internal virtual void OnDatabaseDefaults(Database db) { }
        /// <summary>Properties never set take the database's current values when the entity is appended.</summary>
        internal void ApplyDefaults(Database db)
        {
            if (_layer == null) _layer = ((LayerTableRecord)db.Clayer.GetObjectInternal()).Name;
            else if (!db.LayerTableObj.Has(_layer)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "no layer " + _layer);
            if (_linetype == null) _linetype = ((LinetypeTableRecord)db.Celtype.GetObjectInternal()).Name;
            OnDatabaseDefaults(db);
        }

        public Extents3d GeometricExtents => Extents3d.Of(ExtentPoints());
        /// <summary>Points whose box is the entity's extents.</summary>
        internal abstract IEnumerable<Point3d> ExtentPoints();
        /// <summary>Distance from a pick point to the entity, for picking in the editor.</summary>
        internal virtual double PickDistance(Point3d p) => ExtentsDistance(p);
        internal double ExtentsDistance(Point3d p)
        {
            var e = GeometricExtents;
            double dx = Math.Max(0, Math.Max(e.MinPoint.X - p.X, p.X - e.MaxPoint.X));
            double dy = Math.Max(0, Math.Max(e.MinPoint.Y - p.Y, p.Y - e.MaxPoint.Y));
            return Math.Sqrt(dx * dx + dy * dy);
        }
        public virtual void TransformBy(Matrix3d transform) => throw new Runtime.Exception(ErrorStatus.NotApplicable, GetType().Name + " cannot be transformed");
        public virtual Entity GetTransformedCopy(Matrix3d transform)
        {
            var c = (Entity)Clone();
            c.TransformBy(transform);
            return c;
        }

        internal override void Fields(Filer f) => EntityFields(f);
        internal void EntityFields(Filer f)
        {
            f.Str("layer", ref _layer);
            f.Color("color", ref _color, 256);
            f.Str("ltype", ref _linetype, "ByLayer");
            f.Dbl("ltscale", ref _ltscale, 1);
            f.Int("lw", ref _lw, -1);
            f.Bool("visible", ref _visible, true);
        }
    }
}
