/*
 * Builds a bill-of-quantities run from the active drawing and writes calc sheets, per-item PDFs,
 * sketch drawings, a QC file and a patched copy of the source bill into a new timestamped folder.
 * The header prompts come first, and the previous run's bill number is read before them. A
 * grouping mode then decides where each line's section label comes from: the label stored on the
 * entity, a projection onto an alignment curve, or ranges that the user writes back into the
 * entities first. One read-only transaction then turns the assigned entities into CalcItem
 * objects, one per bill code. NormSec, SecFrom and Station all use the en dash as the range
 * separator, so labels from either mode parse the same way.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;

namespace SelteRio
{
    public partial class MainApp : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        /// <summary>
        /// Any cancel before WriteAll returns without writing files. After that point, failures in
        /// PDF conversion or sketch output are counted and reported, and the run carries on.
        /// </summary>
        void BoqOutCore()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor; var db = doc.Database;
            if (!EnsureBill(ed, db)) return;

            // ---- folder / billing / header ----
            string dwgName = DwgInfo.Name(db);
            string outDir = DwgInfo.BaseDir(db);
            // Only an unsaved drawing asks for a target folder. Quotes and spaces are trimmed so a
            // pasted quoted path works, and empty input keeps the BaseDir default.
            if (!DwgInfo.IsSaved(db))
            {
                var r0 = ed.GetString(new PromptStringOptions("\nתיקיית יעד <" + outDir + ">: ") { AllowSpaces = true });
                if (r0.Status == PromptStatus.Cancel) return;
                if (r0.Status == PromptStatus.OK && r0.StringResult.Trim(new char[] { '"', ' ' }) != "") outDir = r0.StringResult.Trim(new char[] { '"', ' ' });
            }
            Directory.CreateDirectory(outDir);

            // Cancel is not checked here, so a cancelled or empty answer falls back to the drawing
            // name.
            var pr = ed.GetString(new PromptStringOptions("\nשם פרויקט <" + dwgName + ">: ") { AllowSpaces = true });
            var hdr = new SelteRio.V3.CalcHeader
            {
                Project = (pr.Status == PromptStatus.OK && pr.StringResult.Trim() != "") ? pr.StringResult.Trim() : dwgName,
                Date = DateTime.Now.ToString("dd/MM/yyyy"),
                BillNo = "",
                Dwg = DwgInfo.FileName(db)
            };
            // The contractor, project number and prepared-by prompts assign after this call, so
            // their answers take precedence over any value it set.
            SelteRio.V3.SopBranding.ApplyDefaults(hdr);
            var cn = ed.GetString(new PromptStringOptions("\nContractor <בוני העמק>: ") { AllowSpaces = true });
            if (cn.Status == PromptStatus.Cancel) return;
            hdr.Contractor = (cn.Status == PromptStatus.OK && cn.StringResult.Trim() != "") ? cn.StringResult.Trim() : "בוני העמק";
            var pn = ed.GetString(new PromptStringOptions("\nProject no. (e.g. 7701): ") { AllowSpaces = false });
            if (pn.Status == PromptStatus.OK && pn.StringResult.Trim() != "") hdr.ProjectNo = pn.StringResult.Trim();
            var pb = ed.GetString(new PromptStringOptions("\nPrepared by: ") { AllowSpaces = true });
            // An OK empty answer stores an empty string; any other status leaves Prepared
            // unchanged.
            if (pb.Status == PromptStatus.OK) hdr.Prepared = pb.StringResult.Trim();
            // The folder name carries the run time down to the second, so runs in different
            // seconds get distinct folders.
            string work = Path.Combine(outDir, "חישובי כמויות HR3 " + DateTime.Now.ToString("yyyy-MM-dd HHmmss"));
            // מדידה מצטברת אוטומטית: סריקת חשבונות 'חישובי כמויות HR3 *' בתיקייה
            string prevXlsx = SelteRio.V3.CalcSheetWriter.FindPrevRun(outDir, work);
            // Without an earlier run, prevCum is an empty dictionary and prevBillNo stays "".
            string prevBillNo = ""; var prevCum = prevXlsx != null ? SelteRio.V3.CalcSheetWriter.ReadCum(prevXlsx, out prevBillNo) : new Dictionary<string, double>();
            // Example: previous bill "4" suggests "5"; an empty or non-numeric previous bill
            // number suggests "1".
            int nx; string auto = int.TryParse(prevBillNo, out nx) ? (nx + 1).ToString() : "1";
            var bn = ed.GetString(new PromptStringOptions("\nמספר חשבון <" + auto + ">: ") { AllowSpaces = false });
            if (bn.Status == PromptStatus.Cancel) return;
            hdr.BillNo = (bn.Status == PromptStatus.OK && bn.StringResult.Trim() != "") ? bn.StringResult.Trim() : auto;

            // ---- grouping mode ----
            var modeOpts = new PromptKeywordOptions("\nקיבוץ שורות החישוב [Layer/Alignment/Ranges]", "Layer Alignment Ranges") { AllowNone = true };
            modeOpts.Keywords.Default = "Layer";
            var modeR = Prompts.Kw(ed, modeOpts);
            if (modeR.Status == PromptStatus.Cancel) return;
            // Pressing Enter, or any status other than OK or Cancel, falls back to Layer grouping.
            string mode = modeR.Status == PromptStatus.OK ? modeR.StringResult : "Layer";
            // align stays Null outside Alignment mode, which is what later makes line sections
            // come from the stored assignment.
            ObjectId align = ObjectId.Null; double interval = 0, start = 0;
            if (mode == "Alignment")
            {
                var pe = new PromptEntityOptions("\nבחר ציר (פוליליין/קו): ");
                pe.SetRejectMessage("\nציר חייב להיות Curve."); pe.AddAllowedClass(typeof(Curve), false);
                // The Handle keyword lets the user type an axis handle instead of picking the
                // entity.
                pe.Keywords.Add("Handle");
                var r = Prompts.Ent(ed, pe);
                if (r.Status == PromptStatus.Keyword)
                {
                    // הזנת handle ידנית
                    var hr = ed.GetString(new PromptStringOptions("\nHandle של הציר: "));
                    if (hr.Status != PromptStatus.OK) return;
                    // The handle is parsed as hexadecimal after stripping quotes. Any parse or
                    // lookup exception ends the command.
                    try { align = db.GetObjectId(false, new Handle(Convert.ToInt64(hr.StringResult.Trim().Trim('"'), 16)), 0); }
                    catch (Exception) { ed.WriteMessage("\nHandle לא נמצא."); return; }
                }
                else if (r.Status != PromptStatus.OK) return;
                else align = r.ObjectId;
                // Zero and negative values are rejected, so interval is strictly positive; Station
                // repeats the check anyway.
                var ti = Prompts.Dbl(ed, new PromptDoubleOptions("\nמרווח בין חתכים [מ']: ") { AllowZero = false, AllowNegative = false });
                if (ti.Status != PromptStatus.OK) return; interval = ti.Value;
                var ts = Prompts.Dbl(ed, new PromptDoubleOptions("\nמספר החתך בתחילת הציר <0>: ") { AllowNone = true, DefaultValue = 0, UseDefaultValue = true });
                if (ts.Status == PromptStatus.Cancel) return; start = ts.Status == PromptStatus.OK ? ts.Value : 0;
            }
            else if (mode == "Ranges")
            {
                // הגדרת שיוך בכמה שלבים: ציין טווח חתכים, ואז בחר את כל הקווים/צורות
                // השייכים אליו (זכר: נשמר בשרטוט בין הרצות).
                while (true)
                {
                    var tr = ed.GetString(new PromptStringOptions("\nטווח חתכים לבחירה (למשל 200-218, Enter לסיום): ") { AllowSpaces = false });
                    // An empty entry or a non-OK status ends the range loop.
                    if (tr.Status != PromptStatus.OK || tr.StringResult.Trim() == "") break;
                    // An unparsable range re-prompts without selecting anything.
                    string sec = NormSec(tr.StringResult); if (sec == null) { ed.WriteMessage("\nטווח לא תקין."); continue; }
                    var ss = ed.GetSelection();
                    if (ss.Status != PromptStatus.OK) continue;
                    int war = 0;
                    // The lock and the write transaction are needed because matching entities are
                    // upgraded to write mode below.
                    using (doc.LockDocument())
                    using (var t = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in ss.Value.GetObjectIds())
                        {
                            var ent = (Entity)t.GetObject(id, OpenMode.ForRead);
                            var a = ReadAsg(ent);
                            // Entities without an existing assignment are skipped and are not
                            // counted in war.
                            if (a == null) continue;
                            a.Sec = sec;
                            // Only the section of the read assignment is replaced before it is
                            // written back, so the other assignment fields keep their values.
                            ent.UpgradeOpen(); WriteAsg(ent, a); war++;
                        }
                        t.Commit();
                    }
                    ed.WriteMessage("\nחתכים " + sec + ": " + war + " ישויות משויכות עודכנו (נשמר בשרטוט).");
                }
            }

            // ---- מצטבר קודם: אוטומטי / ידני ----
            var kp = new PromptKeywordOptions("\nמצטבר קודם [Auto/Manual/Zero]" + (prevXlsx != null ? " (נמצא חשבון " + prevBillNo + ")" : " (לא נמצאה הרצה קודמת)"), "Auto Manual Zero") { AllowNone = true };
            kp.Keywords.Default = "Auto";
            var pk = Prompts.Kw(ed, kp);
            if (pk.Status == PromptStatus.Cancel) return;
            // Enter selects Auto.
            string prevMode = pk.Status == PromptStatus.OK ? pk.StringResult : "Auto";

            var items = new List<SelteRio.V3.CalcItem>();
            var itemIds = new Dictionary<string, List<ObjectId>>();
            var obstacles = new List<List<SelteRio.V3.V2>>();   // קווי מתאר של שאר השרטוט (לסקיצות)

            // An open-close transaction is used for reading only and is never committed.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // מכשולים לסקיצות (ללא טקסט/מידה)
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                int guard = 0;
                foreach (ObjectId id in ms)
                {
                    // Obstacle collection stops after 3001 model-space entities have been
                    // examined, including the text and dimension entities that are skipped.
                    if (guard++ > 3000) break;
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    if (e is DBText || e is MText || e is Dimension) continue;
                    // Outline failures are swallowed, so an entity whose outline fails contributes
                    // no obstacle.
                    try { obstacles.Add(EntityOutline(e)); } catch (Exception) { }
                }
                // Grouping by assignment code in ascending order fixes the order of items, output
                // files and summary rows.
                foreach (var g in Collect(db, tr).GroupBy(m => m.A.Code).OrderBy(g => g.Key))
                {
                    // File-first: rows always come from the loaded BOQ, whatever the drawing holds.
                    var row = Bill.Find(g.Key);
                    // Codes missing from the loaded bill are dropped with a warning, and their
                    // entities yield no item.
                    if (row == null) { ed.WriteMessage("\nאזהרה: סעיף " + g.Key + " לא בכתב - דולג."); continue; }
                    var item = new SelteRio.V3.CalcItem
                    {
                        Code = row.Code, Desc = row.Desc, Unit = row.Unit, Kind = row.Kind,
                        Price = row.Price, ContractQty = row.ContractQty,
                        BasedOn = "שרטוט " + DwgInfo.FileName(db) + " | כתב: " + Path.GetFileName(Bill.Src)
                    };
                    int n = 0;
                    foreach (var m in g)
                    {
                        string formula; double measure;
                        // Qty returns the quantity and also reports the formula text and the raw
                        // measure used for the line.
                        double q = SelteRio.V3.BoqMeasure.Qty(row.Kind, m.Len, m.Area, m.A.Factor, m.A.Thick, m.A.Dens, out formula, out measure);
                        n++;
                        // Stored sections apply unless an alignment was chosen, which overrides
                        // them. secFrom stays NaN when there is no section or the text does not
                        // parse.
                        string sec = m.A.Sec ?? "";
                        double secFrom = double.NaN;
                        if (!align.IsNull)     // תחנה אוטומטית מגיאומטריה
                            sec = Station(tr, align, m.E, interval, start, out secFrom);
                        else if (sec != "") secFrom = SecFrom(sec);
                        var geo = SafeOutline(m.E);
                        bool closed = (m.E is Polyline pl && pl.Closed) || m.E is Hatch;
                        item.Lines.Add(new SelteRio.V3.CalcLine
                        {
                            Sec = sec, SecFrom = secFrom, No = n, Mark = "", Layer = m.E.Layer,
                            Desc = m.E is BlockReference ? "Block " + BlockName(m.E, tr) : (m.E is Hatch h ? "Hatch " + h.PatternName : m.E.GetRXClass().DxfName),
                            Handle = m.E.Handle.ToString(),
                            Formula = formula, Measure = measure, Factor = m.A.Factor, Qty = q, Geo = geo, Closed = closed
                        });
                        // The last line with a positive thickness or density sets the item value.
                        if (m.A.Thick > 0) item.Thickness = m.A.Thick;
                        if (m.A.Dens > 0) item.Density = m.A.Dens;
                    }
                    SelteRio.V3.SegmentIds.Ensure(item.Lines);
                    // The thumbnail is 640×360 and draws this item's outlines over the shared
                    // obstacle outlines.
                    item.Thumb = SelteRio.V3.Png.Sketch(item.Lines.Select(l => l.Geo).ToList(), obstacles, 640, 360);
                    // מצטבר קודם: אפס / אוטומטי מההרצה הקודמת / הזנה ידנית
                    if (prevMode == "Zero") { item.PrevQty = 0; item.PrevSource = "אפס"; }
                    else if (prevMode == "Auto")
                    {
                        // Codes absent from the previous cumulative data get 0.
                        item.PrevQty = prevCum.TryGetValue(item.Code, out var pq) ? pq : 0.0;
                        item.PrevSource = prevXlsx != null ? "חשבון " + prevBillNo : "אין הרצה קודמת";
                    }
                    else
                    {
                        // Manual mode offers the previous cumulative as the default. A cancel here
                        // aborts the whole command before any file is written.
                        double def = prevCum.TryGetValue(item.Code, out var pq) ? pq : 0.0;
                        var ck = Prompts.Dbl(ed, new PromptDoubleOptions("\nמצטבר קודם לסעיף " + item.Code + " <" + D(def, "0.##") + ">: ") { AllowNone = true, DefaultValue = def, UseDefaultValue = true, AllowNegative = false });
                        if (ck.Status == PromptStatus.Cancel) return;
                        item.PrevQty = ck.Status == PromptStatus.OK ? ck.Value : def;
                        item.PrevSource = "הוזן ידנית";
                    }
                    items.Add(item);
                    // The entity ids are kept so the per-item sketch drawings can be built from
                    // the same entities later.
                    itemIds[item.Code] = g.Select(m => m.Id).ToList();
                }
            }
            if (items.Count == 0) { ed.WriteMessage("\nאין אובייקטים משויכים - השתמש ב-HR3_BOQASSIGN."); return; }

            // ---------- calc sheet (xlsx, HTML->PDF) ----------
            var extraFiles = new List<string>();
            var htmlPdf = new List<KeyValuePair<string, string>>();   // (html, pdf)
            // written is indexed by item code and supplies the base location for each item's
            // sketch drawing.
            var written = SelteRio.V3.CalcSheetWriter.WriteAll(work, hdr, items, extraFiles, htmlPdf);

            // המרת HTML ל-PDF פר-סעיף - סריאלית
            int pdfOk = 0; string chromeErr = "";
            // A GUID-named temp folder keeps the staged HTML of concurrent runs apart. Each file
            // is written as UTF-8 with a byte-order mark.
            string stage = Path.Combine(Path.GetTempPath(), "hr3_html_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage); int hi = 0;
            foreach (var hp in htmlPdf)
            {
                string staged = Path.Combine(stage, (hi++) + ".html");
                File.WriteAllText(staged, hp.Key, new System.Text.UTF8Encoding(true));
                // The first failure's reason is the one reported.
                if (SelteRio.Boq.BoqExport.HtmlToPdf(staged, hp.Value, out string err)) { pdfOk++; extraFiles.Add(hp.Value); }
                else if (chromeErr == "") chromeErr = err;
            }
            // Failure to delete the staging folder is ignored.
            try { Directory.Delete(stage, true); } catch (Exception) { }

            // ---------- SketchDwg per item ----------
            int dwgOk = 0;
            foreach (var item in items)
            {
                var path = SelteRio.V3.SopFolders.SketchDwg(written[item.Code], SelteRio.V3.CalcSheetWriter.Safe(item.Code));
                // A sketch failure is reported for that item only, and its path is not added.
                try { SketchDwg(db, itemIds[item.Code], hdr, item, path); extraFiles.Add(path); dwgOk++; }
                catch (Exception ex) { ed.WriteMessage("\nסקיצה " + item.Code + " נכשלה: " + ex.Message); }
            }
            // WriteQc runs after PDFs and sketches so that extraFiles already lists every produced
            // file.
            SelteRio.V3.CalcSheetWriter.WriteQc(work, hdr, items, written, extraFiles);

            // Updated source Excel: patched onto a copy in the output folder. Without the source
            // bill only the patch is skipped; the summary below is still reported.
            bool haveSrc = true; int upd = 0;
            // A missing or legacy .xls working copy falls back to the source bill. An .xls source
            // is converted with XlsToXlsx before patching, because the patched output is written
            // as .xlsx.
            if (string.IsNullOrEmpty(Bill.Work) || !System.IO.File.Exists(Bill.Work) || Bill.Work.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
            {
                if (!System.IO.File.Exists(Bill.Src)) { ed.WriteMessage("\nאזהרה: כתב המקור לא נמצא (" + Bill.Src + ") - לא נוצר כתב מעודכן."); haveSrc = false; }
                else Bill.Work = Bill.Src.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) ? XlsToXlsx(Bill.Src) : Bill.Src;
            }
            if (haveSrc)
            {
                string updatedDst = Path.Combine(work, Path.GetFileNameWithoutExtension(Bill.Src) + " - HR3 מעודכן.xlsx");
                // Every item's code resolved through Bill.Find above, so Row is available. Keys
                // are bill rows, so each item must map to a distinct row. Sum is rounded to 3
                // places, for example 12.34567 becomes 12.346.
                var toCell = items.ToDictionary(i => Bill.Find(i.Code).Row, i => Math.Round(i.Sum, 3));
                upd = SelteRio.V3.XlsxPatch.Write(Bill.Work, updatedDst, Bill.Map, toCell);
                extraFiles.Add(updatedDst);
            }
            // The error text appears only when at least one PDF failed.
            ed.WriteMessage("\n[HR3-BOQ] " + items.Count + " סעיפים | PDF " + pdfOk + "/" + htmlPdf.Count + (pdfOk < htmlPdf.Count ? " (" + chromeErr + ")" : "") + " | DWG " + dwgOk + "/" + items.Count + " | כתב מעודכן: " + upd + " שורות");
            ed.WriteMessage("\n[HR3-BOQ] תיקייה: " + work);
            // A null PrevQty is shown as 0.
            foreach (var it in items) ed.WriteMessage("\n  " + it.Code + "  " + SelteRio.V3.CalcSheetWriter.UnitShort(it) + "  מצטבר " + D(it.Sum, "0.###") + "  קודם " + D(it.PrevQty ?? 0, "0.###") + "  נוכחי " + D(it.Current, "0.###"));
            ed.WriteMessage("\n[HR3-BOQ] חשבון " + hdr.BillNo + " | קיבוץ " + mode + " | מצטבר קודם " + prevMode + (prevXlsx != null ? " <- " + prevXlsx : ""));
            ed.WriteMessage("\n[HR3-BOQ] SOP folders 00/01/02/03/04 written. Delivery gate: Prepared (no auto-send). Run HR3_BOQGATE / HR3_SKETCHQC.");
            // אופציונלי: טבלת ריכוז בשרטוט
            var kw = new PromptKeywordOptions("\nלהוסיף טבלת ריכוז לשרטוט? [Yes/No]", "Yes No") { AllowNone = true };
            kw.Keywords.Default = "No";
            var ans = Prompts.Kw(ed, kw);
            // The default is No, so Enter skips the table.
            if (ans.Status == PromptStatus.OK && ans.StringResult == "Yes")
            {
                var pt = Prompts.Pt(ed, "");
                if (pt.Status == PromptStatus.OK)
                    using (doc.LockDocument())
                    using (var tr = db.TransactionManager.StartTransaction())
                    { SummaryTable(db, tr, items, pt.Value); tr.Commit(); }
            }
        }

        // ---------- חתכים ----------
        static string NormSec(string s)
        {
            // Accepts a number or a range joined by a hyphen or en dash, with optional spaces and
            // decimals. "200-218" gives "200–218", "200 - 200" collapses to "200", and "200-"
            // gives null. A reversed range is kept as typed.
            var m = System.Text.RegularExpressions.Regex.Match(s.Trim(), @"^(\d+(?:\.\d+)?)(?:\s*[-–]\s*(\d+(?:\.\d+)?))?$");
            if (!m.Success) return null;
            // An equal start and end are compared as text, so "200-200.0" stays a range.
            if (!m.Groups[2].Success || m.Groups[2].Value == m.Groups[1].Value) return m.Groups[1].Value;
            return m.Groups[1].Value + "–" + m.Groups[2].Value;
        }

        static double SecFrom(string sec)
        {
            double v;
            // Parses the text before the en dash using invariant culture. "200–218" gives 200; an
            // empty or non-numeric label gives NaN.
            return double.TryParse(sec.Split('–')[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : double.NaN;
        }

        // תחנה לפי היטל קו המתאר על הציר
        static string Station(Transaction tr, ObjectId align, Entity e, double inter, double start, out double from)
        {
            from = double.NaN;
            var axis = tr.GetObject(align, OpenMode.ForRead) as Curve;
            // A missing axis, a non-curve axis or a non-positive interval yields an empty label
            // and NaN.
            if (axis == null || inter <= 0) return "";
            var pts = SafeOutline(e);
            if (pts.Count == 0) return "";
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (var p in pts)
            {
                try
                {
                    // Vertices are flattened to Z=0 and projected without extending the axis, so
                    // points beyond the ends clamp to the ends.
                    var cp = axis.GetClosestPointTo(new Point3d(p.X, p.Y, 0), false);
                    double dist = axis.GetDistAtPoint(cp);
                    lo = Math.Min(lo, dist); hi = Math.Max(hi, dist);
                }
                catch (Exception) { }
            }
            // lo > hi means no vertex projected successfully.
            if (lo > hi) return "";
            // The 1e-9 nudges stop float error from pushing exact multiples into the next or
            // previous section. Example: interval 20, start 100, lo 35, hi 78 gives
            // floor(1.75)+100=101 and ceil(3.9)+100=104, so the label is "101–104" and from is
            // 101.
            int first = (int)Math.Floor(lo / inter + 1e-9) + (int)Math.Round(start);
            int last = (int)Math.Ceiling(hi / inter - 1e-9) + (int)Math.Round(start);
            if (last < first) last = first;
            from = first;
            return first != last ? first + "–" + last : first.ToString();
        }

        static List<SelteRio.V3.V2> SafeOutline(Entity e)
        {
            // Any outline failure becomes an empty list, which Station treats as "no section".
            try { return EntityOutline(e); } catch (Exception) { return new List<SelteRio.V3.V2>(); }
        }

        // ---------- טבלת ריכוז ----------
        static void SummaryTable(Database db, Transaction tr, IList<SelteRio.V3.CalcItem> items, Point3d at)
        {
            // Row 0 holds the title and row 1 the headings, hence Count+2 rows.
            var tb = new Table { Position = at, TableStyle = db.Tablestyle };
            tb.SetSize(items.Count + 2, 4);
            tb.SetRowHeight(0.8);
            tb.SetColumnWidth(3);
            // Description gets width 12; the other three columns keep width 3.
            tb.Columns[2].Width = 12;
            tb.Cells[0, 0].TextString = "ריכוז כמויות HR3";
            string[] heads = { "כמות", "יחידה", "תיאור", "סעיף" };
            // Headings run quantity, unit, description, code from column 0 to 3.
            for (int c = 0; c < 4; c++) tb.Cells[1, c].TextString = heads[c];
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                // Descriptions over 60 characters are cut to 60 and end with an ellipsis.
                string desc = it.Desc.Length > 60 ? it.Desc.Substring(0, 60) + "…" : it.Desc;
                tb.Cells[i + 2, 0].TextString = D(it.Sum, "0.00");
                tb.Cells[i + 2, 1].TextString = SelteRio.V3.CalcSheetWriter.UnitShort(it);
                tb.Cells[i + 2, 2].TextString = desc;
                tb.Cells[i + 2, 3].TextString = it.Code;
            }
            // The layout is generated after all cells are filled, before the table is added to
            // model space in the caller's transaction.
            tb.GenerateLayout();
            Add((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite), tr, tb);
        }
    }
}
