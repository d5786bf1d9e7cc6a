/*
 * Provides three AutoCAD commands built on a vehicle library and a swept-path engine. HR3_VEH
 * lists, inspects, edits or reloads vehicles. HR3_SWEPT samples a picked curve, runs the engine
 * with optional obstacles and draws the result in one transaction. HR3_DRIVE builds a path point
 * by point and re-runs and redraws the result after each change. The V3Clear clearance and V3Snap
 * snapshot settings are shared fields, so a clearance entered in HR3_SWEPT becomes the default for
 * later runs of both commands.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using System.Diagnostics;

namespace SelteRio
{
    public partial class MainApp : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        // ===================================================================
        // V3 SUITE COMMANDS
        // ===================================================================

        [Autodesk.AutoCAD.Runtime.CommandMethod("HR3_VEH")]
        public void V3Vehicles()
        {
            // The licence check runs before any prompt, so an unlicensed session gets no prompt at
            // all.
            if (!Licensing.Check()) return;
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                var kw = new PromptKeywordOptions(Lang.T("\nספריית רכבים [List=רשימה/Info=פרטים/Edit=עריכת JSON/Reload=טעינה] <List>: ", "\nVehicles [List/Info/Edit/Reload] <List>: "));
                foreach (var k in new[] { "List", "Info", "Edit", "Reload" }) kw.Keywords.Add(k);
                kw.Keywords.Default = "List"; kw.AllowNone = true;
                var r = Prompts.Kw(ed, kw);
                if (r.Status == PromptStatus.Cancel) return;
                // Pressing Enter returns a status other than OK and is treated as the List
                // default. Only Cancel aborts the command.
                string act = r.Status == PromptStatus.OK ? r.StringResult : "List";
                if (act == "Info")
                {
                    var v0 = PickVehicle(ed); if (v0 == null) return;
                    // Steady-state turning is evaluated at the vehicle's full steering lock, which
                    // gives its tightest radii for the printout.
                    var st0 = SelteRio.V3.SweptEngine.SteadyState(v0, v0.MaxSteerRad);
                    // For articulated vehicles the rear overhang shown is the tractor rear rather
                    // than RearOverhang, and the hitch and trailer dimensions are appended.
                    ed.WriteMessage($"\n{v0.Code} {v0.NameHe}\n  L={D(v0.Length, "0.00")} W={D(v0.Width, "0.00")} WB={D(v0.Wheelbase, "0.00")} FOH={D(v0.FrontOverhang, "0.00")} ROH={D(v0.Articulated ? v0.TractorRear : v0.RearOverhang, "0.00")}"
                        + (v0.Articulated ? $" hitch/kingpin={D(v0.KingpinOffset, "0.00")} WB2={D(v0.WB2, "0.00")} TrailerRear={D(v0.TrailerRear, "0.00")}" : "")
                        + $"\n  lock={D(v0.MaxSteerDeg, "0.0")}° rate={D(v0.SteerRateDegPerM, "0.00")}°/m  R(outer body)={D(st0.OuterFrontBody, "0.00")} R(outer wheel)={D(st0.OuterFrontWheel, "0.00")} R(inner rear wheel)={D(st0.InnerRearWheel, "0.00")}"
                        + $"\n  {Lang.T("מקור", "Source")}: {v0.Source}\n  {Lang.T("סטטוס", "Status")}: {v0.Status}");
                    Geo(ed, $"cmd=VEH code={v0.Code} lock={D(v0.MaxSteerDeg, "0.00")} Rbody={D(st0.OuterFrontBody, "0.000")} ok=1");
                    return;
                }
                if (act == "Edit")
                {
                    string path = SelteRio.V3.VehicleLib.UserFile;
                    if (!File.Exists(path))
                    {
                        // When no user file exists, it is seeded with one example vehicle cloned
                        // from the IL-T9 entry and renamed. Cloning leaves the library entry
                        // itself unchanged.
                        var tpl = SelteRio.V3.VehicleLib.Get("IL-T9").Clone();
                        tpl.Code = "MY-TRUCK"; tpl.NameHe = "רכב משתמש (דוגמה)"; tpl.Source = "משתמש"; tpl.Status = "הוגדר ע\"י המשתמש";
                        SelteRio.V3.VehicleLib.SaveUser(new List<SelteRio.V3.Vehicle> { tpl });
                    }
                    ed.WriteMessage(Lang.T($"\n[HRAM] קובץ רכבי המשתמש: {path}\n   ערוך ושמור, ואז HR3_VEH > Reload. גיבוי .bak נשמר בכל שמירה מהתוסף.",
                        $"\n[HRAM] User vehicle file: {path}"));
                    // If the editor cannot be launched, the error is swallowed. The path has
                    // already been printed, so the user can open the file by hand.
                    try { System.Diagnostics.Process.Start("notepad.exe", "\"" + path + "\""); } catch { }
                    return;
                }
                // Any keyword other than Info or Edit falls through to the listing here, including
                // Reload.
                var all = SelteRio.V3.VehicleLib.All();
                foreach (var v in all) ed.WriteMessage($"\n   {v.Code,-10} {v.NameHe} | L={D(v.Length, "0.00")} W={D(v.Width, "0.00")} lock={D(v.MaxSteerDeg, "0.0")}° | {v.Status}");
                // The ok flag is 1 only when at least 13 vehicles are loaded, so a library with 12
                // entries reports ok=0.
                Geo(ed, $"cmd=VEH n={all.Count} ok={(all.Count >= 13 ? 1 : 0)}");
            }
            catch (System.Exception e) { Log.Write(e, "HR3_VEH"); ed.WriteMessage("\n[!] HR3_VEH error: " + e.Message); }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("HR3_SWEPT")]
        public void V3Swept()
        {
            if (!Licensing.Check()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;
            try
            {
                var v = PickVehicle(ed); if (v == null) return;
                var pe = new PromptEntityOptions(Lang.T("\nבחר מסלול (פוליליין/קו/קשת/ספליין) - מסלול מרכז הסרן הקדמי (קדימה) / האחורי (רוורס): ",
                    "\nSelect path curve: "));
                pe.SetRejectMessage("\nCurve only."); pe.AddAllowedClass(typeof(Curve), false);
                var ent = Prompts.Ent(ed, pe);
                if (ent.Status != PromptStatus.OK) return;

                var ko = new PromptKeywordOptions(Lang.T("\nכיוון [Forward=קדימה/Reverse=רוורס] <Forward>: ", "\nDirection [Forward/Reverse] <Forward>: "));
                ko.Keywords.Add("Forward"); ko.Keywords.Add("Reverse"); ko.Keywords.Default = "Forward"; ko.AllowNone = true;
                var dir = Prompts.Kw(ed, ko);
                if (dir.Status == PromptStatus.Cancel) return;
                // Reverse is chosen only by an explicit keyword. Enter or Forward both drive
                // forward.
                bool rev = dir.Status == PromptStatus.OK && dir.StringResult == "Reverse";

                var pd = new PromptDoubleOptions(Lang.T("\nמרווח בטיחות (מ', 0=ללא) <" + D(V3Clear, "0.00") + ">: ", "\nClearance (m) <" + D(V3Clear, "0.00") + ">: "));
                pd.AllowNegative = false; pd.AllowNone = true; pd.DefaultValue = V3Clear; pd.UseDefaultValue = true;
                var dr = Prompts.Dbl(ed, pd);
                if (dr.Status == PromptStatus.Cancel) return;
                // An entered value overwrites the shared V3Clear field, so it persists as the
                // default for later runs. Enter keeps the previous value.
                if (dr.Status == PromptStatus.OK) V3Clear = dr.Value;

                var obs = PickObstacleCurves(ed, db, "\nבחר מכשולים/אבני שפה לבדיקת התנגשות (Enter = ללא): ",
                    "\nSelect obstacles/curbs (Enter = none): ");

                // The curve is sampled at 0.25 spacing inside a read-only open-close transaction,
                // which is closed before the engine runs.
                List<SelteRio.V3.V2> path;
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                    path = SampleCurve((Curve)tr.GetObject(ent.ObjectId, OpenMode.ForRead), 0.25);

                var res = SelteRio.V3.SweptEngine.Run(v, path, new SelteRio.V3.SweptOptions
                {
                    Reverse = rev, Clearance = V3Clear, SnapshotEvery = V3Snap
                }, obs);

                // All drawing goes into the current space in one transaction, so nothing is added
                // unless Commit is reached.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    DrawSwept(db, tr, ms, res, path, v.Code);
                    tr.Commit();
                }

                ed.WriteMessage("\n[HRAM] " + res.Summary());
                // Each step spent at lock is counted as 0.05 m of travel. For example, 40 steps
                // are reported as 2.0 m.
                if (res.StepsAtLock > 0)
                    ed.WriteMessage(Lang.T($"\n[!] ההגה בנעילה לאורך {D(res.StepsAtLock * 0.05, "0.0")} מ' - המסלול הדוק מיכולת הרכב (סטייה {D(res.MaxPathErr, "0.00")} מ').",
                        "\n[!] Steering at lock for " + D(res.StepsAtLock * 0.05, "0.0") + " m."));
                // Envelope loops are summed by absolute area, so each loop adds positively
                // whatever its winding direction.
                double env = res.Envelope.Sum(l => Math.Abs(SelteRio.V3.Geom.Area(l)));
                // Collisions are split by ClearanceOnly: hits count true body contacts, and soft
                // counts intrusions into the clearance margin only.
                Geo(ed, $"cmd=SWEPT veh={v.Code} rev={(rev ? 1 : 0)} len={D(res.Steps.Last().S, "0.00")} maxsteer={D(res.MaxSteerDeg, "0.00")} lock={D(v.MaxSteerDeg, "0.00")} dev={D(res.MaxPathErr, "0.000")} artic={D(res.MaxArticDeg, "0.0")} hits={res.Collisions.Count(c => !c.ClearanceOnly)} soft={res.Collisions.Count(c => c.ClearanceOnly)} env={D(env, "0.0")} loops={res.Envelope.Count} ok=1");
            }
            catch (System.Exception e) { Log.Write(e, "HR3_SWEPT"); ed.WriteMessage("\n[!] HR3_SWEPT error: " + e.Message); }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("HR3_DRIVE")]
        public void V3Drive()
        {
            if (!Licensing.Check()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor; var db = doc.Database;
            try
            {
                var v = PickVehicle(ed); if (v == null) return;
                // The first picked point is the front axle centre. The second point only sets the
                // initial heading, but it also becomes the second path vertex.
                var p1 = Prompts.Pt(ed, Lang.T("\nנקודת התחלה (מרכז הסרן הקדמי): ", "\nStart point (front axle centre): ")); if (p1.Status != PromptStatus.OK) return;
                var po2 = new PromptPointOptions(Lang.T("\nכיוון התחלתי: ", "\nInitial heading: "))
                { BasePoint = p1.Value, UseBasePoint = true };
                var p2 = Prompts.Pt(ed, po2); if (p2.Status != PromptStatus.OK) return;

                var pts = new List<SelteRio.V3.V2> { new SelteRio.V3.V2(p1.Value.X, p1.Value.Y), new SelteRio.V3.V2(p2.Value.X, p2.Value.Y) };
                bool rev = false;
                // We keep re-drawing in place by tracking committed entities and erasing them
                var drawn = new List<ObjectId>();
                SelteRio.V3.SweptResult last = null;

                void Redraw()
                {
                    // erase previous
                    using (var tr0 = db.TransactionManager.StartTransaction())
                    {
                        foreach (var id in drawn)
                        {
                            // Erasing each entity is tried on its own, and any failure is ignored
                            // so that one bad id cannot stop the redraw.
                            try { var e = tr0.GetObject(id, OpenMode.ForWrite); e.Erase(true); } catch { }
                        }
                        drawn.Clear();
                        var ms = (BlockTableRecord)tr0.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        // The raw clicked points are resampled at 0.25 spacing before the engine
                        // runs, the same spacing HR3_SWEPT uses. No obstacles are passed in.
                        var ppath = SelteRio.V3.Geom.Resample(pts, 0.25);
                        last = SelteRio.V3.SweptEngine.Run(v, ppath, new SelteRio.V3.SweptOptions { Reverse = rev, Clearance = V3Clear, SnapshotEvery = V3Snap }, null);
                        // DrawSwept gives back no ids, so new entities are found by comparing the
                        // current space contents before and after drawing.
                        var before = new HashSet<ObjectId>();
                        foreach (ObjectId id in ms) before.Add(id);
                        DrawSwept(db, tr0, ms, last, ppath, v.Code);
                        foreach (ObjectId id in ms) if (!before.Contains(id)) drawn.Add(id);
                        tr0.Commit();
                    }
                    // UpdateScreen runs after the commit, so the user sees the new geometry before
                    // the next prompt.
                    ed.UpdateScreen();
                    ed.WriteMessage("\n   " + last.Summary());
                }

                // The initial two-point path is drawn before the first prompt, so the user sees a
                // result at once.
                Redraw();

                while (true)
                {
                    var po3 = new PromptPointOptions(
                        Lang.T("\nנקודה הבאה [Undo=בטל/Reverse=רוורס/Done=סיום] <Done>: ", "\nNext point [Undo/Reverse/Done] <Done>: "))
                    {
                        BasePoint = new Autodesk.AutoCAD.Geometry.Point3d(pts.Last().X, pts.Last().Y, 0),
                        UseBasePoint = true,
                        AllowNone = true
                    };
                    po3.Keywords.Add("Undo"); po3.Keywords.Add("Reverse"); po3.Keywords.Add("Done");
                    var pn = Prompts.Pt(ed, po3);
                    if (pn.Status == PromptStatus.OK)
                    {
                        pts.Add(new SelteRio.V3.V2(pn.Value.X, pn.Value.Y));
                        Redraw();
                    }
                    else if (pn.Status == PromptStatus.Keyword && pn.StringResult == "Undo")
                    {
                        // Undo never removes the start or heading points. With only two points
                        // left it does nothing and skips the redraw.
                        if (pts.Count > 2) { pts.RemoveAt(pts.Count - 1); Redraw(); }
                    }
                    else if (pn.Status == PromptStatus.Keyword && pn.StringResult == "Reverse")
                    {
                        // Toggling direction keeps the same points and re-runs the whole path in
                        // the new mode.
                        rev = !rev;
                        ed.WriteMessage(rev ? Lang.T("\n   מצב רוורס (הסרן האחורי עוקב אחרי הנקודות)", "\n   Reverse mode") : Lang.T("\n   מצב קדימה", "\n   Forward mode"));
                        Redraw();
                    }
                    else break;
                }

                // At least one redraw has run by this point, so last is set. The ok flag is 1 only
                // if that redraw created entities.
                Geo(ed, $"cmd=DRIVE veh={v.Code} pts={pts.Count} len={D(last.Steps.Last().S, "0.00")} dev={D(last.MaxPathErr, "0.000")} ents={drawn.Count} ok={(drawn.Count > 0 ? 1 : 0)}");
            }
            catch (System.Exception e) { Log.Write(e, "HR3_DRIVE"); ed.WriteMessage("\n[!] HR3_DRIVE error: " + e.Message); }
        }

        /// <summary>
        /// Samples a curve at 0.25 spacing and treats the result as a closed polygon without a
        /// repeated closing vertex.
        /// </summary>
        static List<SelteRio.V3.V2> ClosedPoly(Curve c)
        {
            var pts = SampleCurve(c, 0.25);
            // A closed curve's sample ends on its start point. That duplicate is dropped only when
            // the two points are within 1e-6 and more than two points remain.
            if (pts.Count > 2 && (pts[0] - pts[pts.Count - 1]).Len < 1e-6) pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        /// <summary>
        /// Formats a stall as a pipe-separated record of its kind, number, first two polygon
        /// vertices and note. The polygon must therefore have at least two vertices.
        /// </summary>
        static string StallX(SelteRio.V3.Stall s) => $"STALL|{s.Kind}|{s.No}|{D(s.Poly[0].X, "0.####")},{D(s.Poly[0].Y, "0.####")}|{D(s.Poly[1].X, "0.####")},{D(s.Poly[1].Y, "0.####")}|{s.Note}";
    }
}
