/*
 * Two AutoCAD commands draw rows of parking stalls through the shared AddStall helper, each inside
 * one transaction that is committed only after every stall is added. DDP_PARK_PERP splits the
 * straight segments of a picked line or polyline into stalls of the minimum bay width that
 * ParkRegs gives for the current LevelOfService and AisleWidth. DDP_PARK_COLS measures the clear
 * span between two picked columns and asks ParkRegs.ColumnOptions for bay layouts. The user picks
 * one layout and it is drawn face to face from the first column. Both commands end with a readable
 * summary line and a key=value line tagged HRAM-GEO.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelteRio
{
    // חניה מאונכת: מלבנים מפרידים לאורך קו בסיס נבחר.
    public partial class MainApp : IExtensionApplication
    {
        [CommandMethod("DDP_PARK_PERP")]
        public void DrawParkPerpendicular()
        {
            // Licensing.Check gates the command before any document access or prompt.
            if (!Licensing.Check()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            try
            {
                // Only Line and Polyline entities (and their subclasses, via the true flag) pass
                // the selection filter.
                PromptEntityOptions peo = new PromptEntityOptions(Lang.T("\nבחר קו או פוליליין בסיס (קו חזית החניות): ",
                                                                         "\nSelect base line or polyline (stall front line): "));
                peo.SetRejectMessage(Lang.T("\nיש לבחור קו או פוליליין.", "\nLine or polyline only."));
                peo.AddAllowedClass(typeof(Line), true);
                peo.AddAllowedClass(typeof(Polyline), true);
                var per = Prompts.Ent(ed, peo);
                if (per.Status != PromptStatus.OK) return;

                var ppr = Prompts.Pt(ed, Lang.T("\nהצבע על הצד שבו ייבנו החניות: ", "\nPick the side for the stalls: "));
                if (ppr.Status != PromptStatus.OK) return;

                var kwo = new PromptKeywordOptions(Lang.T("\nמצב [Count=מספר/Fill=מילוי האורך] <Fill>: ", "\nMode [Count/Fill] <Fill>: "));
                kwo.Keywords.Add("Count"); kwo.Keywords.Add("Fill");
                kwo.Keywords.Default = "Fill"; kwo.AllowNone = true;
                var kr = Prompts.Kw(ed, kwo);
                string mode = kr.Status == PromptStatus.OK ? kr.StringResult : (kr.Status == PromptStatus.None ? "Fill" : null);
                if (mode == null) return;
                // int.MaxValue stands for "no limit" in Fill mode. count - n then stays huge, so
                // Math.Min always picks the segment capacity.
                int count = int.MaxValue;
                if (mode == "Count")
                {
                    var pio = new PromptIntegerOptions(Lang.T("\nמספר חניות: ", "\nNumber of stalls: "))
                    { LowerLimit = 1, DefaultValue = 5 };
                    var pir = Prompts.Int(ed, pio);
                    if (pir.Status != PromptStatus.OK) return;
                    count = pir.Value;
                }

                // ---- ד.2 / טבלה 3: זווית 90° ----
                double W = ParkRegs.MinBayWidth(LevelOfService, AisleWidth, out string rule);
                // MinBayWidth returns NaN when the aisle is narrower than any row it covers.
                // Without this check, every later division by W would yield no stalls.
                if (double.IsNaN(W))
                {
                    ed.WriteMessage(Lang.T($"\n[!] רוחב מעבר {F2(AisleWidth)} קטן מהמינימום בפרק ד' לרמת שירות {LevelOfService}. הגדל את S ב-DDP_SETUP.",
                                            $"\n[!] Aisle {F2(AisleWidth)} below the chapter D minimum for LOS {LevelOfService}."));
                    return;
                }
                // Stall depth, passed to AddStall. The summary messages report it as depth.
                double L = 5.0;   // טבלה 3 רישא
                int n = 0; double wasted = 0;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    DBObject baseObj = tr.GetObject(per.ObjectId, OpenMode.ForRead);

                    // אוסף קטעים ישרים — קו = קטע 1; פוליליין = כל הקטעים
                    List<(Point3d s, Point3d e)> segs = new List<(Point3d, Point3d)>();
                    if (baseObj is Line ln)
                        segs.Add((ln.StartPoint, ln.EndPoint));
                    else if (baseObj is Polyline pl)
                    {
                        // A closed polyline has one more segment, from the last vertex back to the
                        // first, so it has as many segments as vertices.
                        int segCount = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                        for (int i = 0; i < segCount; i++)
                        {
                            if (pl.GetSegmentType(i) != SegmentType.Line) continue; // קשת — מדולגת בשלב 1
                            var seg = pl.GetLineSegmentAt(i);
                            segs.Add((seg.StartPoint, seg.EndPoint));
                        }
                    }
                    // A polyline made only of arcs ends up here with an empty list.
                    if (segs.Count == 0) { ed.WriteMessage("\n[!] no straight segments"); return; }

                    // ---- צד החניות לפי נקודת ההצבעה ----
                    var firstDir = (segs[0].e - segs[0].s).GetNormal();
                    Vector3d ppr0 = ppr.Value - segs[0].s;
                    // The sign is the z-component of the cross product of the first segment's
                    // direction and the vector to the picked point. It is +1 when the point is to
                    // the left of the first segment and -1 when it is to the right. This one side
                    // is then used for every segment.
                    double sgn = Math.Sign(firstDir.X * ppr0.Y - firstDir.Y * ppr0.X);
                    // A point exactly on the line's extension gives 0, which defaults to the left
                    // side.
                    if (sgn == 0) sgn = 1;

                    // Layer ids for stall outlines and text. Both are passed to each AddStall
                    // call.
                    ObjectId ly = GetLayer(db, tr, "Elralia_Private", 7, LineWeight.LineWeight030, true, "Continuous");
                    ObjectId ltx = GetLayer(db, tr, "Elralia_Text", 7, LineWeight.ByLineWeightDefault, true, "Continuous");

                    foreach (var seg in segs)
                    {
                        // In Count mode, this stops walking segments once the requested number of
                        // stalls has been placed.
                        if (n >= count) break;
                        Vector3d u = (seg.e - seg.s).GetNormal();
                        // w is the left-hand perpendicular of u, flipped by sgn. It points the
                        // stall depth toward the picked side.
                        Vector3d w = new Vector3d(-u.Y, u.X, 0) * sgn;
                        double len = seg.s.DistanceTo(seg.e);
                        // The 1e-9 tolerance keeps an exact multiple such as len 10.0 with W 2.5
                        // from losing a stall to rounding. For example, len 12.6 with W 2.5 gives
                        // cap 5.
                        int cap = (int)Math.Floor((len + 1e-9) / W);
                        // With count 3 and n 0, c = min(5, 3) = 3.
                        int c = Math.Min(cap, count - n);
                        // Stalls start at each segment's own start point and are placed side by
                        // side. None spans a vertex, so any leftover at a segment's end is not
                        // carried over.
                        for (int i = 0; i < c; i++)
                            AddStall(ms, tr, db, seg.s + u * (i * W), u, w, W, L, ly, ltx);
                        n += c;
                        // Per-segment leftover length is summed. In the example, 12.6 - 3*2.5 =
                        // 5.1.
                        wasted += len - c * W;
                    }
                    tr.Commit();
                }
                // Looks up the required aisle for the first table width that is at least W, with a
                // small tolerance for W equal to a table entry.
                double reqS = ParkRegs.RequiredAisleRow(LevelOfService, Array.FindIndex(ParkRegs.W, x => x >= W - 1e-9));
                ed.WriteMessage(Lang.T($"\n[HRAM] חניה ניצבת: {n} חניות, W={F2(W)} מ', עומק {F2(L)} מ', S={F2(AisleWidth)} מ', רמת שירות {LevelOfService}. שארית {F2(wasted)} מ'. {rule}",
                                        $"\n[HRAM] Perpendicular: {n} stalls, W={F2(W)}, depth {F2(L)}, S={F2(AisleWidth)}, LOS {LevelOfService}, remainder {F2(wasted)}. {rule}"));
                // ok=1 needs at least one stall, and in Count mode it also needs exactly the
                // requested number.
                ed.WriteMessage($"\n[HRAM-GEO] cmd=PARK_PERP n={n} w={F2(W)} depth={F2(L)} S={F2(AisleWidth)} " +
                                $"los={LevelOfService} reqS_at_tablerow={F2(reqS)} rem={F2(wasted)} ok={(n > 0 && (mode == "Count" ? n == count : true) ? 1 : 0)}");
                if (mode == "Count" && n < count)
                    ed.WriteMessage(Lang.T($"\n[!] נכנסו רק {n} מתוך {count} חניות לאורך הקו.", $"\n[!] Only {n} of {count} fit."));
            }
            catch (System.Exception ex) { Log.Write(ex, "DDP_PARK_PERP"); ed.WriteMessage("\n[!] DDP_PARK_PERP error"); }
        }

        // ---- עזר: בחירת עמוד (בלוק/מעגל/פוליליין/נקודה) ----
        private bool PickColumn(Editor ed, Database db, string msgHe, string msgEn,
                                out Point3d center, out Extents3d? ext)
        {
            // Defaults for the outputs. A null ext tells HalfAlong to treat the column as having
            // no width.
            center = Point3d.Origin; ext = null;
            var peo = new PromptEntityOptions(Lang.T(msgHe + " [Point=נקודה]: ", msgEn + " [Point]: "));
            peo.Keywords.Add("Point"); peo.AllowNone = false;
            var per = Prompts.Ent(ed, peo);
            // Typing the Point keyword switches to picking a bare center point, with no extents.
            if (per.Status == PromptStatus.Keyword)
            {
                var ppr = Prompts.Pt(ed, Lang.T("\nנקודת מרכז העמוד: ", "\nColumn center point: "));
                if (ppr.Status != PromptStatus.OK) return false;
                center = ppr.Value;
                return true;
            }
            if (per.Status != PromptStatus.OK) return false;
            // An OpenCloseTransaction is used only to read the picked entity's geometry.
            using (OpenCloseTransaction ot = db.TransactionManager.StartOpenCloseTransaction())
            {
                var e = (Entity)ot.GetObject(per.ObjectId, OpenMode.ForRead);
                // A DBPoint gives a center but no extents, so it also counts as zero width.
                if (e is DBPoint dp) { center = dp.Position; return true; }
                if (e is Circle ci) { center = ci.Center; ext = ci.GeometricExtents; return true; }
                // בלוק / פוליליין (ולכל ישות סגורה אחרת) — מרכז תיבה מכוונת-צירים
                var ge = e.GeometricExtents;
                ext = ge;
                // The center is the midpoint of the axis-aligned bounding box. For a rotated
                // block, this can differ from its insertion point.
                center = ge.MinPoint + (ge.MaxPoint - ge.MinPoint) / 2.0;
                return true;
            }
        }

        // חצי-רוחב ההיטל של התיבה על כיוון הציר
        private static double HalfAlong(Extents3d? x, Vector3d dir)
        {
            // Null extents (point-picked columns) contribute no half-width to the span.
            if (x == null) return 0;
            Point3d mi = x.Value.MinPoint, ma = x.Value.MaxPoint;
            double hw = (ma.X - mi.X) / 2.0, hh = (ma.Y - mi.Y) / 2.0;
            // Half-width of an axis-aligned box projected onto the unit direction. For example, a
            // 0.4 x 0.6 box gives 0.2 along the X axis and 0.707*0.2 + 0.707*0.3 ≈ 0.354 along a
            // 45° direction.
            return Math.Abs(dir.X) * hw + Math.Abs(dir.Y) * hh;
        }

        // חניה בין עמודים — טבלאות 3-6/9-11 וטבלה 8, רוחב תא משתנה.
        [CommandMethod("DDP_PARK_COLS")]
        public void DrawParkBetweenColumns()
        {
            if (!Licensing.Check()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            try
            {
                Point3d c1, c2;
                Extents3d? e1, e2;
                if (!PickColumn(ed, db, "\nבחר עמוד ראשון (בלוק/מעגל/פוליליין/נקודה)", "\nSelect first column (block/circle/polyline/point)", out c1, out e1)) return;
                if (!PickColumn(ed, db, "\nבחר עמוד שני", "\nSelect second column", out c2, out e2)) return;

                // Defaults to the configured AisleWidth, but the entered S is what this command
                // uses for both the options and the check.
                var pdo = new PromptDoubleOptions(Lang.T("\nרוחב מעבר תמרון S (מ'): ", "\nManeuver aisle width S (m): "))
                { AllowNegative = false, AllowZero = false, DefaultValue = AisleWidth };
                var pdr = Prompts.Dbl(ed, pdo);
                if (pdr.Status != PromptStatus.OK) return;
                double S = pdr.Value;

                Vector3d dir = c2 - c1;
                // Coincident column centers leave no direction to lay bays along, so the command
                // ends silently.
                if (dir.Length < 1e-6) return;
                dir = dir.GetNormal();
                double half1 = HalfAlong(e1, dir), half2 = HalfAlong(e2, dir);
                // Clear span is the center distance minus each column's half-extent along the
                // axis. For example, 8.0 - 0.2 - 0.3 = 7.5.
                double span = c1.DistanceTo(c2) - half1 - half2;   // מפתח נקי

                var opts = ParkRegs.ColumnOptions(LevelOfService, S, span);
                // An empty option list or a first option with no bays means nothing can be drawn.
                if (opts.Count == 0 || opts[0].N < 1)
                {
                    double w = ParkRegs.MinBayWidth(LevelOfService, S, out string why);
                    // The reported minimum is one minimum-width bay plus an extra e on each side,
                    // matching the N x W + 2e form listed below.
                    ed.WriteMessage(Lang.T($"\n[!] לא ניתן לשבץ תא: מפתח נקי {F2(span)} מ', S={F2(S)}" +
                        (double.IsNaN(w) ? $" קטן מהמינימום בטבלה." : $", נדרש לפחות {F2(w + 2 * ParkRegs.ColumnExtraE(w, 90))} מ'."),
                        $"\n[!] No bay fits: clear span {F2(span)}"));
                    ed.WriteMessage($"\n[HRAM-GEO] cmd=PARK_COLS n=0 span={F2(span)} S={F2(S)} los={LevelOfService} ok=0");
                    return;
                }
                ed.WriteMessage(Lang.T($"\n[HRAM] מפתח נקי בין העמודים: {F2(span)} מ', S={F2(S)} מ', רמת שירות {LevelOfService} (פרק ד' טבלאות 3-6, 9-11, סעיף 9.1):",
                                        $"\n[HRAM] Clear span {F2(span)} m, S={F2(S)}, LOS {LevelOfService}:"));
                for (int i = 0; i < opts.Count; i++)
                {
                    var o = opts[i];
                    ed.WriteMessage($"\n   {i + 1}) {o.N} x W={F2(o.BayW)} + 2e({F2(o.E)}) = {F2(o.Used)}  " +
                                    Lang.T($"שארית {F2(o.Remainder)} מ'", $"remainder {F2(o.Remainder)}"));
                }
                // The first option, offered as Max, is used unless more than one option exists and
                // the user types Wide.
                int pick = 0;
                if (opts.Count > 1)
                {
                    var kwo = new PromptKeywordOptions(Lang.T("\nבחר אפשרות [Max=מקסימום תאים/Wide=תאים רחבים] <Max>: ",
                                                              "\nOption [Max/Wide] <Max>: "));
                    kwo.Keywords.Add("Max"); kwo.Keywords.Add("Wide");
                    kwo.Keywords.Default = "Max"; kwo.AllowNone = true;
                    var kr = Prompts.Kw(ed, kwo);
                    // Only Cancel ends the command. Enter or any other non-OK status keeps the
                    // first option.
                    if (kr.Status == PromptStatus.Cancel) return;
                    if (kr.Status == PromptStatus.OK && kr.StringResult == "Wide") pick = 1;
                }
                var opt = opts[pick];

                var ppr = Prompts.Pt(ed, Lang.T("\nהצבע על צד עומק החניות: ", "\nPick the stall depth side: "));
                if (ppr.Status != PromptStatus.OK) return;

                Vector3d normal = new Vector3d(-dir.Y, dir.X, 0);
                // The left-hand perpendicular of the column axis is flipped when the picked point
                // lies on the other side. A point exactly on the axis keeps the left side.
                if ((ppr.Value - c1).DotProduct(normal) < 0) normal = -normal;

                double D = 5.0;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    ObjectId ly = GetLayer(db, tr, "Elralia_Private", 7, LineWeight.LineWeight030, true, "Continuous");
                    ObjectId ltx = GetLayer(db, tr, "Elralia_Text", 7, LineWeight.ByLineWeightDefault, true, "Continuous");
                    // The first bay starts at the face of the first column, not at its center.
                    Point3d cur = c1 + dir * half1;
                    for (int i = 0; i < opt.N; i++)
                    {
                        // opt.Widths must hold at least opt.N entries. Bays may differ in width,
                        // and cur advances by each bay's own width.
                        double Wi = opt.Widths[i];
                        AddStall(ms, tr, db, cur, dir, normal, Wi, D, ly, ltx);
                        cur += dir * Wi;
                    }
                    tr.Commit();
                }
                double reqS = ParkRegs.RequiredAisleRow(LevelOfService,
                    Math.Max(0, Array.FindLastIndex(ParkRegs.W, x => x <= opt.BayW + 1e-9)));
                // ok requires the layout to fit within the clear span and the entered S to meet
                // the aisle required for that table row.
                bool ok = opt.Used <= span + 1e-6 && S + 1e-9 >= reqS;
                ed.WriteMessage(Lang.T($"\n[HRAM] שורטטו {opt.N} תאים. תאים צמודי עמוד {F2(opt.BayW + opt.E)} מ'. שפת עמוד לפחות {F2(ParkRegs.ColumnSetbackD(LevelOfService))} מ' מקו המעבר (טבלה 8).",
                                        $"\n[HRAM] {opt.N} bays drawn."));
                ed.WriteMessage($"\n[HRAM-GEO] cmd=PARK_COLS n={opt.N} w={F2(opt.BayW)} e={F2(opt.E)} " +
                                $"span={F2(span)} used={F2(opt.Used)} rem={F2(opt.Remainder)} S={F2(S)} " +
                                $"reqS={F2(reqS)} los={LevelOfService} ok={(ok ? 1 : 0)}");
            }
            catch (System.Exception ex) { Log.Write(ex, "DDP_PARK_COLS"); ed.WriteMessage("\n[!] DDP_PARK_COLS error"); }
        }
    }
}
