/*
 * Provides AutoCAD commands for a bill-backed quantity check and a delivery gate, plus shared
 * helpers for drawing swept paths. HR3_BOQCHK reads measured entities in one open-close
 * transaction and groups them by bill code. For each group it builds a CalcItem with numbered
 * CalcLines, runs the SopQc checks, and prints PASS or FAIL depending on whether any ERROR
 * findings exist. HR3_BOQGATE reads SOP_QC_REPORT.txt in a chosen run folder and writes the gate
 * status, keeping it at Prepared while ERROR lines remain. The remaining helpers write CSV
 * templates, turn entities into point lists, let the user pick a vehicle and obstacles, and draw a
 * SweptResult with a caption onto fixed layers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using SelteRio.V3;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace SelteRio
{
    /// <summary>
    /// SOP baseline pipeline: BOQ-backed quantities only.
    /// </summary>
    public partial class MainApp : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        [CommandMethod("HR3_BOQCHK")]
        public void Hr3BoqChk()
        {
            var doc = Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;
            try
            {
                // Bill.Find and Bill.Src are used below, so the command returns before collecting
                // anything when EnsureBill reports false.
                if (!EnsureBill(ed, db)) return;
                var findings = new List<QcFinding>();
                string report;
                // Entities are only read here and Commit is never called; the handle and outline
                // of each entity are taken inside this block.
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var ms = Collect(db, tr);
                    // Entities are grouped by m.A.Code. A group whose code Bill.Find does not
                    // resolve is skipped silently, so its entities produce no findings at all.
                    var groups = ms.GroupBy(m => m.A.Code).ToList();
                    var calcs = new List<CalcItem>();
                    foreach (var g in groups)
                    {
                        var br = Bill.Find(g.Key);
                        if (br == null) continue;
                        var ci = new CalcItem
                        {
                            Code = br.Code,
                            Desc = br.Desc,
                            Unit = br.Unit,
                            Kind = br.Kind,
                            ContractQty = br.ContractQty,
                            Source = Bill.Src,
                            BasedOn = Bill.Src,
                        };
                        // Line numbers restart at 1 for each bill code and follow the order in
                        // which Collect returned the entities.
                        int no = 0;
                        foreach (var m in g)
                        {
                            no++;
                            string formula;
                            double measure;
                            // BoqMeasure.Qty gets both length and area together with the kind,
                            // factor, thickness and density. Besides the quantity, it hands back
                            // the formula text and the measure it used, and both are stored on the
                            // line.
                            double q = BoqMeasure.Qty(br.Kind, m.Len, m.Area, m.A.Factor, m.A.Thick,
                                m.A.Dens, out formula, out measure);
                            // Closed is true only for a closed Polyline or any Hatch; every other
                            // entity type is recorded as open.
                            ci.Lines.Add(new CalcLine
                            {
                                No = no,
                                Mark = "",
                                Handle = m.E.Handle.ToString(),
                                Measure = measure,
                                Factor = m.A.Factor,
                                Qty = q,
                                Formula = formula,
                                Geo = SafeOutline(m.E),
                                Closed = (m.E as Polyline) is Polyline p && p.Closed || m.E is Hatch,
                            });
                            // The item keeps the last positive thickness and density seen in the
                            // group. Zero or negative values leave the earlier value, and
                            // differing values across entities keep only the final one.
                            if (m.A.Thick > 0) ci.Thickness = m.A.Thick;
                            if (m.A.Dens > 0) ci.Density = m.A.Dens;
                        }
                        // Runs after every line of the item has been added and before the per-item
                        // checks, which read the completed line list.
                        SegmentIds.Ensure(ci.Lines);
                        findings.AddRange(SopQc.CheckSegments(ci));
                        findings.AddRange(SopQc.CheckUnits(ci, br.Unit));
                        findings.AddRange(SopQc.CheckMissingSource(ci));
                        findings.AddRange(SopQc.CheckAreaHole(ci));
                        calcs.Add(ci);
                    }
                    // Duplicate checking needs all items together, so it runs once, after the loop
                    // over groups.
                    findings.AddRange(SopQc.CheckDuplicates(calcs));
                }
                report = SopQc.Report(findings);
                ed.WriteMessage("\n" + report);
                // Only a Severity of exactly "ERROR" fails the run; findings of any other severity
                // still pass.
                if (findings.Any(x => x.Severity == "ERROR"))
                    ed.WriteMessage("\n[HR3_BOQCHK] FAIL — fix errors before marking complete (HR3_BOQGATE).");
                else
                    ed.WriteMessage("\n[HR3_BOQCHK] PASS (no ERROR findings).");
            }
            catch (System.Exception ex) { ed.WriteMessage("\n[HR3_BOQCHK] " + ex.Message); }
        }

        [CommandMethod("HR3_BOQGATE")]
        public void Hr3BoqGate()
        {
            // Returns without a message when no document is active, because every prompt needs the
            // editor.
            var ed = Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            try
            {
                var roll = ed.GetString(new PromptStringOptions(
                    "\nSOP run folder: ") { AllowSpaces = true });
                if (roll.Status != PromptStatus.OK) return;
                // Surrounding spaces and double quotes are stripped, so a path pasted inside
                // quotes still resolves.
                string dir = roll.StringResult.Trim().Trim('"');
                if (!Directory.Exists(dir)) { ed.WriteMessage("\nFolder not found."); return; }
                var kw = new PromptKeywordOptions(
                    "\nGate action [Status/Prepare/Check/Await/Show] (Approve is OUTSIDE the plugin — Renrorel written only):",
                    "Status Prepare Check Await Show") { AllowNone = true };
                kw.Keywords.Default = "Status";
                var e = Prompts.Kw(ed, kw);
                // A cancelled or empty keyword reply falls back to Status, which only displays the
                // gate file.
                string act = e.Status == PromptStatus.OK ? e.StringResult : "Status";
                string gp = DeliveryGate.PathIn(dir);
                // Show and Status are read-only. They print the gate file if it exists and return
                // before asking for names or writing anything.
                if (act == "Show" || act == "Status")
                {
                    if (File.Exists(gp)) ed.WriteMessage("\n" + File.ReadAllText(gp));
                    else ed.WriteMessage("\nNo DELIVERY_GATE.json yet — run HR3_BOQOUT first.");
                    ed.WriteMessage("\n[HR3_BOQGATE] Plugin never auto-sends. External delivery only after Renrorel's written approval.");
                    return;
                }
                var who = ed.GetString(new PromptStringOptions(
                    "\nPreparer name: ") { AllowSpaces = true });
                string prep = who.Status == PromptStatus.OK ? who.StringResult.Trim() : "";
                string chk = "";
                // A checker name is asked for only with Check and Await; Prepare writes an empty
                // checker.
                if (act == "Check" || act == "Await")
                {
                    var ch = ed.GetString(new PromptStringOptions(
                        "\nChecker name: ") { AllowSpaces = true });
                    chk = ch.Status == PromptStatus.OK ? ch.StringResult.Trim() : "";
                }
                var blockers = new List<string>();
                string qcPath = Path.Combine(dir, "SOP_QC_REPORT.txt");
                // Blockers are the lines of the QC report that start with ERROR. A missing report
                // file means no blockers, so it never stops the status from advancing.
                if (File.Exists(qcPath))
                    foreach (var line in File.ReadAllLines(qcPath))
                        if (line.StartsWith("ERROR")) blockers.Add(line);
                // Maps the chosen action to a target status. The final Prepared fallback is not
                // reached by any keyword that gets this far.
                GateStatus want = act == "Prepare" ? GateStatus.Prepared
                    : act == "Check" ? GateStatus.Checked
                    : act == "Await" ? GateStatus.AwaitingMohammed : GateStatus.Prepared;
                // Relies on the ordering of GateStatus: any target ordered at or above Checked is
                // lowered to Prepared while blockers exist. For example, Check with 2 ERROR lines
                // writes Prepared and records both lines.
                if (want >= GateStatus.Checked && blockers.Count > 0)
                {
                    ed.WriteMessage("\n[HR3_BOQGATE] Cannot advance while ERROR findings remain (" +
                                    blockers.Count + "). Status stays Prepared.");
                    want = GateStatus.Prepared;
                }
                if (want == GateStatus.AwaitingMohammed)
                    ed.WriteMessage("\n[HR3_BOQGATE] Awaiting Renrorel written approval. No email/upload will be sent by the plugin.");
                // The gate file is written even after a downgrade, so the recorded blockers
                // explain why the status stayed at Prepared.
                DeliveryGate.Write(dir, want, prep, chk, blockers, "No auto external send.");
                ed.WriteMessage("\n[HR3_BOQGATE] Status=" + want + " → " + gp);
            }
            catch (System.Exception ex) { ed.WriteMessage("\n[HR3_BOQGATE] " + ex.Message); }
        }

        /// <summary>
        /// Default folder for the template commands. The database passed is null when no document
        /// is active, and that case is left to DwgInfo.BaseDir.
        /// </summary>
        static string SopDefaultDir() => DwgInfo.BaseDir(Core.Application.DocumentManager.MdiActiveDocument?.Database);

        [CommandMethod("HR3_DAILY")]
        public void Hr3Daily()
        {
            var ed = Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            try
            {
                string defDir = SopDefaultDir();
                var roll = ed.GetString(new PromptStringOptions(
                    Lang.T("\nתיקייה לתבנית יומן עבודה (CSV) <" + defDir + ">: ",
                           "\nFolder for daily-work CSV template <" + defDir + ">: ")) { AllowSpaces = true });
                if (roll.Status != PromptStatus.OK) return;
                string dir = roll.StringResult.Trim().Trim('"');
                // A blank reply uses the default folder; CreateDirectory then creates it if it is
                // missing and does nothing if it exists.
                if (dir.Length == 0) dir = defDir;
                Directory.CreateDirectory(dir);
                // The file name is fixed, so a repeat run into the same folder targets the same
                // path.
                string path = Path.Combine(dir, "daily_work_template.csv");
                DailyWasteTemplates.WriteDailyCsv(path);
                ed.WriteMessage("\n[HR3_DAILY] Wrote " + path +
                    " (unit of the BOQ item governs hour vs day; keep approved separate from reported).");
            }
            catch (System.Exception ex) { ed.WriteMessage("\n[HR3_DAILY] " + ex.Message); }
        }

        [CommandMethod("HR3_WASTE")]
        public void Hr3Waste()
        {
            var ed = Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            try
            {
                string defDir = SopDefaultDir();
                var roll = ed.GetString(new PromptStringOptions(
                    Lang.T("\nתיקייה לתבנית תעודות פינוי (CSV) <" + defDir + ">: ",
                           "\nFolder for waste CSV template <" + defDir + ">: ")) { AllowSpaces = true });
                if (roll.Status != PromptStatus.OK) return;
                string dir = roll.StringResult.Trim().Trim('"');
                // Same folder rule as HR3_DAILY: a blank reply means the drawing's default folder.
                if (dir.Length == 0) dir = defDir;
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "waste_template.csv");
                DailyWasteTemplates.WriteWasteCsv(path);
                ed.WriteMessage("\n[HR3_WASTE] Wrote " + path +
                    " (no m3↔ton without documented factor; no double certificates).");
            }
            catch (System.Exception ex) { ed.WriteMessage("\n[HR3_WASTE] " + ex.Message); }
        }

        [CommandMethod("HR3_TRLAYERS")]
        public void Hr3TrLayers()
        {
            var ed = Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            // Only prints the layer naming convention; no layer is created or changed.
            ed.WriteMessage("\n[HR3_TRLAYERS] SOP traffic-layer base: TR_Block_1403050 (geometry/traffic layers). " +
                "Sketch SOP layers: HR3_SOP_AXIS, HR3_SOP_DESIGN, HR3_SOP_SURVEY, HR3_SOP_ELEMENT. " +
                "CAD text style: Standard (English only).");
        }

        /// <summary>Shared read-only geometry helpers (centerline sampling).</summary>
        static System.Collections.Generic.List<SelteRio.V3.V2> SampleCurve(Autodesk.AutoCAD.DatabaseServices.Curve c, double ds = 0.25)
        {
            var r = new System.Collections.Generic.List<SelteRio.V3.V2>();
            // L is the full length of the curve, measured at its end parameter.
            double L = c.GetDistanceAtParameter(c.EndParam);
            // A polyline whose bulges are all near zero has only straight segments, so its
            // vertices are returned exactly instead of sampled. A closed one repeats its first
            // vertex at the end.
            if (c is Polyline pl && Enumerable.All(Enumerable.Range(0, pl.NumberOfVertices),
                i => System.Math.Abs(pl.GetBulgeAt(i)) < 1e-12))
            {
                for (int i = 0; i < pl.NumberOfVertices; i++) { var p = pl.GetPoint2dAt(i); r.Add(new SelteRio.V3.V2(p.X, p.Y)); }
                if (pl.Closed) r.Add(r[0]); return r;
            }
            // Otherwise the curve is sampled at n+1 evenly spaced distances, giving at least 3
            // points. For example, L=1.0 and ds=0.25 give n=4 and points at 0, 0.25, 0.5, 0.75 and
            // 1.0. Min(L, …) keeps the last distance from rounding past the end.
            int n = System.Math.Max(2, (int)System.Math.Ceiling(L / ds));
            for (int i = 0; i <= n; i++) { var p = c.GetPointAtDist(System.Math.Min(L, L * i / n)); r.Add(new SelteRio.V3.V2(p.X, p.Y)); }
            return r;
        }

        static System.Collections.Generic.List<SelteRio.V3.V2> EntityOutline(Autodesk.AutoCAD.DatabaseServices.Entity e)
        {
            // Curves are sampled every 0.1 units. Xline and Ray are infinite, so they fall through
            // to the extents rectangle instead.
            if (e is Autodesk.AutoCAD.DatabaseServices.Curve cur && !(e is Autodesk.AutoCAD.DatabaseServices.Xline) &&
                !(e is Autodesk.AutoCAD.DatabaseServices.Ray)) return SampleCurve(cur, 0.1);
            // block references / purely geometric entities: bounding rectangle
            var ex = e.GeometricExtents; var mn = ex.MinPoint; var mx = ex.MaxPoint;
            // Builds a closed rectangle of five points from the extents corners, starting at the
            // minimum corner, going counter-clockwise, and repeating the first point at the end.
            return new System.Collections.Generic.List<SelteRio.V3.V2>
            {
                new SelteRio.V3.V2(mn.X,mn.Y), new SelteRio.V3.V2(mx.X,mn.Y), new SelteRio.V3.V2(mx.X,mx.Y),
                new SelteRio.V3.V2(mn.X,mx.Y), new SelteRio.V3.V2(mn.X,mn.Y)
            };
        }

        // ---------------------------------------------------------------- drawing helpers

        static Autodesk.AutoCAD.DatabaseServices.Polyline PL(System.Collections.Generic.IList<SelteRio.V3.V2> pts, bool closed, Autodesk.AutoCAD.DatabaseServices.ObjectId lay)
        {
            // Vertices are added in order with zero bulge and zero widths, so curved input appears
            // only through its sample points.
            var p = new Autodesk.AutoCAD.DatabaseServices.Polyline { Closed = closed, LayerId = lay };
            int i = 0;
            foreach (var v in pts) p.AddVertexAt(i++, new Autodesk.AutoCAD.Geometry.Point2d(v.X, v.Y), 0, 0, 0);
            return p;
        }
        /// <summary>
        /// Appending to the block record and registering the entity with the transaction are both
        /// needed for the new object to persist when the transaction commits.
        /// </summary>
        static Autodesk.AutoCAD.DatabaseServices.ObjectId Add(Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr, Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Entity e)
        { var id = btr.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); return id; }
        static Autodesk.AutoCAD.DatabaseServices.MText MT(string s, SelteRio.V3.V2 at, double h, Autodesk.AutoCAD.DatabaseServices.ObjectId lay)
        {
            // Width 0 turns off wrapping, and the TopRight attachment puts the top-right corner of
            // the text at the given point.
            return new Autodesk.AutoCAD.DatabaseServices.MText
            { Contents = s, Location = new Autodesk.AutoCAD.Geometry.Point3d(at.X, at.Y, 0), TextHeight = h, LayerId = lay,
              Attachment = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.TopRight, Width = 0 };
        }
        static void Geo(Autodesk.AutoCAD.EditorInput.Editor ed, string s) { ed.WriteMessage("\n[ELTAVEX-GEO] " + s); }

        /// <summary>
        /// Formats with the provider IC; the default format gives two decimals, so 3.14159 becomes
        /// "3.14".
        /// </summary>
        internal static string D(double v, string f = "0.00") { return v.ToString(f, IC); }

        // ---------------------------------------------------------------- interactive pieces

        // HR3_SWEPT / HR3_DRIVE answers kept for the session: clearance (m), snapshot spacing (m, as
        // SweptOptions' own default) and the vehicle code.
        static double V3Clear = 0, V3Snap = 5;
        /// <summary>
        /// The remembered vehicle code, offered as the prompt default; PickVehicle updates it only
        /// after a successful lookup.
        /// </summary>
        static string V3Veh = "P";

        static SelteRio.V3.Vehicle PickVehicle(Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            var all = SelteRio.V3.VehicleLib.All();
            ed.WriteMessage(Lang.T("\n[ELTAVEX] ספריית רכבים:", "\n[ELTAVEX] Vehicle library:"));
            foreach (var x in all) ed.WriteMessage($"\n   {x.Code,-10} {x.NameHe}  L={D(x.Length,"0.00")} W={D(x.Width,"0.00")} {(x.Articulated?Lang.T("מפרקי","articulated"):"")}");
            var opt = new Autodesk.AutoCAD.EditorInput.PromptStringOptions(
                Lang.T("\nקוד רכב <"+V3Veh+">: ", "\nVehicle code <"+V3Veh+">: "));
            opt.AllowSpaces = false;
            // Cancelling returns null; a blank reply reuses the remembered code.
            var r = ed.GetString(opt); if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
            string code = string.IsNullOrWhiteSpace(r.StringResult) ? V3Veh : r.StringResult.Trim();
            var v = SelteRio.V3.VehicleLib.Get(code);
            // An unknown code returns null and leaves the remembered code unchanged.
            if (v == null) { ed.WriteMessage("\n"+Lang.T("[!] רכב "+code+" לא נמצא.","[!] Vehicle "+code+" not found.")); return null; }
            // Stores v.Code from the library rather than the typed text, so the remembered default
            // uses the library's spelling.
            V3Veh = v.Code; return v;
        }

        static System.Collections.Generic.List<System.Collections.Generic.IList<SelteRio.V3.V2>> PickObstacleCurves(
            Autodesk.AutoCAD.EditorInput.Editor ed, Autodesk.AutoCAD.DatabaseServices.Database db, string he, string en)
        {
            var outlines = new System.Collections.Generic.List<System.Collections.Generic.IList<SelteRio.V3.V2>>();
            var sOpt = new Autodesk.AutoCAD.EditorInput.PromptSelectionOptions { MessageForAdding = Lang.T(he, en), AllowDuplicates = false };
            // A cancelled selection returns an empty list rather than null, so callers can iterate
            // it directly.
            var sel = ed.GetSelection(sOpt); if (sel.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return outlines;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in sel.Value.GetObjectIds())
                {
                    // Each entity is converted on its own. One that fails to open or to give an
                    // outline, such as an entity without geometric extents, is skipped without a
                    // message.
                    try
                    {
                        var e = (Autodesk.AutoCAD.DatabaseServices.Entity)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                        outlines.Add(EntityOutline(e));
                    }
                    catch { }
                }
            }
            return outlines;
        }

        static void DrawSwept(Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                              Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr, SelteRio.V3.SweptResult r,
                              System.Collections.Generic.IList<SelteRio.V3.V2> path, string tag)
        {
            // Layers are fetched or created on every call with fixed colours, line weights and
            // linetypes; the layer setup itself is left to GetLayer.
            var env = GetLayer(db, tr, "HR3_SWEPT_ENVELOPE", 1, Autodesk.AutoCAD.DatabaseServices.LineWeight.LineWeight035, true, "Continuous");
            var cln = GetLayer(db, tr, "HR3_SWEPT_CLEARANCE", 30, Autodesk.AutoCAD.DatabaseServices.LineWeight.LineWeight018, true, "DASHED");
            var whl = GetLayer(db, tr, "HR3_SWEPT_WHEELS", 3, Autodesk.AutoCAD.DatabaseServices.LineWeight.ByLineWeightDefault, true, "Continuous");
            var bod = GetLayer(db, tr, "HR3_SWEPT_BODY", 8, Autodesk.AutoCAD.DatabaseServices.LineWeight.ByLineWeightDefault, true, "Continuous");
            var cfl = GetLayer(db, tr, "HR3_SWEPT_CONFLICT", 1, Autodesk.AutoCAD.DatabaseServices.LineWeight.LineWeight050, true, "Continuous");
            var pth = GetLayer(db, tr, "HR3_SWEPT_PATH", 2, Autodesk.AutoCAD.DatabaseServices.LineWeight.ByLineWeightDefault, true, "CENTER");
            var txt = GetLayer(db, tr, "HR3_TEXT", 7, Autodesk.AutoCAD.DatabaseServices.LineWeight.ByLineWeightDefault, true, "Continuous");
            // path
            Add(btr, tr, PL(path, false, pth));
            foreach (var band in r.Envelope)
            {
                var pl = PL(band, true, env);
                Add(btr, tr, pl);
                // Only the envelope bands are tagged through MarkData, with the tag prefixed by
                // SWEPT_ENV; the other swept geometry stays untagged.
                MarkData(db, tr, pl, V3Category, "SWEPT_ENV|" + tag);
            }
            foreach (var band in r.ClearanceEnvelope) Add(btr, tr, PL(band, true, cln));
            // Wheel tracks are drawn in this fixed order and only for keys present in r.Tracks,
            // each simplified with a 0.01 tolerance first.
            foreach (string w in new[] { "FL", "FR", "RL", "RR", "TL", "TR" })
                if (r.Tracks.ContainsKey(w)) Add(btr, tr, PL(SelteRio.V3.Geom.Simplify(r.Tracks[w], 0.01), false, whl));
            foreach (var snap in r.Snapshots) Add(btr, tr, PL(snap, true, bod));
            foreach (var cl in r.Collisions)
            {
                // Each conflict is a circle of radius 0.6 on the conflict layer. The colour is
                // overridden to 30 for clearance-only conflicts and to 1 for real contacts.
                var c = new Circle(new Autodesk.AutoCAD.Geometry.Point3d(cl.At.X, cl.At.Y, 0), Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, 0.6)
                { LayerId = cfl, ColorIndex = cl.ClearanceOnly ? 30 : 1 };
                Add(btr, tr, c);
            }
            // caption
            var last = path[path.Count - 1];
            var veh = r.Veh;
            // \\P is the MText paragraph break, so vehicle, source, status and the steering and
            // conflict figures appear on separate lines. The conflict counts split Collisions by
            // ClearanceOnly.
            string txtS = veh.Code + " - " + veh.NameHe + "\\P" +
                          Lang.T($"מקור: {veh.Source}\\Pסטטוס: {veh.Status}\\P",
                                 $"Source: {veh.Source}\\PStatus: {veh.Status}\\P") +
                          Lang.T($"נעילת היגוי {D(veh.MaxSteerDeg,"0.0")}° | היגוי מרבי {D(r.MaxSteerDeg,"0.0")}° | סטייה מרבית {D(r.MaxPathErr,"0.00")} מ'\\Pמגעים: {r.Collisions.Count(c => !c.ClearanceOnly)} | מרווח בלבד: {r.Collisions.Count(c => c.ClearanceOnly)}",
                                 $"Lock {D(veh.MaxSteerDeg,"0.0")}° | max steer {D(r.MaxSteerDeg,"0.0")}° | max deviation {D(r.MaxPathErr,"0.00")} m\\PConflicts: {r.Collisions.Count(c => !c.ClearanceOnly)} | clearance-only: {r.Collisions.Count(c => c.ClearanceOnly)}");
            // Text height scales with GlobalScale, giving 0.35 at a scale of 1.
            Add(btr, tr, MT(txtS, last + new SelteRio.V3.V2(0, -2.0), 0.35 * GlobalScale, txt));
        }
    }
}
