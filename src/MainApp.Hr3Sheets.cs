/*
 * HR3_SHEETS prompts for paper, orientation, scale and a frame mode, then has SheetGrid lay sheet
 * frames over a picked window, a closed boundary polyline, or along an alignment curve. Answers
 * are kept in _sh and the other _sh fields, so each later run offers them as defaults. One
 * transaction draws every frame with its data tag, sheet label, grid and match lines, and
 * optionally layouts and an index table. After commit it turns viewports on, writes a CSV beside
 * the drawing and prints a summary and any collected notes.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using SelteRio.V3;

namespace SelteRio;

public partial class MainApp
{
    /// <summary>
    /// Modal command. Every prompt cancel before the transaction returns without drawing, though
    /// settings already answered stay changed in _sh.
    /// </summary>
    [CommandMethod("HR3_SHEETS", CommandFlags.Modal)]
    public void Hr3Sheets()
    {
        // A failed licence check ends the command silently.
        if (!Licensing.Check()) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;
        var db = doc.Database;
        try
        {
            // Units come from INSUNITS on each run until the user sets them in Settings, which
            // latches _shUnitsSet and stops the automatic value.
            if (!_shUnitsSet) _sh.UnitsPerMeter = UnitsPerMeterFromInsunits(db, ed);
            var kw = new PromptKeywordOptions("\nPaper size [" + PaperSizes.Keywords.Replace(" ", "/") + "]", PaperSizes.Keywords)
            { AllowNone = true };
            // A stored key that is neither a known paper size nor Custom falls back to A1 as the
            // default.
            kw.Keywords.Default = PaperSizes.Find(_sh.PaperKey) != null || _sh.PaperKey == "Custom" ? _sh.PaperKey : "A1";
            var r = Prompts.Kw(ed, kw);
            if (r.Status == PromptStatus.Cancel || r.Status == PromptStatus.Error) return;
            // Pressing Enter gives status None, which takes the default keyword.
            string paperKey = r.Status != PromptStatus.None && !string.IsNullOrEmpty(r.StringResult) ? r.StringResult : kw.Keywords.Default;
            double pw, ph;
            // For Custom, the larger entered value becomes pw and the smaller ph, so pw and ph are
            // always landscape. For example, entering 420 then 594 gives pw 594 and ph 420.
            if (paperKey == "Custom")
            {
                // The stored PaperW and PaperH may already be portrait-swapped, so the defaults
                // use max and min to offer width as the longer side.
                var pr = Prompts.Dbl(ed, new PromptDoubleOptions("\nPaper width mm: ")
                { AllowNegative = false, AllowZero = false, DefaultValue = Math.Max(_sh.PaperW, _sh.PaperH), UseDefaultValue = true });
                if (pr.Status != PromptStatus.OK) return;
                var ph2 = Prompts.Dbl(ed, new PromptDoubleOptions("\nPaper height mm: ")
                { AllowNegative = false, AllowZero = false, DefaultValue = Math.Min(_sh.PaperW, _sh.PaperH), UseDefaultValue = true });
                if (ph2.Status != PromptStatus.OK) return;
                pw = Math.Max(pr.Value, ph2.Value); ph = Math.Min(pr.Value, ph2.Value);
            }
            else
            {
                var p = PaperSizes.Find(paperKey);
                pw = p.W; ph = p.H;
            }
            _sh.PaperKey = paperKey;
            string ori = Kw(ed, "\nOrientation [Landscape/Portrait]", "Landscape Portrait", _sh.Portrait ? "Portrait" : "Landscape");
            if (ori == null) return;
            _sh.Portrait = ori == "Portrait";
            // Orientation is applied by swapping the landscape pair: pw 594 and ph 420 in Portrait
            // give PaperW 420 and PaperH 594.
            _sh.PaperW = _sh.Portrait ? ph : pw;
            _sh.PaperH = _sh.Portrait ? pw : ph;
            var sc = Prompts.Int(ed, new PromptIntegerOptions("\nScale 1:")
            { AllowNegative = false, AllowZero = false, DefaultValue = _sh.Scale, UseDefaultValue = true, LowerLimit = 1, UpperLimit = 100000 });
            if (sc.Status != PromptStatus.OK) return;
            _sh.Scale = sc.Value;
            string mode;
            // Choosing Settings edits the sheet options and prompts again. Only a real mode leaves
            // the loop, and a cancel inside Settings ends the command.
            for (;;)
            {
                mode = Kw(ed, "\nCreate frames by [Window/Boundary/Alignment/Settings]",
                    "Window Boundary Alignment Settings", _shMode);
                if (mode == null) return;
                if (mode == "Settings") { if (!AskSheetSettings(ed)) return; continue; }
                break;
            }
            _shMode = mode;
            // Validate returns a message or null. It runs after Settings may have changed margin,
            // strip or units, and before FrameW and FrameH are read.
            string err = _sh.Validate();
            if (err != null) { ed.WriteMessage("\n[HR3_SHEETS] " + err); return; }
            var matches = new List<MatchLine>();
            double FW = _sh.FrameW, FH = _sh.FrameH;
            List<SheetFrame> frames;
            if (_shMode == "Window" || _shMode == "Boundary")
            {
                List<V2> boundary; List<V2> avoid = null;
                // In Window mode avoid stays null. In Boundary mode the sampled polyline is both
                // the area and the avoid outline.
                if (_shMode == "Window")
                {
                    var c1 = Prompts.Pt(ed, "\nFirst corner of the area: ");
                    if (c1.Status != PromptStatus.OK) return;
                    var c2 = Prompts.Corner(ed, "\nOpposite corner: ", c1.Value);
                    if (c2.Status != PromptStatus.OK) return;
                    // The two corners are picked in the current UCS and moved to WCS. The boundary
                    // list holds only these two diagonal points.
                    var w1 = ToWcs(ed, c1.Value); var w2 = ToWcs(ed, c2.Value);
                    boundary = new List<V2> { new(w1.X, w1.Y), new(w2.X, w2.Y) };
                }
                else
                {
                    var pe = new PromptEntityOptions("\nSelect closed boundary polyline: ");
                    pe.SetRejectMessage("\nPolyline only.");
                    // exactMatch true accepts only lightweight Polyline, not its subclasses.
                    // Alignment mode passes false so any Curve subclass is accepted.
                    pe.AddAllowedClass(typeof(Polyline), true);
                    var er = Prompts.Ent(ed, pe);
                    if (er.Status != PromptStatus.OK) return;
                    // The boundary is sampled at one fiftieth of the smaller frame side. Its
                    // cumulative lengths are discarded.
                    using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                    { boundary = SampleCurve((Curve)tr.GetObject(er.ObjectId, OpenMode.ForRead),
                            Math.Min(FW, FH) / 50, out _).Pts; tr.Commit(); }
                    avoid = boundary;
                }
                var ang = Prompts.Dbl(ed, new PromptDoubleOptions("\nFrame rotation (degrees, 0 = north up): ")
                { DefaultValue = _shRotDeg, UseDefaultValue = true });
                if (ang.Status != PromptStatus.OK) return;
                _shRotDeg = ang.Value;
                // The rotation is entered in degrees and passed in radians.
                frames = SheetGrid.AreaFrames(boundary, FW, FH, _sh.OverlapPct, _shRotDeg * Math.PI / 180, avoid);
            }
            else
            {
                var pe = new PromptEntityOptions("\nSelect alignment (polyline/line/arc/spline): ");
                pe.SetRejectMessage("\nCurve only.");
                pe.AddAllowedClass(typeof(Curve), false);
                var er = Prompts.Ent(ed, pe);
                if (er.Status != PromptStatus.OK) return;
                string ori2 = Kw(ed, "\nFrame orientation [Along/North]", "Along North", _shOrient);
                if (ori2 == null) return;
                _shOrient = ori2;
                // Offset and snap are entered in metres and scaled by UnitsPerMeter when passed
                // in. For example, a 20 m snap at 1000 units per metre becomes 20000 units.
                var off = Prompts.Dbl(ed, new PromptDoubleOptions("\nFirst frame offset before the start (m): ")
                { AllowNegative = false, DefaultValue = _shStartOff, UseDefaultValue = true });
                if (off.Status != PromptStatus.OK) return;
                _shStartOff = off.Value;
                var snap = Prompts.Dbl(ed, new PromptDoubleOptions("\nSnap match lines down to station multiple (m, 0 = off): ")
                { AllowNegative = false, DefaultValue = _shSnap, UseDefaultValue = true });
                if (snap.Status != PromptStatus.OK) return;
                _shSnap = snap.Value;
                List<V2> pts; List<double> cum;
                // Alignments are sampled four times finer than boundaries, at one two-hundredth of
                // the smaller frame side. cum receives the running distance used for stations.
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                { var sv = SampleCurve((Curve)tr.GetObject(er.ObjectId, OpenMode.ForRead), Math.Min(FW, FH) / 200,
                        out cum); pts = sv.Pts; tr.Commit(); }
                if (pts.Count < 2) { ed.WriteMessage("\n[HR3_SHEETS] Alignment too short."); return; }
                // No rotation is prompted in this branch, so _shRotDeg keeps whatever value was
                // last set in Window or Boundary mode.
                frames = SheetGrid.AlignmentFrames(pts, cum, FW, FH, _sh.OverlapPct, _shOrient == "Along",
                    _shRotDeg * Math.PI / 180, _shStartOff * _sh.UnitsPerMeter, _shSnap * _sh.UnitsPerMeter, out matches);
            }
            if (frames.Count == 0) { ed.WriteMessage("\n[HR3_SHEETS] No frames - nothing inside the area."); return; }
            // The 300-frame cap is checked before anything is written to the drawing.
            if (frames.Count > 300) { ed.WriteMessage("\n[HR3_SHEETS] " + frames.Count + " frames - too many. Check the scale/paper (max 300)."); return; }
            // Frames are numbered in list order from FirstNo: FirstNo 5 with three frames gives 5,
            // 6 and 7.
            for (int i = 0; i < frames.Count; i++) frames[i].No = _sh.FirstNo + i;
            string layouts = Kw(ed, "\nCreate a layout (paper space sheet) per frame [Yes/No]", "Yes No", _shLayouts);
            if (layouts == null) return;
            _shLayouts = layouts;
            string index = Kw(ed, "\nAdd sheet index table in model space [Yes/No]", "Yes No", _shIndex);
            if (index == null) return;
            _shIndex = index;
            var layNames = new List<string>();
            var notes = new List<string>();
            // _shVps is cleared so the viewport step after commit sees only entries from this run.
            _shVps.Clear();
            // All entities, layouts and the table share this transaction. An exception before
            // Commit skips it, so disposal rolls the whole batch back.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var lFrm = GetLayer(db, tr, LyrKeyFrm, 7, LineWeight.ByLineWeightDefault);
                var lGrd = GetLayer(db, tr, LyrGrid, 1, LineWeight.ByLineWeightDefault);
                var lMat = GetLayer(db, tr, LyrMatch, 1, LineWeight.ByLineWeightDefault, linetype: "DASHED");
                var text = SheetTextStyle(db, tr);
                double gUnits = _sh.GridUnits;
                double tick = _sh.Mm(3), lab = _sh.Mm(2), labOff = _sh.Mm(1), crossMm = _sh.Mm(5);
                foreach (var f in frames)
                {
                    string sheet = SheetGrid.SheetName(_sh.Prefix, f.No);
                    var cs = f.Corners();
                    var pl = new Polyline();
                    for (int i = 0; i < 4; i++) pl.AddVertexAt(i, new Point2d(cs[i].X, cs[i].Y), 0, 0, 0);
                    pl.Closed = true; pl.LayerId = lFrm;
                    ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
                    // The tag is pipe-separated: sheet name, 1:scale, paper key with -P for
                    // portrait, and rotation in degrees. The rotation uses invariant culture so
                    // the decimal mark is always a dot, e.g. 0.5 rad gives 28.648.
                    MarkData(db, tr, pl, "SHEETFRAME", sheet + "|1:" + _sh.Scale + "|" + _sh.PaperKey + (_sh.Portrait ? "-P" : "")
                        + "|" + (f.Rot * 180 / Math.PI).ToString("0.###", CultureInfo.InvariantCulture));
                    var along = V2.Dir(f.Rot); var across = along.Perp;
                    // The sheet label sits inside the frame near one corner, 20 mm back from the
                    // half-width and 14 mm in from the half-height along the frame's own axes.
                    var tlab = f.C - along * (f.W / 2 - _sh.Mm(20)) + across * (f.H / 2 - _sh.Mm(14));
                    AddText(ms, tr, db, sheet, tlab, _sh.Mm(5), f.Rot, lFrm, text, TextHorizontalMode.TextLeft);
                    foreach (var tk in SheetGrid.Ticks(f, gUnits, _sh.Mm(15)))
                    {
                        // Each tick runs inward from the frame edge by the tick length. Its label
                        // is pushed a further 1 mm inward and 1 mm sideways along the text's
                        // perpendicular.
                        AddLine(ms, tr, tk.P, tk.P + tk.Inward * tick, lGrd);
                        var td = V2.Dir(tk.TextAngle);
                        var tp = tk.P + tk.Inward * (tick + labOff) + td.Perp * labOff;
                        AddText(ms, tr, db, tk.Label, tp, lab, tk.TextAngle, lGrd, text,
                            tk.TextLeft ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextRight);
                    }
                    // Ticks are always drawn; Crosses or Lines add to them. Crosses use world X
                    // and Y offsets, so they are not rotated with the frame.
                    if (_sh.GridStyle == "Crosses")
                        foreach (var cp in SheetGrid.Crosses(f, gUnits, crossMm))
                        { AddLine(ms, tr, cp - new V2(crossMm / 2, 0), cp + new V2(crossMm / 2, 0), lGrd); AddLine(ms, tr, cp - new V2(0, crossMm / 2), cp + new V2(0, crossMm / 2), lGrd); }
                    else if (_sh.GridStyle == "Lines")
                        foreach (var l in SheetGrid.Lines(f, gUnits))
                            AddLine(ms, tr, l.A, l.B, lGrd);
                    if (f.Tight) notes.Add(sheet + ": alignment curves more than the frame height allows - check coverage.");
                }
                // matches is filled only in Alignment mode, so the other modes skip this loop.
                foreach (var m in matches)
                {
                    AddLine(ms, tr, m.A, m.B, lMat);
                    // d is the unit direction from A to B, and across is its perpendicular
                    // reversed, used to place text on either side of the line.
                    var d = (m.B - m.A).Unit; var across = d.Perp * -1;
                    double ang = Math.Atan2(d.Y, d.X);
                    var f0 = frames[m.Before];
                    // The rotation is computed from the frame before the match line, so the text
                    // reads upright relative to that sheet. If the match direction points more
                    // than 90 degrees away from the frame's reading (x) axis, or straight down the
                    // sheet, the angle is turned by pi. Without that flip the label would print
                    // upside down on the sheet.
                    if (Math.Cos(ang - f0.Rot - 1e-9) < 0) ang += Math.PI;
                    // Station is stored in drawing units and converted to metres before Sta
                    // formats it.
                    string sta = Sta(m.Station / _sh.UnitsPerMeter);
                    var mid = (m.A + m.B) * 0.5;
                    AddText(ms, tr, db, "MATCH LINE STA " + sta, mid + across * _sh.Mm(1.5), _sh.Mm(2.5), ang, lMat, text, TextHorizontalMode.TextCenter);
                    // If the text runs with d, right-justifying at B makes it end at B. If it was
                    // flipped, left-justifying starts it at B running back. Either way the text
                    // extends from B toward A.
                    var flip = V2.Dot(V2.Dir(ang), d) > 0
                        ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft;
                    // The two SEE labels sit 4 mm on opposite sides of the line, naming the next
                    // sheet on one side and the previous sheet on the other.
                    AddText(ms, tr, db, "SEE " + SheetGrid.SheetName(_sh.Prefix, frames[m.After].No), m.B + across * _sh.Mm(4), _sh.Mm(2.5), ang, lMat, text, flip);
                    AddText(ms, tr, db, "SEE " + SheetGrid.SheetName(_sh.Prefix, frames[m.Before].No), m.B - across * _sh.Mm(4), _sh.Mm(2.5), ang, lMat, text, flip);
                }
                if (_shLayouts == "Yes")
                {
                    foreach (var f in frames) layNames.Add(CreateSheetLayout(db, tr, f, frames.Count, text, notes));
                    // An index layout failure is logged and noted but caught, so the sheet layouts
                    // already built still commit.
                    try { CreateIndexLayout(db, tr, frames, text, notes); }
                    catch (System.Exception ie) { SelteRio.Log.Write(ie, "HR3_SHEETS index layout"); notes.Add("Index layout not created: " + ie.Message); }
                }
                // layNames is empty when layouts were declined, so the table then has no layout
                // names to show.
                if (_shIndex == "Yes") AddIndexTable(ms, tr, db, frames, layNames, text, lFrm);
                tr.Commit();
            }
            // Viewports are switched on only after the transaction commits.
            if (_shVps.Count > 0) TurnViewportsOn(db, notes);
            string csvPath = null;
            // A CSV failure is logged and leaves csvPath null, so the summary omits the path but
            // the command still completes.
            try
            {
                string dir = Path.Combine(DwgInfo.BaseDir(db), "HR3_SHEETS");
                Directory.CreateDirectory(dir);
                // A timestamp in the file name keeps earlier exports. The file is written as UTF-8
                // with a byte-order mark.
                csvPath = Path.Combine(dir, DwgInfo.Name(db) + "_sheets_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
                File.WriteAllText(csvPath, SheetGrid.Csv(frames, _sh, layNames), new UTF8Encoding(true));
            }
            catch (System.Exception e) { SelteRio.Log.Write(e, "HR3_SHEETS csv"); csvPath = null; }
            // frames[0] is safe here because an empty list returned earlier.
            V2 c0 = frames[0].C;
            // The ITM envelope check runs only when drawing units are metres, since other units
            // would not match its ranges.
            if (_sh.UnitsPerMeter == 1 && !SheetGrid.LooksLikeItm(c0.X, c0.Y))
                notes.Add("Frame centre " + c0 + " is outside the ITM envelope - labels show drawing coordinates, check the drawing is georeferenced (ITM).");
            if (_sh.UnitsPerMeter != 1) notes.Add("Drawing units are not metres (" + _sh.UnitsPerMeter + " units/m): grid values are in drawing units.");
            ed.WriteMessage("\n[HR3_SHEETS] " + frames.Count + " frame(s) " + _sh.PaperKey +
                (_sh.Portrait ? " portrait" : "") + " 1:" + _sh.Scale + ", frame " + FW.ToString("0.##") + " x " +
                FH.ToString("0.##") + " units, grid " + (_sh.GridUnits / _sh.UnitsPerMeter).ToString("0.##") + " m, " +
                matches.Count + " match line(s), " + layNames.Count + " layout(s)." +
                (csvPath != null ? " CSV: " + csvPath : ""));
            foreach (var n in notes)
                    ed.WriteMessage("\n[HR3_SHEETS] NOTE: " + n);
        }
        catch (System.Exception ex) { SelteRio.Log.Write(ex, "HR3_SHEETS"); ed.WriteMessage("\n[HR3_SHEETS] Error: " + ex.Message); }
    }
    /// <summary>
    /// Each answer is stored in _sh as soon as it is given, so a cancel part-way keeps the earlier
    /// answers and returns false.
    /// </summary>
    private bool AskSheetSettings(Editor ed)
    {
        var m = Prompts.Dbl(ed, new PromptDoubleOptions("\nSheet margin mm: ")
        { AllowNegative = false, DefaultValue = _sh.MarginMm, UseDefaultValue = true });
        if (m.Status != PromptStatus.OK) return false;
        _sh.MarginMm = m.Value;
        var ts = Prompts.Dbl(ed, new PromptDoubleOptions("\nTitle-block strip width on the right, mm (0 = none): ")
        { AllowNegative = false, DefaultValue = _sh.TitleStripMm, UseDefaultValue = true });
        if (ts.Status != PromptStatus.OK) return false;
        _sh.TitleStripMm = ts.Value;
        var ov = Prompts.Dbl(ed, new PromptDoubleOptions("\nOverlap between frames %: ")
        { AllowNegative = false, DefaultValue = _sh.OverlapPct, UseDefaultValue = true });
        if (ov.Status != PromptStatus.OK) return false;
        _sh.OverlapPct = ov.Value;
        var gi = Prompts.Dbl(ed, new PromptDoubleOptions("\nGrid interval m (0 = auto by scale): ")
        { AllowNegative = false, DefaultValue = _sh.GridInterval, UseDefaultValue = true });
        if (gi.Status != PromptStatus.OK) return false;
        _sh.GridInterval = gi.Value;
        string gs = Kw(ed, "\nGrid style [Ticks/Crosses/Lines]", "Ticks Crosses Lines", _sh.GridStyle);
        if (gs == null) return false;
        _sh.GridStyle = gs;
        var upm = Prompts.Dbl(ed, new PromptDoubleOptions("\nDrawing units per metre (1 = metres, 1000 = mm): ")
        { AllowNegative = false, AllowZero = false, DefaultValue = _sh.UnitsPerMeter, UseDefaultValue = true });
        if (upm.Status != PromptStatus.OK) return false;
        _sh.UnitsPerMeter = upm.Value;
        _shUnitsSet = true;
        // An empty reply keeps the current prefix.
        var pre = ed.GetString(new PromptStringOptions("\nSheet name prefix <" + _sh.Prefix + ">: ") { AllowSpaces = false });
        if (pre.Status != PromptStatus.OK) return false;
        if (!string.IsNullOrWhiteSpace(pre.StringResult))
        {
            // Characters from the bracketed set are each replaced by an underscore: "A/B" becomes
            // "A_B".
            string p = Regex.Replace(pre.StringResult.Trim(), "[<>/\\\\\":;?*|,=`]", "_");
            _sh.Prefix = p;
        }
        var first = Prompts.Int(ed, new PromptIntegerOptions("\nFirst sheet number: ")
        { AllowNegative = false, DefaultValue = _sh.FirstNo, UseDefaultValue = true });
        if (first.Status != PromptStatus.OK) return false;
        _sh.FirstNo = first.Value;
        return true;
    }
    /// <summary>
    /// Returns null on cancel or error and the default on Enter, which callers test to abort.
    /// </summary>
    private static string Kw(Editor ed, string msg, string kws, string def)
    {
        var o = new PromptKeywordOptions(msg, kws) { AllowNone = true };
        o.Keywords.Default = def;
        var r = Prompts.Kw(ed, o);
        if (r.Status == PromptStatus.Cancel || r.Status == PromptStatus.Error) return null!;
        return r.Status != PromptStatus.None && !string.IsNullOrEmpty(r.StringResult) ? r.StringResult : def;
    }
    /// <summary>
    /// Maps INSUNITS to drawing units per metre, e.g. Inches gives about 39.37. Unitless or
    /// unlisted values fall back to 1 with a message.
    /// </summary>
    private static double UnitsPerMeterFromInsunits(Database db, Editor ed)
    {
        switch (db.Insunits)
        {
            case UnitsValue.Millimeters: return 1000;
            case UnitsValue.Centimeters: return 100;
            case UnitsValue.Inches: return 39.3700787;
            case UnitsValue.Feet: return 3.2808399;
            case UnitsValue.Meters: return 1;
            default:
                ed.WriteMessage("\n[HR3_SHEETS] INSUNITS not set - assuming metres (office standard). Use Settings to change.");
                return 1;
        }
    }
    /// <summary>
    /// Applies the current UCS matrix to a picked point, giving its WCS position.
    /// </summary>
    private static Point3d ToWcs(Editor ed, Point3d ucsPt)
    {
        return ucsPt.TransformBy(ed.CurrentUserCoordinateSystem);
    }
}
