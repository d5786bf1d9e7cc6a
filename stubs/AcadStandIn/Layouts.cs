// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): layouts, paper-space viewports,
// plot settings (stored, nothing is plotted) and the layout manager. AutoCAD cannot run here; this is not
// Autodesk's code.
using System.Collections.Specialized;
using System.Globalization;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// PlotSettingsValidator checks names only against two built-in plotters, None and DWG To
    /// PDF.pc3, where AutoCAD's lists come from the installed plotter configurations, so naming any
    /// other device throws here.
    /// </summary>
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public class PlotSettings : DBObject
    {
        internal string _device = "None", _media = "", _name = "";
        internal int _units = 1, _rotation, _plotType = 5, _scaleType = 16;
        internal bool _useStd = true, _model;
        public PlotSettings(bool modelType) { _model = modelType; }
        internal PlotSettings() { }
        public bool ModelType => _model;
        public PlotRotation PlotRotation => (PlotRotation)_rotation;
        public PlotType PlotType => (PlotType)_plotType;
        public StdScaleType StdScaleType => (StdScaleType)_scaleType;
        /// <summary>The paper size in millimetres, read from the media name "..._(W_x_H_MM)".</summary>
        public Point2d PlotPaperSize
        {
            get
            {
                // The stub reads the size from the media name text and gives 297 by 210 when the
                // name has no "(W_x_H_MM)" part, whereas AutoCAD takes the paper size from the
                // plot device's media data.
                var m = System.Text.RegularExpressions.Regex.Match(_media, @"\((\d+(?:\.\d+)?)_x_(\d+(?:\.\d+)?)_MM\)");
                return m.Success ? new Point2d(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))
                                 : new Point2d(297, 210);
            }
        }
        public void CopyFrom(PlotSettings other)
        {
            _device = other._device; _media = other._media; _units = other._units; _rotation = other._rotation;
            _plotType = other._plotType; _scaleType = other._scaleType; _useStd = other._useStd;
        }
        internal override void Fields(Filer f)
        {
            f.Str("name", ref _name); f.Str("device", ref _device, "None"); f.Str("media", ref _media); f.Int("units", ref _units, 1);
            f.Int("rotation", ref _rotation); f.Int("plottype", ref _plotType, 5); f.Int("scaletype", ref _scaleType, 16);
            f.Bool("standardscale", ref _useStd, true); f.Bool("model", ref _model);
        }
    }

    public class Layout : PlotSettings
    {
        string _layoutName = "";
        int _tab;
        ObjectId _btr;
        internal Layout() { }
        public string LayoutName { get => _layoutName; set => _layoutName = value; }
        public int TabOrder { get => _tab; set => _tab = value; }
        public ObjectId BlockTableRecordId { get => _btr; internal set => _btr = value; }
        /// <summary>The paper-space viewports of the layout, the overall one first.</summary>
        public ObjectIdCollection GetViewports() =>
            new ObjectIdCollection(((BlockTableRecord)_btr.GetObjectInternal()).Entities().OfType<Viewport>().Where(v => !v.IsErased).Select(v => v.ObjectId));
        /// <summary>Gives a new layout its overall viewport, as AutoCAD does when a layout is first set up.</summary>
        public void Initialize()
        {
            var btr = (BlockTableRecord)_btr.GetObjectInternal();
            if (ModelType || btr.Entities().OfType<Viewport>().Any(v => !v.IsErased)) return;
            var paper = PlotPaperSize;
            bool turn = PlotRotation == PlotRotation.Degrees090 || PlotRotation == PlotRotation.Degrees270;
            double w = turn ? paper.Y : paper.X, h = turn ? paper.X : paper.Y;
            btr.AppendEntity(new Viewport { CenterPoint = new Point3d(w / 2, h / 2, 0), Width = w, Height = h, ViewCenter = new Point2d(w / 2, h / 2), ViewHeight = h, On = true });
        }
        internal override void Fields(Filer f)
        {
            base.Fields(f);
            f.Str("layoutname", ref _layoutName); f.Int("tab", ref _tab); f.Id("block", ref _btr);
        }
        internal override string DxfTypeName => "LAYOUT";
    }

    public class Viewport : Entity
    {
        Point3d _center, _target; Point2d _viewCenter;
        Vector3d _dir = Vector3d.ZAxis;
        double _w, _h, _twist, _viewHeight = 1, _scale = 1;
        bool _on, _locked;
        public Point3d CenterPoint { get => _center; set => _center = value; }
        public double Width { get => _w; set => _w = value; }
        public double Height { get => _h; set => _h = value; }
        public bool On { get => _on; set => _on = value; }
        public bool Locked { get => _locked; set => _locked = value; }
        public Vector3d ViewDirection { get => _dir; set => _dir = value; }
        public Point3d ViewTarget { get => _target; set => _target = value; }
        public double TwistAngle { get => _twist; set => _twist = value; }
        public Point2d ViewCenter { get => _viewCenter; set => _viewCenter = value; }
        /// <summary>Model height shown; the scale follows it (paper height / view height).</summary>
        public double ViewHeight { get => _viewHeight; set { _viewHeight = value; if (value > 0 && _h > 0) _scale = _h / value; } }
        public double CustomScale { get => _scale; set { _scale = value; if (value > 0) _viewHeight = _h / value; } }
        public int Number => OwnerObj is BlockTableRecord b ? b.Entities().OfType<Viewport>().Where(v => !v.IsErased).ToList().IndexOf(this) + 1 : 0;
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            yield return new Point3d(_center.X - _w / 2, _center.Y - _h / 2, 0);
            yield return new Point3d(_center.X + _w / 2, _center.Y + _h / 2, 0);
        }
        public override void TransformBy(Matrix3d m) { _center = _center.TransformBy(m); _w *= m.ScaleFactor; _h *= m.ScaleFactor; }
        internal override void Fields(Filer f)
        {
            base.Fields(f);
            f.Pt("center", ref _center); f.Dbl("width", ref _w); f.Dbl("height", ref _h); f.Bool("on", ref _on); f.Bool("locked", ref _locked);
            f.Vec("direction", ref _dir, Vector3d.ZAxis); f.Pt("target", ref _target); f.Ang("twist", ref _twist);
            var vc = new Point3d(_viewCenter.X, _viewCenter.Y, 0); f.Pt("viewcenter", ref vc); _viewCenter = new Point2d(vc.X, vc.Y);
            f.Dbl("viewheight", ref _viewHeight, 1); f.Dbl("scale", ref _scale, 1);
        }
    }

    /// <summary>Checks plot settings against the stand-in's two plotters: None and DWG To PDF.pc3 with ISO sheets.</summary>
    public class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();
        static readonly string[] Devices = { "None", "DWG To PDF.pc3" };
        static IEnumerable<string> Media(string device)
        {
            if (device != "DWG To PDF.pc3") yield break;
            // For DWG To PDF.pc3 the stub offers only A0 to A4, each in both orientations with and
            // without full bleed, so 20 names, while AutoCAD's list for that device also has ANSI,
            // ARCH and other sheets; any other device gives no media here.
            var sizes = new[] { ("A0", 1189, 841), ("A1", 841, 594), ("A2", 594, 420), ("A3", 420, 297), ("A4", 297, 210) };
            foreach (var pre in new[] { "ISO_full_bleed_", "ISO_" })
                foreach (var (n, a, b) in sizes)
                {
                    yield return $"{pre}{n}_({a}.00_x_{b}.00_MM)";
                    yield return $"{pre}{n}_({b}.00_x_{a}.00_MM)";
                }
        }
        /// <summary>
        /// Does nothing here, whereas AutoCAD's RefreshLists rebuilds the device and media lists
        /// for the given settings.
        /// </summary>
        public void RefreshLists(PlotSettings ps) { }
        public StringCollection GetPlotDeviceList() { var c = new StringCollection(); c.AddRange(Devices); return c; }
        public StringCollection GetCanonicalMediaNameList(PlotSettings ps) { var c = new StringCollection(); c.AddRange(Media(ps._device).ToArray()); return c; }
        public void SetPlotConfigurationName(PlotSettings ps, string plotDeviceName, string mediaName)
        {
            if (!Devices.Contains(plotDeviceName)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "no plotter " + plotDeviceName);
            if (mediaName != null && !Media(plotDeviceName).Contains(mediaName)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "no media " + mediaName);
            ps._device = plotDeviceName;
            ps._media = mediaName ?? Media(plotDeviceName).FirstOrDefault() ?? "";
        }
        public void SetPlotPaperUnits(PlotSettings ps, PlotPaperUnit units) => ps._units = (int)units;
        public void SetPlotRotation(PlotSettings ps, PlotRotation rotation) => ps._rotation = (int)rotation;
        public void SetPlotType(PlotSettings ps, PlotType type) => ps._plotType = (int)type;
        public void SetUseStandardScale(PlotSettings ps, bool use) => ps._useStd = use;
        public void SetStdScaleType(PlotSettings ps, StdScaleType type) => ps._scaleType = (int)type;
    }

    /// <summary>The layouts of the working database: each a Layout in ACAD_LAYOUT with its own paper-space block.</summary>
    public class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        static Database Db => HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(ErrorStatus.NotApplicable, "no working database");
        static DBDictionary Dict => (DBDictionary)Db.LayoutDictionaryId.GetObjectInternal();
        public bool LayoutExists(string name) => Dict.Contains(name);
        public ObjectId CreateLayout(string newName)
        {
            var db = Db;
            if (string.IsNullOrWhiteSpace(newName) || Dict.Contains(newName)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "layout " + newName);
            var bt = db.BlockTableObj;
            int n = 0;
            while (bt.Has("*Paper_Space" + n)) n++;
            var btr = new BlockTableRecord { Name = "*Paper_Space" + n };
            bt.Add(btr);
            return db.AddLayout(newName, btr, Dict.Count);
        }
        public string CurrentLayout
        {
            get { var db = Db; return db.CurrentSpaceId == db.ModelSpaceRecord.ObjectId ? "Model" : ((BlockTableRecord)db.CurrentSpaceId.GetObjectInternal()).LayoutId is ObjectId id && !id.IsNull ? ((Layout)id.GetObjectInternal()).LayoutName : "Layout1"; }
            set
            {
                var db = Db;
                if (!Dict.Contains(value)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "layout " + value);
                db.CurrentSpaceId = ((Layout)Dict.GetAt(value).GetObjectInternal()).BlockTableRecordId;
            }
        }
        public void DeleteLayout(string name)
        {
            if (!Dict.Contains(name) || name == "Model") throw new Runtime.Exception(ErrorStatus.KeyNotFound, "layout " + name);
            var lay = (Layout)Dict.GetAt(name).GetObjectInternal();
            lay.BlockTableRecordId.GetObjectInternal().Erase();
            lay.Erase();
            Dict.Remove(name);
        }
    }

    public partial class Database
    {
        partial void InitLayouts()
        {
            AddLayout("Model", ModelSpaceRecord, 0);
            AddLayout("Layout1", PaperSpaceRecord, 1);
        }
        internal ObjectId AddLayout(string name, BlockTableRecord btr, int tab)
        {
            var lay = new Layout { LayoutName = name, TabOrder = tab, BlockTableRecordId = btr.ObjectId };
            lay._model = btr == ModelSpaceRecord;
            if (!lay._model) { lay._device = "None"; lay._media = "ISO_A4_(297.00_x_210.00_MM)"; }
            ((DBDictionary)LayoutDictionaryId.GetObjectInternal()).SetAt(name, lay);
            btr.LayoutId = lay.ObjectId;
            return lay.ObjectId;
        }
        /// <summary>Relinks each layout block to its layout after a drawing is read.</summary>
        internal void LinkLayouts()
        {
            foreach (var lay in AllObjects.OfType<Layout>())
                if (lay.BlockTableRecordId.Obj is BlockTableRecord b) b.LayoutId = lay.ObjectId;
        }
    }
}
