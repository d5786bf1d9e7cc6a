// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): single-line text and multiline text.
// Text has no font metrics here: its extents are estimated from the height (0.8 x height a character).
// AutoCAD cannot run here; this is not Autodesk's code.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Both text kinds always report a Z-axis normal and drop any value set on Normal, while
    /// AutoCAD keeps the normal it is given.
    /// </summary>
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12,
        BaseAlign = 13, BottomAlign = 14, MiddleAlign = 15, TopAlign = 16, BaseFit = 17, BottomFit = 18,
        MiddleFit = 19, TopFit = 20, BaseMid = 21, BottomMid = 22, MiddleMid = 23, TopMid = 24
    }

    internal static class TextBox
    {
        /// <summary>Corners of a text box of the given width and height placed by its attachment point.</summary>
        internal static IEnumerable<Point3d> Box(Point3d at, double w, double h, double rot, double fx, double fy)
        {
            var m = Matrix3d.Rotation(rot, Vector3d.ZAxis, at);
            double x0 = -fx * w, y0 = -fy * h;
            foreach (var (x, y) in new[] { (x0, y0), (x0 + w, y0), (x0, y0 + h), (x0 + w, y0 + h) })
                yield return new Point3d(at.X + x, at.Y + y, at.Z).TransformBy(m);
        }
    }

    public class DBText : Entity
    {
        Point3d _pos, _align;
        string _text = "";
        /// <summary>
        /// The oblique angle is stored and filed but, unlike AutoCAD's DBText.Oblique, has no
        /// public property.
        /// </summary>
        double _h, _rot, _wf = 1, _obl;
        int _hm, _vm;
        ObjectId _style;
        public Point3d Position { get => _pos; set { _pos = value; if (_hm == 0 && _vm == 0) _align = value; } }
        public Point3d AlignmentPoint { get => _align; set => _align = value; }
        public string TextString { get => _text; set => _text = value ?? ""; }
        public double Height { get => _h; set => _h = value; }
        public double Rotation { get => _rot; set => _rot = Seg.Norm(value); }
        public double WidthFactor { get => _wf; set => _wf = value; }
        public Vector3d Normal { get => Vector3d.ZAxis; set { } }
        public bool IsDefaultAlignment => _hm == 0 && _vm == 0;
        public TextHorizontalMode HorizontalMode { get => (TextHorizontalMode)_hm; set => _hm = (int)value; }
        public TextVerticalMode VerticalMode { get => (TextVerticalMode)_vm; set => _vm = (int)value; }
        public AttachmentPoint Justify
        {
            get => _hm == 4 ? AttachmentPoint.BaseMid : (AttachmentPoint)((_vm == 0 ? 10 : _vm == 1 ? 7 : _vm == 2 ? 4 : 1) + Math.Min(_hm, 2));
            set
            {
                int v = (int)value;
                if (v >= 1 && v <= 12) { _hm = (v - 1) % 3; _vm = v <= 3 ? 3 : v <= 6 ? 2 : v <= 9 ? 1 : 0; }
                else if (v == 21) { _hm = 4; _vm = 0; }
                else { _hm = v <= 16 ? 3 : 5; _vm = 0; }
            }
        }
        public ObjectId TextStyleId { get => _style; set => _style = value; }
        public string TextStyleName => _style.IsNull ? "Standard" : ((SymbolTableRecord)_style.GetObjectInternal()).Name;
        internal override void OnDatabaseDefaults(Database db) { if (_style.IsNull) _style = db.Textstyle; if (_h == 0) _h = db.Textsize; }
        /// <summary>With a justification other than left-baseline the alignment point places the text.</summary>
        public void AdjustAlignment(Database db) { if (!IsDefaultAlignment) _pos = _align; }
        internal double TextWidth => _text.Length * _h * 0.8 * _wf;
        internal Point3d Anchor => IsDefaultAlignment ? _pos : _align;
        internal override IEnumerable<Point3d> ExtentPoints() =>
            TextBox.Box(Anchor, TextWidth, _h, _rot, Math.Min(_hm, 2) / 2.0, _vm == 3 ? 1 : _vm == 2 ? 0.5 : 0);
        public override void TransformBy(Matrix3d m)
        {
            var dir = m.Apply(new Vector3d(Math.Cos(_rot), Math.Sin(_rot), 0));
            _h *= m.ScaleFactor;
            _rot = Seg.Norm(Math.Atan2(dir.Y, dir.X));
            _pos = _pos.TransformBy(m); _align = _align.TransformBy(m);
        }
        internal override string DxfTypeName => "TEXT";
        internal override void Fields(Filer f)
        {
            base.Fields(f);
            f.Str("text", ref _text); f.Pt("position", ref _pos); f.Pt("align", ref _align); f.Dbl("height", ref _h);
            f.Ang("rotation", ref _rot); f.Dbl("widthfactor", ref _wf, 1); f.Dbl("oblique", ref _obl);
            f.Int("hmode", ref _hm); f.Int("vmode", ref _vm); f.Id("style", ref _style);
        }
    }

    public partial class MText : Entity
    {
        Point3d _loc;
        string _contents = "";
        double _h, _w, _rot;
        int _att = (int)AttachmentPoint.TopLeft;
        ObjectId _style;
        public Point3d Location { get => _loc; set => _loc = value; }
        public string Contents { get => _contents; set => _contents = value ?? ""; }
        /// <summary>The contents without formatting codes.</summary>
        public string Text => System.Text.RegularExpressions.Regex.Replace(_contents.Replace("\\P", "\n"), @"\\[A-Za-z][^;\\]*;|[{}]", "");
        public double TextHeight { get => _h; set => _h = value; }
        /// <summary>
        /// Height and TextHeight share one field here, whereas in AutoCAD the MText Height is the
        /// height of the text box and TextHeight is the character height.
        /// </summary>
        public double Height { get => _h; set => _h = value; }
        public double Width { get => _w; set => _w = value; }
        public double Rotation { get => _rot; set => _rot = Seg.Norm(value); }
        public AttachmentPoint Attachment { get => (AttachmentPoint)_att; set => _att = (int)value; }
        public ObjectId TextStyleId { get => _style; set => _style = value; }
        public Vector3d Normal { get => Vector3d.ZAxis; set { } }
        public double ActualHeight => Lines.Length * _h * 1.667;
        public double ActualWidth => _w > 0 ? _w : Lines.Max(l => l.Length) * _h * 0.8;
        string[] Lines => Text.Split('\n');
        internal override void OnDatabaseDefaults(Database db) { if (_style.IsNull) _style = db.Textstyle; if (_h == 0) _h = db.Textsize; }
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            int a = _att >= 1 && _att <= 9 ? _att : 1;
            return TextBox.Box(_loc, ActualWidth, ActualHeight, _rot, ((a - 1) % 3) / 2.0, a <= 3 ? 1 : a <= 6 ? 0.5 : 0);
        }
        public override void TransformBy(Matrix3d m)
        {
            var dir = m.Apply(new Vector3d(Math.Cos(_rot), Math.Sin(_rot), 0));
            double s = m.ScaleFactor;
            _h *= s; _w *= s;
            _rot = Seg.Norm(Math.Atan2(dir.Y, dir.X));
            _loc = _loc.TransformBy(m);
        }
        internal override void Fields(Filer f)
        {
            base.Fields(f);
            f.Str("contents", ref _contents); f.Pt("location", ref _loc); f.Dbl("height", ref _h); f.Dbl("width", ref _w);
            f.Ang("rotation", ref _rot); f.Int("attachment", ref _att, 1); f.Id("style", ref _style);
        }
    }
}
