/*
 * Builds paper-space layouts for a run of map sheets. Each sheet frame gets a layout with a neat
 * line, a map frame, a locked viewport centred and rotated to the frame, title text and a north
 * arrow. An index layout shows every frame at a scale fitted to the viewport. All geometry and
 * text read the shared static `_sh` spec. Each new map viewport is queued in `_shVps` rather than
 * switched on where it is built; `TurnViewportsOn` must run after the layouts exist to switch them
 * on. `NewLayout` creates each layout and tries to give it a DWG To PDF page setup, adding at most
 * one "Page setup" note to the shared notes list.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using SelteRio.V3;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Layout = Autodesk.AutoCAD.DatabaseServices.Layout;

namespace SelteRio;

public partial class MainApp
{

    /// <summary>
    /// Static, so sheet settings persist across runs of the command within the session; every
    /// method here reads paper size, margins and scale from it.
    /// </summary>
    private static readonly SheetSpec _sh = new();
    /// <summary>
    /// Both layout builders append to this list in creation order, and `TurnViewportsOn` walks it
    /// in that same order.
    /// </summary>
    private static readonly List<Tuple<string, ObjectId>> _shVps = new();   // layout name -> new viewport (to switch on)
    // HR3_SHEETS answers kept for the next run of the session
    private static string _shMode = "Window", _shOrient = "Along", _shLayouts = "Yes", _shIndex = "Yes";
    private static double _shRotDeg = 0, _shStartOff = 0, _shSnap = 0;

    // Sample a curve every ~step units along its length.
    private static (List<V2> Pts, int N) SampleCurve(Curve c, double step, out List<double> st)
    {
        var P = new List<V2>(); st = new List<double>();
        // Length is measured between the start and end parameters, so curves whose distance does
        // not start at zero still sample correctly from their own start.
        double len = c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam);
        // The step is floored at 1e-6 to avoid dividing by zero, and n is clamped to 2..20000. For
        // example, len 1000 with step 30 gives ceil(33.33) = 34 intervals, so 35 points.
        int n = (int)System.Math.Max(2, System.Math.Min(20000, System.Math.Ceiling(len / System.Math.Max(step, 1e-6))));
        double s0 = c.GetDistanceAtParameter(c.StartParam);
        // The loop is inclusive, so n+1 points and n+1 distances come back, with distances
        // measured from the curve start (0..len).
        for (int i = 0; i <= n; i++)
        {
            double s = len * i / n;
            Point3d p;
            // If the distance lookup throws, for example just past the end after rounding, the
            // last sample falls back to the end point and any other to the start point.
            try { p = c.GetPointAtDist(s0 + s); } catch (Autodesk.AutoCAD.Runtime.Exception) { p = i == n ? c.EndPoint : c.StartPoint; }
            P.Add(new V2(p.X, p.Y)); st.Add(s);
        }
        return (P, n);
    }

    // "0-SIMPLEX" style if available, else "Standard"; else the current style.
    private static ObjectId SheetTextStyle(Database db, Transaction tr)
    {
        var TST = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        if (TST.Has("0-SIMPLEX")) return TST["0-SIMPLEX"];
        return TST.Has("Standard") ? TST["Standard"] : db.Textstyle;
    }

    private static void AddLine(BlockTableRecord btr, Transaction tr, V2 a, V2 b, ObjectId layer)
    {
        var l = new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0)) { LayerId = layer };
        btr.AppendEntity(l); tr.AddNewlyCreatedDBObject(l, true);
    }

    private static void AddText(BlockTableRecord btr, Transaction tr, Database db, string s, V2 at, double h,
        double rot, ObjectId layer, ObjectId style, TextHorizontalMode hm = TextHorizontalMode.TextLeft)
    {
        var t = new DBText { TextString = s, Height = h, Rotation = rot, LayerId = layer, TextStyleId = style, Position = new Point3d(at.X, at.Y, 0) };
        // Left-justified text is placed by `Position` alone; any other mode needs an alignment
        // point on the text baseline.
        if (hm != TextHorizontalMode.TextLeft)
        {
            t.HorizontalMode = hm; t.VerticalMode = TextVerticalMode.TextBase; t.AlignmentPoint = new Point3d(at.X, at.Y, 0);
        }
        btr.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true);
        // `AdjustAlignment` works against the working database, so it is swapped to `db` and
        // restored in `finally`; this lets text be placed correctly when `db` is not the active
        // drawing.
        if (hm != TextHorizontalMode.TextLeft) { var wdb = HostApplicationServices.WorkingDatabase; try { HostApplicationServices.WorkingDatabase = db; t.AdjustAlignment(db); } finally { HostApplicationServices.WorkingDatabase = wdb; } }
    }

    private static void AddRect(BlockTableRecord btr, Transaction tr, double x0, double y0, double x1, double y1, ObjectId layer)
    {
        var pl = new Polyline();
        pl.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0); pl.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
        pl.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0); pl.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
        pl.Closed = true; pl.LayerId = layer;
        btr.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
    }

    // metres along the route -> "NNN+FFF.ff"
    private static string Sta(double m)
    {
        // Negative distances clamp to 0+000.00.
        if (m < 0) m = 0;
        // The 1e-9 nudge keeps values a hair under a whole kilometre from dropping to the lower
        // kilometre. For example, 12345.678 gives km 12 and rest 345.678, formatted as
        // "12+345.68".
        int km = (int)System.Math.Floor(m / 1000 + 1e-9);
        double rest = m - km * 1000;
        return km.ToString(CultureInfo.InvariantCulture) + "+" + rest.ToString("000.00", CultureInfo.InvariantCulture);
    }

    // one sheet -> one layout with its viewport; returns the layout name
    private string CreateSheetLayout(Database db, Transaction tr, SheetFrame f, int count, ObjectId txt, List<string> notes)
    {
        var lm = LayoutManager.Current;
        // The name comes from the prefix and sheet number, made unique against layouts already in
        // the drawing.
        string lname = SheetGrid.Unique(SheetGrid.SheetName(_sh.Prefix, f.No), n => lm.LayoutExists(n));
        var lay = NewLayout(db, tr, lname, notes);
        var btr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
        // All of these are paper millimetres; the map frame occupies vw × vh starting at the
        // bottom-left margin corner.
        double m = _sh.MarginMm, pw = _sh.PaperW, ph = _sh.PaperH, vw = _sh.ViewWmm, vh = _sh.ViewHmm;
        // One frame layer per paper size, such as "0-FRM-A3", holds the border, title text and
        // arrow.
        ObjectId frmLo = GetLayer(db, tr, "0-FRM-" + _sh.PaperKey.ToUpperInvariant(), 12, LineWeight.ByLineWeightDefault, true, "Continuous");
        ObjectId viewLo = ViewLayer(db, tr);                                                                           // 0-VIEW layer

        AddRect(btr, tr, m, m, pw - m, ph - m, frmLo);                                   // neat line
        AddRect(btr, tr, m, m, m + vw, m + vh, frmLo);                                   // map frame
        // The overall viewport must be fitted before `SheetViewport` runs, because that method
        // treats index 0 as the overall viewport and takes index 1 or creates a new one.
        FitOverallViewport(tr, lay, pw, ph, viewLo);                                     // the layout's first viewport, fit to the sheet
        var vp = SheetViewport(tr, lay, btr);                                            // map viewport = its 2nd one, or a fresh one
        vp.LayerId = viewLo;
        vp.CenterPoint = new Point3d(m + vw / 2, m + vh / 2, 0);
        vp.Width = vw; vp.Height = vh;
        vp.ViewDirection = Vector3d.ZAxis;
        // The target is the frame centre and the view centre is the origin, so the frame centre
        // lands in the middle of the viewport.
        vp.ViewTarget = new Point3d(f.C.X, f.C.Y, 0);
        vp.ViewCenter = Point2d.Origin;
        // Twisting by the negated frame rotation turns the frame's along-route axis horizontal on
        // paper.
        vp.TwistAngle = NormTwist(-f.Rot);
        // The custom scale is paper mm per drawing unit, so the vw × vh window covers exactly the
        // frame's ground extent.
        vp.CustomScale = _sh.PaperMmPerUnit;
        vp.Locked = true;
        // The viewport is left off here and only switched on later, with its layout current.
        _shVps.Add(Tuple.Create(lname, vp.ObjectId));    // switched on in TurnViewportsOn at the very end

        // A title strip wider than 30 mm gets the text 5 mm inside the strip; otherwise the text
        // sits 100 mm left of the map frame's right edge inside a small box. For example, pw 420,
        // m 10 and strip 60 give sx = 355.
        double sx = _sh.TitleStripMm > 30 ? pw - m - _sh.TitleStripMm + 5 : m + vw - 100;   // text x-origin
        double oy = m + 6;
        if (_sh.TitleStripMm <= 30) AddRect(btr, tr, sx - 3, m, m + vw, m + 28, frmLo);   // thin ticket box

        // The position is counted from `FirstNo`, so sheet No 5 with FirstNo 3 reads "(3/count)".
        AddText(btr, tr, db, lname + "  (" + (f.No - _sh.FirstNo + 1) + "/" + count + ")", new V2(sx, oy + 14), 5, 0, frmLo, txt);
        AddText(btr, tr, db, "SCALE 1:" + _sh.Scale + "   " + _sh.PaperKey + (_sh.Portrait ? " PORTRAIT" : ""), new V2(sx, oy + 7), 2.5, 0, frmLo, txt);
        // Grid units divided by units per metre give the interval in metres, shown with up to two
        // decimals.
        AddText(btr, tr, db, "GRID: ISRAEL TM GRID (ITM) E/N, INTERVAL " + (_sh.GridUnits / _sh.UnitsPerMeter).ToString("0.##", CultureInfo.InvariantCulture) + " m", new V2(sx, oy), 2, 0, frmLo, txt);

        // north arrow: map north = direction (0, +1) rotated by -twist
        V2 nu = new V2(0, 1).Rot(-f.Rot); V2 nbase = new V2(m + vw - 18, m + vh - 22);
        // The arrow's tip is 10 mm ahead of the base along the map-north direction, and its barbs
        // are 6 mm back and 4 mm to each side. The base sits 18 mm left of and 22 mm below the map
        // frame's top-right corner.
        V2 ntip = nbase + nu * 10, nL = nbase - nu * 6 + nu.Perp * 4.0, nR = nbase - nu * 6 - nu.Perp * 4.0;
        var arrow = new Polyline();
        arrow.AddVertexAt(0, new Point2d(ntip.X, ntip.Y), 0, 0, 0); arrow.AddVertexAt(1, new Point2d(nL.X, nL.Y), 0, 0, 0);
        arrow.AddVertexAt(2, new Point2d(nbase.X, nbase.Y), 0, 0, 0); arrow.AddVertexAt(3, new Point2d(nR.X, nR.Y), 0, 0, 0);
        arrow.Closed = true; arrow.LayerId = frmLo;
        btr.AppendEntity(arrow); tr.AddNewlyCreatedDBObject(arrow, true);
        // The "N" label is centred 15 mm from the base along the same direction, so it turns with
        // the arrow.
        V2 nlab = nbase + nu * 15;
        AddText(btr, tr, db, "N", nlab, 4, 0, frmLo, txt, TextHorizontalMode.TextCenter);

        return lname;
    }

    // index sheet: all sheet frames
    private void CreateIndexLayout(Database db, Transaction tr, List<SheetFrame> frames, ObjectId txt, List<string> notes)
    {
        var lm = LayoutManager.Current;
        string lname = SheetGrid.Unique(_sh.Prefix + "INDEX", n => lm.LayoutExists(n));
        var lay = NewLayout(db, tr, lname, notes);
        var btr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
        double m = _sh.MarginMm, vw = _sh.ViewWmm, vh = _sh.ViewHmm;
        ObjectId frmLo = GetLayer(db, tr, "0-FRM-" + _sh.PaperKey.ToUpperInvariant(), 12, LineWeight.ByLineWeightDefault, true, "Continuous");
        AddRect(btr, tr, m, m, _sh.PaperW - m, _sh.PaperH - m, frmLo);
        // map extent = every sheet frame corner
        var pts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.SelectMany(frames, fr => fr.Corners()));
        double x0 = System.Linq.Enumerable.Min(pts, p => p.X), x1 = System.Linq.Enumerable.Max(pts, p => p.X);
        double y0 = System.Linq.Enumerable.Min(pts, p => p.Y), y1 = System.Linq.Enumerable.Max(pts, p => p.Y);
        FitOverallViewport(tr, lay, _sh.PaperW, _sh.PaperH, ViewLayer(db, tr));
        var vp = SheetViewport(tr, lay, btr);
        vp.LayerId = ViewLayer(db, tr);
        vp.CenterPoint = new Point3d(m + vw / 2, m + vh / 2, 0);
        vp.Width = vw; vp.Height = vh;
        vp.ViewDirection = Vector3d.ZAxis;
        vp.ViewTarget = new Point3d((x0 + x1) / 2, (y0 + y1) / 2, 0);
        vp.ViewCenter = Point2d.Origin;
        // The index viewport is not twisted, so the key plan shows grid north up.
        vp.TwistAngle = 0;
        // The extent is fitted to the tighter of the two axes with an 8% margin, and the 1e-9
        // floor guards a zero-width or zero-height extent. For example, vw 380, vh 260 and an
        // extent of 4000 × 1500 give 0.92 × min(0.095, 0.173) ≈ 0.0874.
        vp.CustomScale = 0.92 * System.Math.Min(vw / System.Math.Max(1e-9, x1 - x0), vh / System.Math.Max(1e-9, y1 - y0));
        vp.Locked = true;
        _shVps.Add(Tuple.Create(lname, vp.ObjectId));    // switched on in TurnViewportsOn at the very end
        AddText(btr, tr, db, "SHEET INDEX (KEY PLAN) - " + frames.Count + " SHEETS 1:" + _sh.Scale, new V2(m + 5, m + 5), 5, 0, frmLo, txt);
    }

    // Switch on every viewport we built, one layout at a time; failures are counted and reported in the notes.
    private static void TurnViewportsOn(Database db, List<string> notes)
    {
        var lm = LayoutManager.Current;
        // The current layout is remembered so the user is returned to it afterwards.
        string back = lm.CurrentLayout;
        int bad = 0;
        foreach (var kv in _shVps)
            try
            {
                // The owning layout is made current before its viewport is switched on. Each
                // viewport gets its own transaction, so one failure does not roll back the others.
                lm.CurrentLayout = kv.Item1;
                using var tr = db.TransactionManager.StartTransaction();
                var vp = (Viewport)tr.GetObject(kv.Item2, OpenMode.ForWrite);
                if (!vp.On) vp.On = true;
                tr.Commit();
            }
            catch (System.Exception e) { bad++; Log.Write(e, "HR3_SHEETS vp on " + kv.Item1); }
        // With no remembered layout, Model space is restored; a failure to switch back is ignored.
        try { lm.CurrentLayout = string.IsNullOrEmpty(back) ? "Model" : back; } catch (System.Exception) { }
        if (bad > 0) notes.Add(bad + " viewport(s) could not be switched on automatically - open the layout and run MVIEW > ON.");
    }

    // twist normalised to [0, 2*pi)
    private static double NormTwist(double a)
    {
        // C# `%` keeps the sign of the dividend, so negative angles need the add below. For
        // example, -0.5 becomes 2π - 0.5 ≈ 5.783.
        a %= System.Math.PI * 2;
        if (a < 0) a += System.Math.PI * 2;
        return a;
    }

    // the '0-VIEW' layer: the existing one, else a new non-plotting layer
    private static ObjectId ViewLayer(Database db, Transaction tr)
    {
        var LT = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        return LT.Has(LyrView) ? LT[LyrView] : GetLayer(db, tr, LyrView, 8, LineWeight.ByLineWeightDefault, false, "Continuous");
    }

    // A sheet's layout with a DWG To PDF page setup: matching paper size and rotation, millimetres, layout plot at 1:1.
    private Layout NewLayout(Database db, Transaction tr, string name, List<string> notes)
    {
        // The layout is created before any page setup, so it exists even when the plot setup steps
        // fail.
        var id = LayoutManager.Current.CreateLayout(name);
        var lay = (Layout)tr.GetObject(id, OpenMode.ForWrite);
        // `phase` names the step being attempted, so the log and the note say where a failure
        // happened.
        string phase = "start";
        try
        {
            var pv = PlotSettingsValidator.Current;
            // Settings are edited on a copy and written back to the layout only at the "apply"
            // step, after every setting has succeeded.
            using var ps = new PlotSettings(lay.ModelType); ps.CopyFrom(lay);   // disposed on every path
            phase = "device list";
            pv.RefreshLists(ps);
            var devs = new List<string>(); bool havePc3 = false;
            // The full device list is kept only so the log can show which plotters were found.
            foreach (string dv in pv.GetPlotDeviceList()) { devs.Add(dv); if (string.Equals(dv, "DWG To PDF.pc3", System.StringComparison.OrdinalIgnoreCase)) havePc3 = true; }
            if (!havePc3)
            {
                Log.Info("HR3_SHEETS plot setup", "DWG To PDF.pc3 not in the plotter list [" + string.Join("; ", System.Linq.Enumerable.Take(devs, 8)) + "] - page setup skipped");
                // Notes are shared across all layouts of a run, so only the first "Page setup"
                // note is added.
                if (!System.Linq.Enumerable.Any(notes, n => n.StartsWith("Page setup")))
                    notes.Add("Page setup: 'DWG To PDF.pc3' is not available on this computer - set the page setup (plotter/paper) manually.");
            }
            else
            {
                phase = "device";
                bool ok = false;
                // The first candidate media name the validator accepts is used. If none is
                // accepted, the device is set with no media so the media list can still be read.
                foreach (string canon in MediaCandidates())
                {
                    try
                    {
                        pv.SetPlotConfigurationName(ps, "DWG To PDF.pc3", canon);
                        ok = true;
                        break;
                    }
                    catch (System.Exception) { }
                }
                if (!ok)
                    pv.SetPlotConfigurationName(ps, "DWG To PDF.pc3", null);
                phase = "refresh";
                pv.RefreshLists(ps);
                string foundCanon = null; bool found90 = false;
                phase = "media list";
                foreach (string k in pv.GetCanonicalMediaNameList(ps))
                {
                    // Canonical names carry the size as "(W_x_H_MM)", and the regex pulls out the
                    // two numbers.
                    var rm = System.Text.RegularExpressions.Regex.Match(k, @"\((\d+(?:\.\d+)?)_x_(\d+(?:\.\d+)?)_MM\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (!rm.Success) continue;
                    double a = double.Parse(rm.Groups[1].Value, CultureInfo.InvariantCulture), b = double.Parse(rm.Groups[2].Value, CultureInfo.InvariantCulture);
                    // A tolerance of 1.5 mm matches the size either as given or swapped; a swapped
                    // match means the plot is rotated 90 degrees.
                    bool direct = System.Math.Abs(a - _sh.PaperW) < 1.5 && System.Math.Abs(b - _sh.PaperH) < 1.5;
                    bool rot90 = System.Math.Abs(b - _sh.PaperW) < 1.5 && System.Math.Abs(a - _sh.PaperH) < 1.5;
                    if (!(direct || rot90)) continue;
                    bool fb = k.IndexOf("full_bleed", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    // The first matching size is kept unless a later full_bleed name replaces a
                    // non-full_bleed one. For example, for paper 297 × 420,
                    // "ISO_full_bleed_A3_(420.00_x_297.00_MM)" matches swapped, so `found90`
                    // becomes true.
                    if (foundCanon == null || (fb && foundCanon.IndexOf("full_bleed", System.StringComparison.OrdinalIgnoreCase) < 0))
                    {
                        foundCanon = k; found90 = !direct;
                    }
                }
                if (foundCanon != null)
                {
                    phase = "media"; pv.SetPlotConfigurationName(ps, "DWG To PDF.pc3", foundCanon);
                    phase = "units"; pv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);
                    phase = "rotation"; pv.SetPlotRotation(ps, found90 ? PlotRotation.Degrees090 : PlotRotation.Degrees000);
                    phase = "plot type"; pv.SetPlotType(ps, Autodesk.AutoCAD.DatabaseServices.PlotType.Layout);
                    phase = "scale"; pv.SetUseStandardScale(ps, true); pv.SetStdScaleType(ps, StdScaleType.StdScale1To1);
                    phase = "apply"; lay.CopyFrom(ps);
                }
                else if (!System.Linq.Enumerable.Any(notes, n => n.StartsWith("Page setup")))
                    notes.Add("Page setup: no DWG To PDF media of " + _sh.PaperW + "x" + _sh.PaperH + " mm - set the page setup of the new layouts manually (user-defined size).");
            }
        }
        catch (System.Exception e)
        {
            Log.Write(e, "HR3_SHEETS plot setup " + phase);
            if (!System.Linq.Enumerable.Any(notes, n => n.StartsWith("Page setup")))
                notes.Add("Page setup could not be set automatically at step '" + phase + "' (" + e.Message + ") - set it manually.");
        }
        // Initialize runs whether or not the page setup succeeded; its errors are logged only.
        try { lay.Initialize(); }
        catch (System.Exception e) { Log.Write(e, "HR3_SHEETS layout init"); }
        return lay;
    }

    private static IEnumerable<string> MediaCandidates()
    {
        string key = _sh.PaperKey ?? "";
        var ci = CultureInfo.InvariantCulture;
        // Only keys A0 to A4 produce size-specific names: full_bleed before plain, and long side
        // first before short side first. For A3 at 420 × 297 the first name is
        // "ISO_full_bleed_A3_(420.00_x_297.00_MM)".
        if (System.Text.RegularExpressions.Regex.IsMatch(key, "^A[0-4]$"))
        {
            double hi = System.Math.Max(_sh.PaperW, _sh.PaperH), lo = System.Math.Min(_sh.PaperW, _sh.PaperH);
            yield return "ISO_full_bleed_" + key + "_(" + hi.ToString("0.00", ci) + "_x_" + lo.ToString("0.00", ci) + "_MM)";
            yield return "ISO_full_bleed_" + key + "_(" + lo.ToString("0.00", ci) + "_x_" + hi.ToString("0.00", ci) + "_MM)";
            yield return "ISO_" + key + "_(" + hi.ToString("0.00", ci) + "_x_" + lo.ToString("0.00", ci) + "_MM)";
            yield return "ISO_" + key + "_(" + lo.ToString("0.00", ci) + "_x_" + hi.ToString("0.00", ci) + "_MM)";
        }
        // This A3 full_bleed name is always offered last as a fallback.
        yield return "ISO_full_bleed_A3_(420.00_x_297.00_MM)";
    }

    // Fit the layout's first (overall) viewport to the whole sheet; nothing if the layout has none.
    private static void FitOverallViewport(Transaction tr, Layout lay, double pw, double ph, ObjectId layer)
    {
        try
        {
            var vps = lay.GetViewports();
            // A layout with no viewports is left as it is.
            if (vps == null || vps.Count < 1) return;
            var vp = (Viewport)tr.GetObject(vps[0], OpenMode.ForWrite);
            vp.LayerId = layer;
            vp.ViewDirection = Vector3d.ZAxis; vp.ViewTarget = Point3d.Origin; vp.TwistAngle = 0;
            vp.CenterPoint = new Point3d(pw / 2, ph / 2, 0);
            // The overall viewport and its view height are 1.1 times the sheet, with the view
            // centred on the sheet centre, so the whole sheet and a border show in the layout.
            vp.Width = pw * 1.1; vp.Height = ph * 1.1;
            vp.ViewCenter = new Point2d(pw / 2, ph / 2); vp.ViewHeight = ph * 1.1;
        }
        catch (System.Exception e) { Log.Write(e, "HR3_SHEETS overall viewport"); }
    }

    // The layout's existing 2nd viewport, else a fresh one
    private static Viewport SheetViewport(Transaction tr, Layout lay, BlockTableRecord btr)
    {
        try
        {
            var vps = lay.GetViewports();
            // An existing second viewport is reused; any error while reading the list falls
            // through to creating a new one.
            if (vps != null && vps.Count >= 2)
                return (Viewport)tr.GetObject(vps[1], OpenMode.ForWrite);    // [0] = overall
        }
        catch (System.Exception) { }
        var vp = new Viewport();
        // A new viewport is appended to the layout's block with default settings; the caller sets
        // its size, view and layer.
        btr.AppendEntity(vp); tr.AddNewlyCreatedDBObject(vp, true);
        return vp;
    }
}
