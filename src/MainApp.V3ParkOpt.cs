/*
 * Implements the HR3_PARKOPT AutoCAD command, which turns a picked boundary curve and optional
 * obstacle entities into a computed parking layout and draws it. V3ParkOpt reads the boundary and
 * obstacles, asks for an angle set, stall width and entry point, and passes them to
 * ParkOptimizer.Optimize with a count of 3. The user picks one of the returned alternatives.
 * Unless declined, a swept exit check (Validate) and ApplyFixes run on that same layout and check
 * list before DrawLayout renders it. DrawLayout writes stalls, numbers, accessible markings (via
 * DrawAccStallV3), aisles, arrows, envelopes and a compliance table in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ACDb = Autodesk.AutoCAD.DatabaseServices.Database;

namespace SelteRio {
/// <summary>פתרון חניה גנרי ומחושב (גרסה 3) - מנוע ELTAVEX Pro 3.0.</summary>
public partial class MainApp {

    /// <summary>HR3_PARKOPT - פריסה מחושבת בקנווס פתוח (פוליליין סגור <c>חובה</c>; אופציה: עמודים/גרעינים כמצולעים).</summary>
    [CommandMethod("HR3_PARKOPT")]
    public void V3ParkOpt() {
        // Returns silently without a valid license, before the document is touched.
        if (!Licensing.Check()) return;
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        ACDb db = doc.Database;
        try {
            var peo = new PromptEntityOptions(Lang.T("\nבחר גבול חניון (פוליליין סגור): ", "\nSelect lot boundary (closed polyline): "));
            peo.SetRejectMessage("\nCurve only.");
            // The false argument also admits derived types, so any curve passes the prompt;
            // closedness is not enforced here but left to ClosedPoly.
            peo.AddAllowedClass(typeof(Curve), false);
            var r = Prompts.Ent(ed, peo);
            if (r.Status != PromptStatus.OK) return;
            // Optional: existing columns/cores as polygon obstacles (they will be excluded).
            var obs = new List<SelteRio.V3.Obstacle>();
            var psrO = ed.GetSelection(new PromptSelectionOptions {
                MessageForAdding = Lang.T("\nבחר עמודים/גרעינים/מכשולים (Enter = ללא): ", "\nSelect columns/cores/obstacles (Enter = none): ")
            });
            // Only Cancel aborts. Any other non-OK status, such as Enter with nothing selected,
            // leaves the obstacle list empty.
            if (psrO.Status == PromptStatus.Cancel) return;
            List<SelteRio.V3.V2> poly;
            // The read-only transaction is used only to copy geometry into V2 lists, so nothing
            // refers to database objects after it closes.
            using (var trO = db.TransactionManager.StartOpenCloseTransaction()) {
                poly = ClosedPoly((Curve)trO.GetObject(r.ObjectId, OpenMode.ForRead));
                if (psrO.Status == PromptStatus.OK) {
                    foreach (ObjectId oid in psrO.Value.GetObjectIds()) {
                        var op = EntityOutline((Entity)trO.GetObject(oid, OpenMode.ForRead));
                        // When the outline has more than two points and ends where it starts
                        // (within 1e-6), the repeated closing vertex is dropped so the polygon
                        // holds each corner once.
                        if (op.Count > 2 && (op[0] - op[^1]).Len < 1e-6) op.RemoveAt(op.Count - 1);
                        double a = Math.Abs(SelteRio.V3.Geom.Area(op));
                        // An outline with area at most 2.0 is flagged as a column; a 0.6 x 0.6
                        // square (0.36) qualifies, while a 2 x 2 core (4.0) does not.
                        obs.Add(new SelteRio.V3.Obstacle { Poly = op, IsColumn = a <= 2.0 });
                    }
                }
            }
            var kwA = new PromptKeywordOptions(Lang.T("\nזוויות [Perp=90/Deg75/Deg60/Deg45/All=הכל] <Perp>: ", "\nAngles [Perp/Deg75/Deg60/Deg45/All] <Perp>: "));
            foreach (var k in new[] { "Perp", "Deg75", "Deg60", "Deg45", "All" }) kwA.Keywords.Add(k);
            kwA.Keywords.Default = "Perp"; kwA.AllowNone = true;
            var kaRes = Prompts.Kw(ed, kwA);
            if (kaRes.Status == PromptStatus.Cancel) return;
            string ka = kaRes.Status == PromptStatus.OK ? kaRes.StringResult : "Perp";
            // Any result other than Deg75, Deg60, Deg45 or All, including the Perp default, falls
            // through to 90 only.
            int[] angles = ka == "Deg75" ? new[] { 75 }
                : ka == "Deg60" ? new[] { 60 }
                : ka == "Deg45" ? new[] { 45 }
                : ka == "All" ? new[] { 90, 75, 60, 45 }
                : new[] { 90 };

            var pdW = new PromptDoubleOptions(Lang.T("\nרוחב תא W (מ') <2.50>: ", "\nStall width W (m) <2.50>: "));
            pdW.AllowNone = true; pdW.DefaultValue = 2.5; pdW.UseDefaultValue = true;
            var w = Prompts.Dbl(ed, pdW);
            if (w.Status == PromptStatus.Cancel) return;
            // Enter takes the 2.5 default.
            double W = w.Status == PromptStatus.OK ? w.Value : 2.5;

            var prEnt = Prompts.Pt(ed, new PromptPointOptions(Lang.T("\nנקודת כניסה (לקרבת חניות נגישות, Enter = מרכז): ",
                                                              "\nEntry point (Enter = centroid): ")) { AllowNone = true });
            if (prEnt.Status == PromptStatus.Cancel) return;
            // LevelOfService is clamped into 1..3, so 0 becomes 1 and 5 becomes 3.
            var po = new SelteRio.V3.ParkOptions { Angles = angles, W = W, Los = Math.Max(1, Math.Min(3, MainApp.LevelOfService)) };
            if (prEnt.Status == PromptStatus.OK) po.Entry = new SelteRio.V3.V2(prEnt.Value.X, prEnt.Value.Y);
            if (angles.Any(a => a != 90) && po.Los == 1) ed.WriteMessage(Lang.T("\n[!] חניה אלכסונית מותרת ברמות שירות 2-3 בלבד (פרק ד' ס' 8.3) - הוחלה רמה 2 לחלופות האלכסוניות.",
                                                                                  "\n[!] Angled parking LOS 2-3 only."));
            // This raises po.Los for the whole optimization run, so with All the 90-degree
            // alternative is also computed at level 2.
            if (angles.Any(a => a != 90) && po.Los == 1) po.Los = 2;
            ed.WriteMessage(Lang.T("\n[ELTAVEX] מחשב חלופות...", "\n[ELTAVEX] Optimizing..."));
            // Wall-clock timing covers only the Optimize call.
            var t0 = DateTime.Now;
            var alts = SelteRio.V3.ParkOptimizer.Optimize(poly, obs, po, 3);
            var sec = (DateTime.Now - t0).TotalSeconds;
            // With no alternatives the command logs n=0 ok=0 through Geo and ends without drawing.
            if (alts.Count == 0) { ed.WriteMessage(Lang.T("\n[!] לא נמצאה פריסה (בדוק W / רמת שירות / גבול).", "\n[!] No layout found.")); Geo(ed, "cmd=PARKOPT n=0 ok=0"); return; }
            for (int i = 0; i < alts.Count; i++)
                ed.WriteMessage(Lang.T(
                    $"\n   {i + 1}) {alts[i].Title} | נגישות {alts[i].AccCount}/{alts[i].AccRequired} | {(alts[i].Connected ? "מחובר" : "קישוריות לבדיקה")}",
                    $"\n   {i + 1}) {alts[i].Title} | acc {alts[i].AccCount}/{alts[i].AccRequired} | {(alts[i].Connected ? "connected" : "connectivity to check")}"));
            var pidO = new PromptIntegerOptions(Lang.T($"\nבחר חלופה <1>: ", $"\nPick alternative <1>: "));
            // The accepted range is 1..alts.Count, and Enter yields 1.
            pidO.LowerLimit = 1; pidO.UpperLimit = alts.Count; pidO.AllowNone = true; pidO.DefaultValue = 1; pidO.UseDefaultValue = true;
            var pid = Prompts.Int(ed, pidO);
            if (pid.Status == PromptStatus.Cancel) return;
            // The user's number is 1-based, so 1 is subtracted to index the list.
            var chosen = alts[(pid.Status == PromptStatus.OK ? pid.Value : 1) - 1];
            var wvO = new PromptKeywordOptions(Lang.T("\nבדיקת יציאה במסלול תנועה + תיקון אוטומטי [Yes=כן/No=לא] <Yes>: ",
                                                       "\nSwept exit check + auto-fix [Yes/No] <Yes>: "));
            wvO.Keywords.Add("Yes"); wvO.Keywords.Add("No"); wvO.Keywords.Default = "Yes"; wvO.AllowNone = true;
            var wv = Prompts.Kw(ed, wvO);
            if (wv.Status == PromptStatus.Cancel) return;
            // The check runs unless the user explicitly answers No; Enter counts as Yes.
            bool doSweep = wv.Status != PromptStatus.OK || wv.StringResult != "No";
            List<SelteRio.V3.ParkOptimizer.StallCheck> chk = null;
            if (doSweep) {
                var veh = SelteRio.V3.VehicleLib.Get("IL-P-AISLE");
                chk = SelteRio.V3.ParkOptimizer.Validate(poly, obs, chosen, veh, 12, true, null);
                // ApplyFixes receives the same chosen layout and check list that DrawLayout later
                // draws.
                SelteRio.V3.ParkOptimizer.ApplyFixes(poly, obs, chosen, chk, false);
            }
            // chk stays null when the check was skipped, and DrawLayout then draws no exit
            // envelopes.
            DrawLayout(db, chosen, poly, chk);
            ed.WriteMessage($"\n[ELTAVEX] {chosen.Title} | {D(sec, "0.0")}s");
            foreach (var c in chosen.Checks) ed.WriteMessage("\n   ✓ " + c);
            foreach (var a in chosen.Approvals) ed.WriteMessage("\n   ! " + a);
            // The val field shows "-" without a check, otherwise passing checks over the total,
            // e.g. "10/12".
            Geo(ed, $"cmd=PARKOPT n={chosen.Count} ang={chosen.Spec.Angle} acc={chosen.AccCount}/{chosen.AccRequired} van={chosen.VanCount}/{chosen.VanRequired} conn={(chosen.Connected ? 1 : 0)} val={(chk == null ? "-" : chk.Count(v => v.Ok) + "/" + chk.Count)} fixed={(chk == null ? 0 : chk.Count(v => v.Applied))} twomove={chosen.Stalls.Count(s => s.TwoMove)} sec={D(sec, "0.0")} ok={(chosen.Count > 0 ? 1 : 0)}");
        } catch (System.Exception ex) { Log.Write(ex, "HR3_PARKOPT"); ed.WriteMessage("\n[!] HR3_PARKOPT error: " + ex.Message); }
    }

    /// <summary>סימון נגישות בתא.</summary>
    private void DrawAccStallV3(ACDb db, Transaction tr, BlockTableRecord btr, SelteRio.V3.Stall s) {
        // Poly[0] anchors the marking, and the edge Poly[0]->Poly[1] is taken as the stall's
        // length edge.
        SelteRio.V3.V2 a = s.Poly[0];
        SelteRio.V3.V2 len = s.Poly[1] - s.Poly[0];
        SelteRio.V3.V2 u = s.Axis.Unit; // depth axis
        double du = Math.Abs(SelteRio.V3.V2.Cross(len.Unit, u)); // depth factor (60 deg -> 0.87)
        // A factor under 0.2 means that edge is nearly parallel to the axis, leaving no usable
        // depth.
        if (du < 0.2) return;
        // Example: a 5.0 edge at 60 degrees gives 5.0 * 0.87 = 4.35 of depth, so rem is 1.85.
        double L = len.Len * du;        // depth projected on the stall axis
        double W = (s.Poly[3] - s.Poly[0]).Len;
        // Less than 0.5 beyond the 2.5 strip: no space for the marking.
        double rem = L - 2.5;
        // Example: a depth of 2.9 leaves rem = 0.4, so nothing is drawn.
        if (rem < 0.5) return;
        // Side of the 2.5 strip follows the stall geometry (mirrored when needed).
        bool flip = SelteRio.V3.AccMark.AisleOnRightIsEnd(len.Unit, u);
        // The sizes and boolean flags are swapped together so the 2.5 strip keeps its own flag on
        // whichever side it lands; a VAN kind is passed as true.
        var acc = SelteRio.V3.AccMark.Build(a, len.Unit, u,
            flip ? new[] { 2.5, rem } : new[] { rem, 2.5 },
            flip ? new[] { false, true } : new[] { true, false },
            W, s.Kind == "VAN", -1.0, true, 1.0 * MainApp.GlobalScale / 2.0);
        DrawAccMarking(db, tr, btr, acc, true);
    }

    /// <summary>ציור סופי: תאים + מספור + סימון נגישות + מסלולים + חץ חד-כיווני + מעטפות יציאה + טבלת תאימות.</summary>
    private void DrawLayout(ACDb db, SelteRio.V3.Layout L, List<SelteRio.V3.V2> poly, List<SelteRio.V3.ParkOptimizer.StallCheck> val) {
        // Blocks and the sign are prepared only when a non-regular stall exists, outside the main
        // transaction; a failure there is logged and drawing continues.
        if (L.Stalls.Any(x => x.Kind != "REG")) {
            try { UserBlock(db, AccBlkSymbol); EnsureSign437(db); } catch (System.Exception ex) { Log.Write(ex, null); }
        }
        // Everything below shares one transaction; if an exception comes before Commit, disposal
        // abandons all of the drawing.
        using var tr = db.TransactionManager.StartTransaction();
        var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        ObjectId LS = GetLayer(db, tr, "HR3_STALL", 7, LineWeight.LineWeight030, true, "Continuous");
        ObjectId LSA = GetLayer(db, tr, "HR3_STALL_ACC", 5, LineWeight.LineWeight030, true, "Continuous");
        ObjectId LAI = GetLayer(db, tr, "HR3_AISLE", 9, LineWeight.ByLineWeightDefault, true, "Continuous");
        ObjectId LCO = GetLayer(db, tr, "HR3_CROSS_AISLE", 4, LineWeight.ByLineWeightDefault, true, "Continuous");
        ObjectId LAR = GetLayer(db, tr, "HR3_ARROW", 2, LineWeight.ByLineWeightDefault, true, "Continuous");
        ObjectId LNU = GetLayer(db, tr, "HR3_NUM", 7, LineWeight.ByLineWeightDefault, true, "Continuous");
        ObjectId LTB = GetLayer(db, tr, "HR3_TABLE", 7, LineWeight.ByLineWeightDefault, true, "Continuous");
        ObjectId LFL = GetLayer(db, tr, "HR3_FLAG", 1, LineWeight.ByLineWeightDefault, true, "Continuous");

        // Text height has a floor of 0.25; with LastTextHeight 2.5 and GlobalScale 1 it is
        // max(0.25, 0.375) = 0.375.
        double th = Math.Max(0.25, 0.30 * LastTextHeight * GlobalScale / 2);
        // Stalls are created in numbering order.
        foreach (var s in L.Stalls.OrderBy(x => x.No)) {
            // Regular stalls go on HR3_STALL and every other kind on HR3_STALL_ACC.
            var pl = PL(s.Poly, true, s.Kind == "REG" ? LS : LSA);
            Add(btr, tr, pl);
            MarkData(db, tr, pl, V3Category, StallX(s));
            SelteRio.V3.V2 c = SelteRio.V3.Geom.Centroid(s.Poly);
            var t = new DBText { TextString = s.No.ToString(), Height = th,
                Position = new Point3d(c.X, c.Y, 0), HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextVerticalMid, AlignmentPoint = new Point3d(c.X, c.Y, 0) };
            t.LayerId = LNU; Add(btr, tr, t); if (s.Kind != "REG") DrawAccStallV3(db, tr, btr, s);
            // HR3_FLAG: red "2M" for two-move access, otherwise the stall note in green.
            if (s.TwoMove || s.Note != "") {
                // The flag text sits 1.1 text heights above the number at the centroid.
                Add(btr, tr, new DBText { TextString = s.TwoMove ? "2M" : s.Note, Height = th * 0.8,
                    Position = new Point3d(c.X, c.Y + th * 1.1, 0), ColorIndex = s.TwoMove ? 1 : 3, LayerId = LFL });
            }
        }
        foreach (var sg in L.Aisles) {
            var ln = PL(sg.Poly, true, sg.Cross ? LCO : LAI); Add(btr, tr, ln);
            MarkData(db, tr, ln, V3Category, sg.Cross ? "XAISLE" : "AISLE");
            // Arrows are drawn only on one-way aisles that are not cross aisles and are longer
            // than 6. Each arrow runs from 2 units before the midpoint to 2 beyond it, pointing
            // from A to B, with barbs 0.6 to each side.
            if (sg.OneWay && !sg.Cross) {
                SelteRio.V3.V2 d = sg.B - sg.A;
                if (d.Len > 6) {
                    SelteRio.V3.V2 m = (sg.A + sg.B) * 0.5, u = d.Unit, n = u.Perp;
                    var ar = PL(new List<SelteRio.V3.V2> { m - u * 2, m + u * 1, m + u * 0.2 + n * 0.6, m + u * 2,
                                         m + u * 0.2 - n * 0.6, m + u * 1 }, false, LAR);
                    Add(btr, tr, ar); MarkData(db, tr, ar, V3Category, "ARROW");
                }
            }
        }
        if (val != null) {
            ObjectId LENV = GetLayer(db, tr, "HR3_SWEPT_ENVELOPE", 1, LineWeight.LineWeight035, true, "Continuous");
            foreach (var v in val) foreach (var ring in v.Res.Envelope) {
                // An envelope is green (3) when its check passed or a fix was applied, and red (1)
                // otherwise.
                var pl = PL(ring, true, LENV); pl.ColorIndex = (v.Ok || v.Applied) ? 3 : 1; Add(btr, tr, pl);
            }
        }
        // The table is placed 30 units right of the boundary's largest X, level with its largest
        // Y.
        double maxX = poly.Max(p => p.X), maxY = poly.Max(p => p.Y);
        // Table: compliance summary.
        var tbl = new List<string> { Lang.T("טבלת תאימות - ELTAVEX Pro 3.0", "Compliance - ELTAVEX Pro 3.0"),
            L.Title, Lang.T($"רגילות {L.Stalls.Count(s => s.Kind == "REG")} | נגישות {L.AccCount}/{L.AccRequired} | לרכב גבוה {L.VanCount}/{L.VanRequired}",
                            $"Regular {L.Stalls.Count(s => s.Kind == "REG")} | accessible {L.AccCount}/{L.AccRequired} | van {L.VanCount}/{L.VanRequired}") };
        tbl.AddRange(L.Checks.Select(c => "✓ " + c));
        tbl.AddRange(L.Approvals.Select(c => Lang.T("לאישור: ", "To approve: ") + c));
        // Backslashes are replaced with "/" so line text cannot form MText codes, while "\P" joins
        // the lines as paragraphs.
        Add(btr, tr, MT(string.Join("\\P", tbl.Select(x => x.Replace("\\", "/"))), new SelteRio.V3.V2(maxX + 30, maxY), th * 1.2, LTB));
        // Only here do the drawn entities persist in the database.
        tr.Commit();
    }}}
