// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): points, construction lines,
// regions, old-style 2D/3D polylines, dimensions (with their real measurement) and tables with cells.
// AutoCAD cannot run here; this is not Autodesk's code.
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Imitates AutoCAD database objects. Most of the entity types keep their geometry in plain
    /// fields, report points or segments for extents and measuring, apply a Matrix3d in
    /// TransformBy, and read and write their state through a Filer. Old-style polylines own their
    /// vertex objects. Tables keep row, column and cell data in lists that SetSize grows and trims.
    /// </summary>
    public class DBPoint : Entity
    {
        Point3d _p;
        public DBPoint() { }
        public DBPoint(Point3d position) { _p = position; }
        public Point3d Position { get => _p; set => _p = value; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return _p; }
        public override void TransformBy(Matrix3d m) => _p = _p.TransformBy(m);
        internal override string DxfTypeName => "POINT";
        internal override void Fields(Filer f) { base.Fields(f); f.Pt("position", ref _p); }
    }

    /// <summary>An infinite construction line; as a curve it is measured over a long stretch either side.</summary>
    public class Xline : Curve
    {
        internal Point3d _base; internal Vector3d _dir = Vector3d.XAxis;
        public Point3d BasePoint { get => _base; set => _base = value; }
        internal override List<Seg> Segs() => new List<Seg> { Seg.Line(_base - _dir * 1e6, _base + _dir * 1e6, -1e6, 1e6) };
        public override void TransformBy(Matrix3d m) { _base = _base.TransformBy(m); _dir = m.Apply(_dir).GetNormal(); }
        internal override void Fields(Filer f) { base.Fields(f); f.Pt("base", ref _base); f.Vec("direction", ref _dir, Vector3d.XAxis); }
    }

    public class Ray : Xline
    {
        internal override List<Seg> Segs() => new List<Seg> { Seg.Line(_base, _base + _dir * 1e6, 0, 1e6) };
    }

    /// <summary>A closed planar area made from closed curves.</summary>
    public class Region : Entity
    {
        internal Polyline Outline = new Polyline();
        public double Area => Math.Abs(Outline.LoopArea());
        /// <summary>Whether a point lies inside a closed curve (arcs followed in small steps).</summary>
        internal static bool Inside(Curve c, Point3d p)
        {
            var poly = new List<Point3d>();
            foreach (var s in c.Segs())
            {
                int n = s.IsArc ? Math.Max(4, (int)(Math.Abs(s.Sweep) / (Math.PI / 36))) : 1;
                for (int i = 0; i < n; i++) poly.Add(s.At((double)i / n));
            }
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
            return inside;
        }
        internal override IEnumerable<Point3d> ExtentPoints() => Outline.ExtentPoints();
        public override void TransformBy(Matrix3d m) => Outline.TransformBy(m);
        internal override void CloneFixup() { Outline = (Polyline)Outline.Clone(); }
        internal override void Fields(Filer f) { base.Fields(f); Outline.Fields(f); }
    }

    public class Vertex2d : Entity
    {
        Point3d _p; double _b;
        public Vertex2d() { }
        /// <summary>
        /// This stub ignores startWidth, endWidth and tangent and keeps only the position and
        /// bulge. AutoCAD's Vertex2d stores all three and exposes them as StartWidth, EndWidth and
        /// Tangent.
        /// </summary>
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent) { _p = position; _b = bulge; }
        public Point3d Position { get => _p; set => _p = value; }
        public double Bulge { get => _b; set => _b = value; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return _p; }
        public override void TransformBy(Matrix3d m) => _p = _p.TransformBy(m);
        internal override string DxfTypeName => "VERTEX";
        internal override void Fields(Filer f) { base.Fields(f); f.Pt("position", ref _p); f.Dbl("bulge", ref _b); }
    }

    public class PolylineVertex3d : Entity
    {
        Point3d _p;
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d position) { _p = position; }
        public Point3d Position { get => _p; set => _p = value; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return _p; }
        public override void TransformBy(Matrix3d m) => _p = _p.TransformBy(m);
        internal override string DxfTypeName => "VERTEX";
        internal override void Fields(Filer f) { base.Fields(f); f.Pt("position", ref _p); }
    }

    /// <summary>Old-style polylines: the vertices are objects owned by the polyline.</summary>
    public abstract class VertexPolyline : Curve, IEnumerable<ObjectId>
    {
        internal List<Entity> Vertices = new List<Entity>();
        bool _closed;
        public override bool Closed { get => _closed; set => _closed = value; }
        internal abstract Point3d PointOf(Entity v);
        internal virtual double BulgeOf(Entity v) => 0;
        internal override List<Seg> Segs()
        {
            var vs = Vertices.Where(v => !v.IsErased).ToList();
            if (vs.Count == 0) throw new Runtime.Exception(ErrorStatus.DegenerateGeometry, "polyline has no vertices");
            var r = new List<Seg>();
            int n = vs.Count < 2 ? 1 : (_closed ? vs.Count : vs.Count - 1);
            for (int i = 0; i < n; i++)
                r.Add(Seg.Bulge(PointOf(vs[i]), PointOf(vs[(i + 1) % vs.Count]), BulgeOf(vs[i]), i, i + 1));
            return r;
        }
        public override double Area => Math.Abs(LoopArea());
        public double Length => TotalLength;
        public override void TransformBy(Matrix3d m) { foreach (var v in Vertices) v.TransformBy(m); }
        internal override IEnumerable<DBObject> OwnedObjects() => base.OwnedObjects().Concat(Vertices);
        internal override void RemoveOwned(DBObject child) { base.RemoveOwned(child); Vertices.Remove(child as Entity); }
        internal override void AttachLoaded(DBObject child, string key) { if (child is Vertex2d || child is PolylineVertex3d) Vertices.Add((Entity)child); else base.AttachLoaded(child, key); }
        internal override void CloneFixup() { Vertices = Vertices.Select(v => (Entity)v.Clone()).ToList(); }
        public IEnumerator<ObjectId> GetEnumerator() => Vertices.Where(v => !v.IsErased).Select(v => v.ObjectId).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        internal override void Fields(Filer f) { base.Fields(f); f.Bool("closed", ref _closed); }
    }

    public class Polyline2d : VertexPolyline
    {
        internal override Point3d PointOf(Entity v) => ((Vertex2d)v).Position;
        internal override double BulgeOf(Entity v) => ((Vertex2d)v).Bulge;
        internal override string DxfTypeName => "POLYLINE";
    }

    public class Polyline3d : VertexPolyline
    {
        internal override Point3d PointOf(Entity v) => ((PolylineVertex3d)v).Position;
        internal override string DxfTypeName => "POLYLINE";
    }

    public abstract class Dimension : Entity
    {
        internal ObjectId _style;
        internal string _text = "";
        internal double _dimscale = 1, _dimasz = 2.5, _dimtxt = 2.5, _dimexo = 0.625;
        internal int _dimdec = 2;
        public double Dimscale { get => _dimscale; set => _dimscale = value; }
        public double Dimasz { get => _dimasz; set => _dimasz = value; }
        public double Dimtxt { get => _dimtxt; set => _dimtxt = value; }
        public double Dimexo { get => _dimexo; set => _dimexo = value; }
        public int Dimdec { get => _dimdec; set => _dimdec = value; }
        public abstract double Measurement { get; }
        /// <summary>The text shown: "&lt;&gt;" or empty stands for the measurement with Dimdec decimals.</summary>
        public string FormattedMeasurement
        {
            get
            {
                string m = Measurement.ToString("F" + _dimdec, System.Globalization.CultureInfo.InvariantCulture);
                return _text.Length == 0 ? m : _text.Replace("<>", m);
            }
        }
        internal void StyleDefaults(Database db)
        {
            if (_style.IsNull || !(_style.Obj is DimStyleTableRecord d)) return;
            _dimscale = d.Dimscale; _dimasz = d.Dimasz; _dimtxt = d.Dimtxt; _dimdec = d.Dimdec;
        }
        internal override void Fields(Filer f)
        {
            base.Fields(f);
            f.Id("style", ref _style); f.Str("text", ref _text); f.Dbl("dimscale", ref _dimscale, 1); f.Dbl("dimasz", ref _dimasz, 2.5);
            f.Dbl("dimtxt", ref _dimtxt, 2.5); f.Dbl("dimexo", ref _dimexo, 0.625); f.Int("dimdec", ref _dimdec, 2);
        }
        internal override string DxfTypeName => "DIMENSION";
    }

    public class AlignedDimension : Dimension
    {
        Point3d _p1, _p2, _line;
        public AlignedDimension() { }
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        {
            _p1 = xLine1Point; _p2 = xLine2Point; _line = dimLinePoint; _text = dimText ?? ""; _style = dimStyle;
            StyleDefaults(null);
        }
        public override double Measurement => _p1.DistanceTo(_p2);
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            yield return _p1; yield return _p2;
            // the dimension line runs parallel to the measured points through the line point
            var d = _p2 - _p1;
            if (d.Length == 0) { yield return _line; yield break; }
            var u = d.GetNormal();
            var off = (_line - _p1) - u * (_line - _p1).DotProduct(u);
            yield return _p1 + off; yield return _p2 + off;
        }
        internal override double PickDistance(Point3d p)
        {
            var pts = ExtentPoints().ToList();
            var a = pts[pts.Count - 2]; var b = pts[pts.Count - 1];
            return new Line(a, b).PickDistance(p);
        }
        public override void TransformBy(Matrix3d m) { _p1 = _p1.TransformBy(m); _p2 = _p2.TransformBy(m); _line = _line.TransformBy(m); }
        internal override void Fields(Filer f) { base.Fields(f); f.Pt("xline1", ref _p1); f.Pt("xline2", ref _p2); f.Pt("dimline", ref _line); }
    }

    /// <summary>The table style object of ACAD_TABLESTYLE ("Standard" in every new drawing).</summary>
    public class TableStyle : DBObject
    {
        internal override string DxfTypeName => "TABLESTYLE";
    }

    public class CellRange
    {
        internal readonly Table Table;
        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }
        internal CellRange(Table t, int top, int left, int bottom, int right) { Table = t; TopRow = top; LeftColumn = left; BottomRow = bottom; RightColumn = right; }
        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) =>
            new CellRange(table, topRow, leftColumn, bottomRow, rightColumn);
        IEnumerable<Cell> Each()
        {
            for (int r = TopRow; r <= BottomRow; r++) for (int c = LeftColumn; c <= RightColumn; c++) yield return Table.Cells[r, c];
        }
        public Color BackgroundColor { get => Table.Cells[TopRow, LeftColumn].Data.Bg; set { foreach (var c in Each()) c.Data.Bg = value; } }
        public Color ContentColor { get => Table.Cells[TopRow, LeftColumn].Data.Fg; set { foreach (var c in Each()) c.Data.Fg = value; } }
        public double? TextHeight { get => Table.Cells[TopRow, LeftColumn].Data.Height; set { foreach (var c in Each()) c.Data.Height = value; } }
        public ObjectId? TextStyleId { get => Table.Cells[TopRow, LeftColumn].Data.Style; set { foreach (var c in Each()) c.Data.Style = value; } }
    }

    public class Cell : CellRange
    {
        internal Cell(Table t, int r, int c) : base(t, r, c, r, c) { }
        internal Table.CellData Data => Table.Data(TopRow, LeftColumn);
        public string TextString { get => Data.Text; set => Data.Text = value ?? ""; }
        /// <summary>
        /// In this stub, Value always reads back the cell's text string, so a number that is set
        /// comes back as its invariant-culture string. AutoCAD's Cell.Value keeps the typed value
        /// that was stored.
        /// </summary>
        public object Value { get => Data.Text; set => Data.Text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); }
    }

    public class CellCollection
    {
        readonly Table _t;
        internal CellCollection(Table t) { _t = t; }
        public Cell this[int row, int column]
        {
            get
            {
                if (row < 0 || row >= _t.RowCount || column < 0 || column >= _t.ColumnCount) throw new Runtime.Exception(ErrorStatus.InvalidIndex, $"cell {row},{column}");
                return new Cell(_t, row, column);
            }
        }
    }

    public class Column { internal double W = 10; public double Width { get => W; set => W = value; } }
    public class Row { internal double H = 5; public double Height { get => H; set => H = value; } }

    public class Table : BlockReference
    {
        internal sealed class CellData { public string Text = ""; public Color Bg, Fg; public double? Height; public ObjectId? Style; }
        internal List<Row> RowList = new List<Row>();
        internal List<Column> ColList = new List<Column>();
        internal List<List<CellData>> Grid = new List<List<CellData>>();
        internal List<int[]> Merges = new List<int[]>();
        ObjectId _tableStyle;

        public ObjectId TableStyle { get => _tableStyle; set => _tableStyle = value; }
        public int RowCount => RowList.Count;
        public int ColumnCount => ColList.Count;
        public Collection<Row> Rows => new Collection<Row>(RowList);
        public Collection<Column> Columns => new Collection<Column>(ColList);
        public CellCollection Cells => new CellCollection(this);
        internal CellData Data(int r, int c) => Grid[r][c];

        public void SetSize(int rows, int columns)
        {
            if (rows < 1 || columns < 1) throw new Runtime.Exception(ErrorStatus.InvalidInput, "table size");
            while (RowList.Count < rows) { RowList.Add(new Row()); Grid.Add(new List<CellData>()); }
            while (RowList.Count > rows) { RowList.RemoveAt(RowList.Count - 1); Grid.RemoveAt(Grid.Count - 1); }
            while (ColList.Count < columns) ColList.Add(new Column());
            while (ColList.Count > columns) ColList.RemoveAt(ColList.Count - 1);
            foreach (var g in Grid) { while (g.Count < columns) g.Add(new CellData()); while (g.Count > columns) g.RemoveAt(g.Count - 1); }
        }
        public void SetRowHeight(double height) { foreach (var r in RowList) r.H = height; }
        public void SetColumnWidth(double width) { foreach (var c in ColList) c.W = width; }
        public void MergeCells(CellRange range) => Merges.Add(new[] { range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn });
        /// <summary>
        /// This stub leaves the body empty, so nothing is recomputed after rows, columns or merges
        /// change. AutoCAD's Table.GenerateLayout lays the table out again.
        /// </summary>
        public void GenerateLayout() { }
        internal override void OnDatabaseDefaults(Database db) { if (_tableStyle.IsNull) _tableStyle = db.Tablestyle; }
        public double Width => ColList.Sum(c => c.W);
        public double Height => RowList.Sum(r => r.H);
        /// <summary>The table grows right and down from its position (top-left corner).</summary>
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            yield return Position; yield return Position + new Vector3d(Width, -Height, 0);
        }
        internal override double PickDistance(Point3d p) => ExtentsDistance(p);
        internal override void CloneFixup()
        {
            base.CloneFixup();
            RowList = RowList.Select(r => new Row { H = r.H }).ToList();
            ColList = ColList.Select(c => new Column { W = c.W }).ToList();
            Grid = Grid.Select(g => g.Select(c => new CellData { Text = c.Text, Bg = c.Bg, Fg = c.Fg, Height = c.Height, Style = c.Style }).ToList()).ToList();
            Merges = Merges.Select(m => (int[])m.Clone()).ToList();
        }
        internal override string DxfTypeName => "ACAD_TABLE";
        internal override void Fields(Filer f)
        {
            var pos = Position; f.Pt("position", ref pos); Position = pos;
            EntityFields(f);
            f.Id("tablestyle", ref _tableStyle);
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            var rows = RowList.Select(r => Fmt.N(r.H)).ToList(); f.Strs("rowheights", ref rows);
            var cols = ColList.Select(c => Fmt.N(c.W)).ToList(); f.Strs("colwidths", ref cols);
            var cells = Grid.SelectMany(g => g.Select(c => c.Text)).ToList(); f.Strs("cells", ref cells);
            var merges = Merges.Select(m => string.Join(",", m)).ToList(); f.Strs("merges", ref merges);
            if (f.Reading)
            {
                SetSize(Math.Max(1, rows.Count), Math.Max(1, cols.Count));
                for (int i = 0; i < rows.Count; i++) RowList[i].H = double.Parse(rows[i], ic);
                for (int i = 0; i < cols.Count; i++) ColList[i].W = double.Parse(cols[i], ic);
                for (int i = 0; i < cells.Count && cols.Count > 0; i++) Grid[i / cols.Count][i % cols.Count].Text = cells[i];
                Merges = merges.Select(m => m.Split(',').Select(int.Parse).ToArray()).ToList();
            }
        }
    }

}
