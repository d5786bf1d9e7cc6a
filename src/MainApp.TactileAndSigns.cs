/*
 * Adds two drawing commands to the AutoCAD extension. The tactile command asks for a paving type
 * and a guide curve; for the warning type it also asks for the side to draw on. It then draws, in
 * one transaction, either rows of dome block references across a 0.6-wide band offset from the
 * curve, or rows of solid-filled rectangular bars on offset copies of the curve itself, and puts
 * them all in one new anonymous group. The sign command places a pole circle, inserts the named
 * sign block, adds a text label and groups the three. The last rotation is kept in LastAngle as
 * the default for the next placement.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.Runtime;

namespace SelteRio
{
    public partial class MainApp : IExtensionApplication
    {
        [CommandMethod("DDP_TACTILE_PRO")]
        public void DrawTactilePro()
        {
            // Nothing is prompted or drawn unless the licence check passes.
            if (!Licensing.Check()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; var ed = doc.Editor; var db = doc.Database;
            try
            {
                var opts = new Autodesk.AutoCAD.EditorInput.PromptKeywordOptions(Lang.T("\nבחר סוג סימון: ", "\nTactile type: "));
                opts.Keywords.Add("Warning"); opts.Keywords.Add("Guiding"); opts.Keywords.Default = "Warning";
                // Any result other than OK, such as Escape, ends the command before a transaction
                // is opened.
                var res = Prompts.Kw(ed, opts); if (res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                bool isWarning = res.StringResult == "Warning";
                var peo = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(Lang.T($"\nבחר {(isWarning ? "קו אבן שפה" : "ציר מסלול")} מנחה (Line, Arc, Polyline): ", $"\nSelect {(isWarning ? "curb line" : "path axis")} (Line, Arc, Polyline): "));
                peo.SetRejectMessage(Lang.T("\nנא לבחור ישות מסוג עקומה בלבד.", "\nPlease select a curve only."));
                peo.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Curve), false);
                var peres = Prompts.Ent(ed, peo); if (peres.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                // Origin is only a placeholder; the value is read only in the warning branch,
                // which always overwrites it first.
                Autodesk.AutoCAD.Geometry.Point3d depthDir = Autodesk.AutoCAD.Geometry.Point3d.Origin;
                if (isWarning)
                {
                    var ppo = new Autodesk.AutoCAD.EditorInput.PromptPointOptions(Lang.T("\nהצבע לכיוון עומק המשטח (פנימה למדרכה): ", "\nPick the depth direction (into the sidewalk): "));
                    var pres = Prompts.Pt(ed, ppo); if (pres.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                    depthDir = pres.Value;
                }
                // All sizes are in drawing units: a 0.035 dome, a 0.6 band, 0.06 dome spacing,
                // 0.07 bar-row spacing, and 0.28 by 0.035 bars with 0.02 gaps.
                double domeD = 0.035;
                double innerDiameter = 0.6, outerPitch = 0.07, innerPitch = 0.06;
                double barWidth = 0.035, barLength = 0.28, barGap = 0.02;
                using (var tr = db.TransactionManager.StartTransaction()) {
                    var space = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    var gDict = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)tr.GetObject(db.GroupDictionaryId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    var targetCurve = tr.GetObject(peres.ObjectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Curve;
                    // The constructor's string is the group description; SetAt with "*" makes the
                    // dictionary give the group an anonymous name, so repeated runs never collide.
                    var tactileGroup = new Autodesk.AutoCAD.DatabaseServices.Group($"TACTILE_{DateTime.Now.Ticks}", true);
                    gDict.SetAt("*", tactileGroup); tr.AddNewlyCreatedDBObject(tactileGroup, true);
                    Autodesk.AutoCAD.DatabaseServices.ObjectId tactileLayer = GetLayer(db, tr, "Elralia_Tactile_Geometric", 2, Autodesk.AutoCAD.DatabaseServices.LineWeight.LineWeight013, true, "Continuous");
                    ed.WriteMessage(Lang.T("\nמחשב פריסה גיאומטרית ריאליסטית, נא להמתין...", "\nComputing layout, please wait..."));
                    if (isWarning)
                    {
                        // If no lightweight polyline comes back, the return disposes the
                        // transaction without committing, so the group created above is rolled
                        // back and nothing is drawn.
                        using var lwpl = GetLightweightPolyline(targetCurve, tr);
                        if (lwpl == null) return;
                        var startPt = targetCurve.StartPoint; Autodesk.AutoCAD.Geometry.Vector3d tangent = targetCurve.GetFirstDerivative(targetCurve.StartParam);
                        // Rotating the start tangent (tx, ty) a quarter turn counter-clockwise to
                        // (-ty, tx) gives the left-hand normal at the start point.
                        var outward = new Autodesk.AutoCAD.Geometry.Vector3d(-tangent.Y, tangent.X, 0).GetNormal();
                        var toDepth = depthDir - startPt;
                        // A negative dot product means the picked depth point lies on the right of
                        // the curve, so the normal is flipped to point toward it.
                        if (toDepth.DotProduct(outward) < 0) outward = -outward;
                        // Offsetting by half the width puts the band's centreline half a width
                        // away from the picked curve, on the outward side. The dome rows are then
                        // spread across the band on both sides of that line.
                        using var innerBands = lwpl.GetOffsetCurves(innerDiameter / 2 * outward.DotProduct(new Autodesk.AutoCAD.Geometry.Vector3d(-tangent.Y, tangent.X, 0).GetNormal()));
                        foreach (var ibObj in innerBands) {
                            var ibCurve = ibObj as Autodesk.AutoCAD.DatabaseServices.Curve;
                            if (ibCurve == null) continue;
                            double len = ibCurve.GetDistanceAtParameter(ibCurve.EndParam);
                            // Column count comes from the band centreline length, for example a
                            // length of 1.0 gives floor(1.0 / 0.06) = 16 columns.
                            int numRows = (int)Math.Floor(innerDiameter / innerPitch); int numCols = (int)Math.Floor(len / innerPitch);
                            // The same dome definition serves every band, because the lookup
                            // returns an existing block with a matching name.
                            Autodesk.AutoCAD.DatabaseServices.ObjectId domeBlockId = GetOrCreateDomeBlock(db, tr, domeD, tactileLayer);
                            for (int r = 0; r < numRows; r++) {
                                // Row r sits at r * 0.06 - 0.3 + 0.03 from the band centreline, so
                                // row 0 is at -0.27 and each later row moves 0.06 further across.
                                double offsetDist = (r * innerPitch) - (innerDiameter / 2) + (innerPitch / 2);
                                using var rowCurves = ibCurve.GetOffsetCurves(offsetDist);
                                foreach (var rowObj in rowCurves) {
                                    var rowCurve = rowObj as Autodesk.AutoCAD.DatabaseServices.Curve;
                                    if (rowCurve == null) continue;
                                    double rowLen = rowCurve.GetDistanceAtParameter(rowCurve.EndParam);
                                    for (int c = 0; c < numCols; c++) {
                                        // Domes start half a pitch in (0.03, 0.09, 0.15 ...). Rows
                                        // on the inside of a bend are shorter than the centreline
                                        // used for numCols, so positions past a row's end are
                                        // skipped.
                                        double d = (c * innerPitch) + (innerPitch / 2); if (d > rowLen) continue;
                                        var side = new Autodesk.AutoCAD.DatabaseServices.BlockReference(rowCurve.GetPointAtDist(d), domeBlockId) { LayerId = tactileLayer };
                                        space.AppendEntity(side); tr.AddNewlyCreatedDBObject(side, true); tactileGroup.Append(side.ObjectId);
                                    }
                                    // Offset rows are never added to the database; they exist only
                                    // to place points, so they are disposed here.
                                    rowCurve.Dispose();
                                }
                            }
                            ibCurve.Dispose();
                        }
                    }
                    else
                    {
                        double curveLen = targetCurve.GetDistanceAtParameter(targetCurve.EndParam);
                        // Each bar takes a 0.28 length plus a 0.02 gap, so a curve of length 1.0
                        // fits floor(1.0 / 0.30) = 3 bars per row.
                        int numBarsPerRow = (int)Math.Floor(curveLen / (barLength + barGap));
                        // floor(0.6 / 0.07) gives 8 rows.
                        int numRows = (int)Math.Floor(innerDiameter / outerPitch);
                        for (int r = 0; r < numRows; r++) {
                            // Rows are offset directly from the picked curve: row 0 at -0.265,
                            // then 0.07 apart, so row 7 is at +0.225.
                            double offsetDist = (r * outerPitch) - (innerDiameter / 2) + (outerPitch / 2);
                            using var rowCurves = targetCurve.GetOffsetCurves(offsetDist);
                            foreach (var rowObj in rowCurves) {
                                var rowCurve = rowObj as Autodesk.AutoCAD.DatabaseServices.Curve;
                                if (rowCurve == null) continue;
                                double rowLen = rowCurve.GetDistanceAtParameter(rowCurve.EndParam);
                                for (int c = 0; c < numBarsPerRow; c++) {
                                    double startDist = c * (barLength + barGap);
                                    // A bar whose far end would pass the end of a shorter offset
                                    // row is skipped rather than cut off.
                                    if ((startDist + barLength) > rowLen) continue;
                                    Autodesk.AutoCAD.Geometry.Point3d p1 = rowCurve.GetPointAtDist(startDist);
                                    // The chord from the bar start to the point 0.28 further along
                                    // sets both the bar angle and its centre, so on a bend the bar
                                    // follows the chord.
                                    Autodesk.AutoCAD.Geometry.Vector3d dir = rowCurve.GetPointAtDist(startDist + barLength) - p1;
                                    // Measuring against the Z axis gives a counter-clockwise angle
                                    // in the range 0 to 2π.
                                    double ang = Autodesk.AutoCAD.Geometry.Vector3d.XAxis.GetAngleTo(dir, Autodesk.AutoCAD.Geometry.Vector3d.ZAxis);
                                    Autodesk.AutoCAD.Geometry.Point3d mid = p1 + dir / 2;
                                    var pl = CreateRect(barLength, barWidth, ang, Autodesk.AutoCAD.Geometry.Point3d.Origin, 0);
                                    // The rectangle is made with Origin as its reference point and
                                    // then shifted by the vector from the origin to the chord
                                    // midpoint.
                                    pl.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(mid.GetAsVector()));
                                    pl.LayerId = tactileLayer; pl.ColorIndex = 2; space.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true); tactileGroup.Append(pl.ObjectId);
                                    // The bar outline is added to the space before the hatch loop
                                    // is built, because the loop refers to the outline by its
                                    // ObjectId.
                                    var hatch = new Autodesk.AutoCAD.DatabaseServices.Hatch(); hatch.SetDatabaseDefaults(); hatch.ColorIndex = 2; hatch.LayerId = tactileLayer; space.AppendEntity(hatch); tr.AddNewlyCreatedDBObject(hatch, true);
                                    hatch.SetHatchPattern(Autodesk.AutoCAD.DatabaseServices.HatchPatternType.PreDefined, "SOLID");
                                    hatch.AppendLoop(Autodesk.AutoCAD.DatabaseServices.HatchLoopTypes.Outermost, new Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection { pl.ObjectId });
                                    hatch.EvaluateHatch(true); tactileGroup.Append(hatch.ObjectId);
                                }
                                rowCurve.Dispose();
                            }
                        }
                    }
                    // Committing only here means any exception above abandons the whole layout, so
                    // no partial paving or empty group is left behind.
                    tr.Commit();
                    ed.WriteMessage(Lang.T("\n[OK] הסימון הגיאומטרי הריאליסטי (רוחב 0.60מ') הושלם בהצלחה ואוחד לקבוצה.", "\n[OK] Tactile paving (0.60 m wide) created and grouped."));
                }
            } catch(Autodesk.AutoCAD.Runtime.Exception ex) { ed.WriteMessage(Lang.T($"\n[!] שגיאה בייצור גיאומטרי (ייתכן והקו המנחה מורכב מדי): {ex.Message}", $"\n[!] Geometry error (guide curve may be too complex): {ex.Message}")); }
            catch (System.Exception ex) { Log.Write(ex); ed.WriteMessage(Lang.T("\n[!] שגיאה כללית בשרטוט משטח התראה.", "\n[!] Error creating tactile paving.")); }
        }
        /// <summary>
        /// Returns the id of a block holding a solid dome centred on the origin. Each reference
        /// inserted at a point therefore puts a dome centred there.
        /// </summary>
        private Autodesk.AutoCAD.DatabaseServices.ObjectId GetOrCreateDomeBlock(Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr, double diameter, Autodesk.AutoCAD.DatabaseServices.ObjectId layer)
        {
            // The table is opened for write even when the block already exists, because the same
            // open is used for Add below.
            var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
            // The block name includes the diameter to three decimals, for example
            // "Elralia_Tactile_Dome_0.035". A later run with the same diameter reuses the existing
            // definition.
            string name = $"Elralia_Tactile_Dome_{diameter:F3}";
            if (bt.Has(name)) return bt[name];
            var btr = new Autodesk.AutoCAD.DatabaseServices.BlockTableRecord { Name = name };
            var id = bt.Add(btr); tr.AddNewlyCreatedDBObject(btr, true);
            var c = new Autodesk.AutoCAD.DatabaseServices.Circle { Center = Autodesk.AutoCAD.Geometry.Point3d.Origin, Radius = diameter / 2.0, LayerId = layer, ColorIndex = 2 };
            btr.AppendEntity(c); tr.AddNewlyCreatedDBObject(c, true);
            var h = new Autodesk.AutoCAD.DatabaseServices.Hatch(); h.SetDatabaseDefaults(); h.ColorIndex = 2; h.LayerId = layer; btr.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);
            h.SetHatchPattern(Autodesk.AutoCAD.DatabaseServices.HatchPatternType.PreDefined, "SOLID");
            // The solid fill is bound to the circle by id, so the circle must already be appended
            // to the block record.
            h.AppendLoop(Autodesk.AutoCAD.DatabaseServices.HatchLoopTypes.Outermost, new Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection { c.ObjectId });
            h.EvaluateHatch(true);
            return id;
        }
        [CommandMethod("DDP_SIGN_ADD")]
        public void AddTrafficSignAndPoleDynamic()
        {
            if (!Licensing.Check()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; var ed = doc.Editor; var db = doc.Database;
            try
            {
                var pso = new Autodesk.AutoCAD.EditorInput.PromptStringOptions(Lang.T("\nהזן את מספר התמרור (למשל 301): ", "\nSign number (e.g. 301): "));
                var psr = ed.GetString(pso); if (psr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                // A null reply becomes an empty string, and surrounding spaces are trimmed before
                // the empty check and the block lookup.
                string signName = (psr.StringResult ?? "").Trim();
                if (signName.Length == 0) { ed.WriteMessage(Lang.T("\n[!] לא הוזן מספר תמרור - הפעולה בוטלה.", "\n[!] No sign number - cancelled.")); return; }
                // Negative and zero scales are refused at the prompt, and 1.0 is offered as the
                // default.
                var pdo = new Autodesk.AutoCAD.EditorInput.PromptDoubleOptions(Lang.T("\nקנה מידה לתמרור (הגדלה/הקטנה): ", "\nSign scale: ")) { AllowNegative = false, AllowZero = false, DefaultValue = 1.0 };
                var pdr = Prompts.Dbl(ed, pdo); if (pdr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                double signScale = pdr.Value;
                var ppo = new Autodesk.AutoCAD.EditorInput.PromptPointOptions(Lang.T($"\nבחר נקודה להצבת עמוד ותמרור '{signName}': ", $"\nPole location for sign '{signName}': "));
                var ppr = Prompts.Pt(ed, ppo); if (ppr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
                // With AllowNone, pressing Enter gives a non-OK status and leads to the manual
                // angle prompt. Escape leads there too, because only OK selects the curb branch.
                var peo = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(Lang.T("\nבחר אבן שפה ליישור אוטומטי של 90 מעלות לכביש (או אנטר לבחירה ידנית): ", "\nSelect curb to auto-align at 90° (or Enter for manual angle): ")) { AllowNone = true };
                peo.SetRejectMessage(Lang.T("\nסוג ישות לא מתאים.", "\nWrong object type.")); peo.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Curve), false);
                // The rotation starts from the previous placement's angle and is kept if no other
                // angle is found.
                var peres = Prompts.Ent(ed, peo); double angle = LastAngle;
                using (var tr = db.TransactionManager.StartTransaction()) {
                    var space = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    var gDict = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)tr.GetObject(db.GroupDictionaryId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    var group = new Autodesk.AutoCAD.DatabaseServices.Group("*", true); gDict.SetAt("*", group); tr.AddNewlyCreatedDBObject(group, true);
                    Autodesk.AutoCAD.DatabaseServices.ObjectId drawingLayer = GetLayer(db, tr, "Elralia_Signs", 7, Autodesk.AutoCAD.DatabaseServices.LineWeight.ByLineWeightDefault, true, "Continuous");
                    Autodesk.AutoCAD.DatabaseServices.ObjectId poleLayer = GetLayer(db, tr, "Elralia_Poles", 7, Autodesk.AutoCAD.DatabaseServices.LineWeight.ByLineWeightDefault, true, "Continuous");
                    if (peres.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK) {
                        var curve = tr.GetObject(peres.ObjectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Curve;
                        // The rotation is the curb tangent at the point nearest the pole plus 90°,
                        // so a curb running along +X gives π/2. If any of these curve calls
                        // throws, the rotation falls back to 0.
                        if (curve != null) { try { double param = curve.GetParameterAtPoint(curve.GetClosestPointTo(ppr.Value, false)); Autodesk.AutoCAD.Geometry.Vector3d tan = curve.GetFirstDerivative(param).GetNormal(); angle = Autodesk.AutoCAD.Geometry.Vector3d.XAxis.GetAngleTo(tan, Autodesk.AutoCAD.Geometry.Vector3d.ZAxis) + (Math.PI / 2); } catch { angle = 0; } }
                    } else {
                        var pao = new Autodesk.AutoCAD.EditorInput.PromptAngleOptions(Lang.T("\nזווית הסיבוב: ", "\nRotation angle: ")) { BasePoint = ppr.Value, UseBasePoint = true, DefaultValue = LastAngle, UseDefaultValue = true };
                        // If the angle prompt is not answered with OK, the previous angle stays in
                        // effect.
                        var par = Prompts.Ang(ed, pao); if (par.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK) angle = par.Value;
                    }
                    // The chosen angle is stored for the next placement's default.
                    LastAngle = angle;
                    double poleRadius = 0.05 * GlobalScale;
                    // The pole radius and its Thickness, the extrusion height, both scale with
                    // GlobalScale.
                    var poleCircle = new Autodesk.AutoCAD.DatabaseServices.Circle { Center = ppr.Value, Radius = poleRadius, ColorIndex = 7, LayerId = poleLayer, Thickness = 0.05 * GlobalScale };
                    space.AppendEntity(poleCircle); tr.AddNewlyCreatedDBObject(poleCircle, true); group.Append(poleCircle.ObjectId);
                    Autodesk.AutoCAD.DatabaseServices.ObjectId blockId = GetOrImportBlock(db, signName);
                    // When the sign block is missing, the transaction is still committed, so the
                    // pole circle and its group remain in the drawing without a sign.
                    if (blockId == Autodesk.AutoCAD.DatabaseServices.ObjectId.Null) { ed.WriteMessage(Lang.T($"\n[!] התמרור '{signName}' לא נמצא בקובץ הבלוקים.", $"\n[!] Sign '{signName}' was not found in the blocks drawing.")); tr.Commit(); return; }
                    var br = new Autodesk.AutoCAD.DatabaseServices.BlockReference(ppr.Value, blockId) { Rotation = angle, LayerId = drawingLayer, ScaleFactors = new Autodesk.AutoCAD.Geometry.Scale3d(signScale) };
                    space.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true); group.Append(br.ObjectId);
                    MarkData(db, tr, br, "TrafficSignBlock", signName);
                    // The extents belong to the inserted reference, so bmW is the X width after
                    // the sign's scale and rotation.
                    var e = br.GeometricExtents; double bmW = e.MaxPoint.X - e.MinPoint.X;
                    // Each character is estimated at 0.8 units wide, and the height is chosen so
                    // the label spans about the block width. For example, "301" gives 2.4, and a
                    // 1.2-wide block gives a height of 0.5.
                    double estTW = signName.Length * 0.8; if (estTW == 0) estTW = 1; double adjH = bmW / estTW;
                    // The label direction is the sign rotation minus 90°. For a rotation of π/2
                    // this is (1, 0).
                    Autodesk.AutoCAD.Geometry.Vector3d norm = new Autodesk.AutoCAD.Geometry.Vector3d(Math.Cos(angle - (Math.PI / 2)), Math.Sin(angle - (Math.PI / 2)), 0);
                    // Top-centre justification uses AlignmentPoint rather than Position, which
                    // AdjustAlignment sets from it once the text is appended. The label sits 0.8
                    // block widths from the pole along that vector.
                    var dt = new Autodesk.AutoCAD.DatabaseServices.DBText { TextString = signName, Height = adjH, Justify = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.TopCenter, AlignmentPoint = ppr.Value + norm * (bmW * 0.8), ColorIndex = 3, LayerId = drawingLayer, Rotation = angle };
                    space.AppendEntity(dt); tr.AddNewlyCreatedDBObject(dt, true); dt.AdjustAlignment(db); group.Append(dt.ObjectId);
                    // The pole, sign and label are committed together.
                    tr.Commit(); ed.WriteMessage(Lang.T($"\n[OK] עמוד ותמרור '{signName}' הוצבו בהצלחה דינמית.", $"\n[OK] Pole and sign '{signName}' placed."));
                }
            } catch(System.Exception ex) { Log.Write(ex); ed.WriteMessage(Lang.T("\n[!] שגיאה בהצבת עמוד ותמרור.", "\n[!] Error placing pole and sign.")); }
        }
    }
}
