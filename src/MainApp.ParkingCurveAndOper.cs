/*
 * Adds three AutoCAD commands to the partial MainApp class. The first lays out a row of stalls
 * spaced evenly along a picked curve, on the side of a picked point. The second asks for a
 * service-vehicle type and its surroundings, then passes the resulting stall size to an
 * interactive click-to-place loop. The third rewrites the text of one stall number. Each stall is
 * a rectangle from CreateRect, a solid hatch bounded by it and a number text, all put in one
 * group, with the rectangle tagged through MarkData. Numbering reads and advances the shared
 * LastNumber, so stalls from later commands carry on the count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Group = Autodesk.AutoCAD.DatabaseServices.Group;

namespace SelteRio
{
    public partial class MainApp : IExtensionApplication
    {
        /// <summary>
        /// Places as many whole stall units as fit along the curve's length, centring the run so
        /// the leftover length is split between both ends.
        /// </summary>
        [CommandMethod("DDP_PARK_CURVE")]
        public void DrawParkOnCurve()
        {
            if (!Licensing.Check()) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed  = doc.Editor;
            var db  = doc.Database;

            try
            {
                double sW, wL;
                // Each unit along the curve is as wide as the two values from GetParkingDimensions
                // added together, for the current LevelOfService and AisleWidth.
                GetParkingDimensions(LevelOfService, AisleWidth, out sW, out wL);
                double unitW = sW + wL;
                // Depth is fixed here and does not depend on the values returned above.
                double stallLen = 5.0;

                var peOpt = new PromptEntityOptions(
                    Lang.T("\nבחר קו מנחה (אבן שפה - ישר או עקום) לפריסת חניות: ",
                           "\nSelect guide curve (curb line, straight or curved): ")) { AllowNone = false };
                peOpt.SetRejectMessage(Lang.T(
                    "\nנא לבחור ישות עקומה (Polyline, Arc, Line, Spline).",
                    "\nPlease select a curve (Polyline, Arc, Line, Spline)."));
                peOpt.AddAllowedClass(typeof(Curve), false);
                var pe = Prompts.Ent(ed, peOpt);
                if (pe.Status != PromptStatus.OK) return;

                var pp = new PromptPointOptions(
                    Lang.T("\nהקלק לכיוון המגרש (פנימה, כדי לקבוע לאיזה צד לשרטט): ",
                           "\nPick a point on the side where stalls should be drawn: "));
                var ppRes = Prompts.Pt(ed, pp);
                if (ppRes.Status != PromptStatus.OK) return;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var cs = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                    var curve = tr.GetObject(pe.ObjectId, OpenMode.ForRead) as Curve;

                    // Distance at the end parameter is the full arc length of the curve, so the
                    // stalls follow its actual shape, not the chord.
                    double totalLen = curve.GetDistanceAtParameter(curve.EndParam);
                    // Worked example: a 27 m curve with 5 m units gives count 5, and startOffset
                    // is then (27 - 25) / 2 = 1 m at each end.
                    int count = (int)Math.Floor(totalLen / unitW);
                    if (count <= 0)
                    {
                        ed.WriteMessage(Lang.T("\n[!] הקו קצר מדי לחניה תקנית אחת אפילו.",
                                               "\n[!] Curve is too short for one standard stall."));
                        return;
                    }
                    // Any curve shorter than one unit has already returned above, so startOffset
                    // is never negative here.
                    double startOffset = (totalLen - (count * unitW)) / 2.0;

                    var privLayer = GetLayer(db, tr, "Elralia_Private", 7, LineWeight.LineWeight030, true, "Continuous");
                    var numLayer = GetLayer(db, tr, "Elralia_Numbers", 2, LineWeight.ByLineWeightDefault, true, "Continuous");
                    int locNum = LastNumber;

                    for (int i = 0; i < count; i++)
                    {
                        // With the numbers above, the unit midpoints fall at 3.5, 8.5, 13.5, 18.5
                        // and 23.5 m along the curve.
                        double midDist = startOffset + i * unitW + (unitW / 2.0);
                        var p = curve.GetPointAtDist(midDist);
                        // The derivative is taken at the parameter of the midpoint itself, so each
                        // stall is squared to the local direction of a curved guide.
                        var deriv = curve.GetFirstDerivative(curve.GetParameterAtPoint(p));
                        var tangent = deriv.GetNormal();

                        // Turns the tangent 90° to the left. The next lines flip it when it points
                        // away from the picked point, so the side is decided for each stall on its
                        // own.
                        var stallNormal = new Vector3d(-tangent.Y, tangent.X, 0).GetNormal();
                        var sideVec = (ppRes.Value - p).GetNormal();
                        if (stallNormal.DotProduct(sideVec) < 0) stallNormal = -stallNormal;

                        // GetAngleTo about the Z axis already yields the full angle, 0 to 2π.
                        double angle = Vector3d.XAxis.GetAngleTo(tangent, Vector3d.ZAxis);

                        // Half a unit back along the tangent from the midpoint. This is where the
                        // rectangle's origin lands after it is moved, so its width runs from there
                        // along the tangent through p.
                        var rectCenter = p - (tangent * (unitW / 2.0));

                        // The first argument is the group's description, made distinct with the
                        // current ticks and the loop index; true makes the group selectable.
                        var group = new Group($"PARK_CURVE_{DateTime.Now.Ticks}_{i}", true);
                        dict.SetAt("*", group);
                        tr.AddNewlyCreatedDBObject(group, true);

                        var border = CreateRect(unitW, stallLen, 0, Point3d.Origin, 0);
                        // The rectangle is built at the world origin, rotated there and only then
                        // moved. Moving it first would make the rotation swing it around the world
                        // origin.
                        border.TransformBy(Matrix3d.Rotation(angle, Vector3d.ZAxis, Point3d.Origin));
                        border.TransformBy(Matrix3d.Displacement(rectCenter.GetAsVector()));

                        // The rotated Y axis, which is the direction the rectangle's depth points
                        // after rotation. If it faces away from the chosen side, a 180° turn about
                        // p keeps the same stretch of curve but puts the depth on the other side.
                        var localDepth = new Vector3d(-Math.Sin(angle), Math.Cos(angle), 0);
                        if (stallNormal.DotProduct(localDepth) < 0) border.TransformBy(Matrix3d.Rotation(Math.PI, Vector3d.ZAxis, p));

                        border.LayerId = privLayer;
                        border.ColorIndex = 7;
                        border.ConstantWidth = 0.1 * GlobalScale;

                        cs.AppendEntity(border);
                        tr.AddNewlyCreatedDBObject(border, true);
                        group.Append(border.ObjectId);

                        // The hatch is added to the space and the transaction before its loop is
                        // set, because the loop refers to the border by its ObjectId.
                        var solid = new Hatch();
                        solid.SetDatabaseDefaults();
                        solid.ColorIndex = 251; solid.LayerId = privLayer;
                        cs.AppendEntity(solid);
                        tr.AddNewlyCreatedDBObject(solid, true);
                        solid.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                        solid.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { border.ObjectId });
                        solid.EvaluateHatch(true);
                        group.Append(solid.ObjectId);

                        // The number sits half a stall depth in from the curve midpoint on the
                        // chosen side, and it is rotated to follow the tangent.
                        var textPoint = p + (stallNormal * (stallLen / 2.0));
                        var text = new DBText { TextString = locNum.ToString(), Height = LastTextHeight * GlobalScale, Justify = AttachmentPoint.MiddleCenter, AlignmentPoint = textPoint, Rotation = angle, LayerId = numLayer, ColorIndex = 2 };
                        cs.AppendEntity(text);
                        tr.AddNewlyCreatedDBObject(text, true);
                        group.Append(text.ObjectId);

                        MarkData(db, tr, border, "Private", "");
                        locNum++;
                    }
                    // The shared counter is written back only after all stalls are built. If an
                    // exception occurs, the transaction is disposed without Commit and the counter
                    // keeps its old value.
                    LastNumber = locNum;
                    tr.Commit();
                    ed.WriteMessage(Lang.T($"\n[OK] {count} חניות נפרסו בהצלחה לאורך העקומה.", $"\n[OK] {count} stalls placed along the curve."));
                }
            }
            catch (System.Exception ex) { ed.WriteMessage(Lang.T($"\n[!] שגיאה בפריסת חניות על עקומה: {ex.Message}", $"\n[!] Error placing stalls on curve: {ex.Message}")); }
        }

        /// <summary>
        /// Maps vehicle type to a band width and length. The stall environment widens the band by
        /// 0.5 m per step: Free 0, Column 1, Walls 2.
        /// </summary>
        [CommandMethod("DDP_OPER")]
        public void DrawParkOper()
        {
            if (!Licensing.Check()) return;
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                var pk = new PromptKeywordOptions(Lang.T("\nסוג רכב תפעולי: ", "\nService vehicle type: "));
                pk.Keywords.Add("Light");
                pk.Keywords.Add("Medium");
                pk.Keywords.Add("Heavy");
                pk.Keywords.Add("Articulated");
                pk.Keywords.Add("Bus");
                pk.Keywords.Default = "Heavy";
                var rk = Prompts.Kw(ed, pk);
                if (rk.Status != PromptStatus.OK) return;

                var pe = new PromptKeywordOptions(Lang.T("\nסביבת החניה: ", "\nStall environment: "));
                pe.Keywords.Add("Free");
                pe.Keywords.Add("Column");
                pe.Keywords.Add("Walls");
                pe.Keywords.Default = "Free";
                var re = Prompts.Kw(ed, pe);
                if (re.Status != PromptStatus.OK) return;

                int env = re.StringResult == "Walls" ? 2 : (re.StringResult == "Column" ? 1 : 0);
                // These starting values equal the Heavy case. Because the prompt only accepts the
                // five listed keywords, the switch always sets both values.
                double band = 4.0, length = 12.0;

                switch (rk.StringResult)
                {
                    case "Light": band = 3.5; length = 8.0; break;
                    case "Medium": band = 3.8; length = 10.0; break;
                    case "Heavy": band = 4.0; length = 12.0; break;
                    case "Articulated": band = 4.5; length = 18.0; break;
                    case "Bus": band = 4.0; length = 15.0; break;
                }
                // Example: Heavy with Walls gives a width of 4.0 + 2 × 0.5 = 5.0 m and a length of
                // 12 m. One width means each click places a single stall.
                ContinuousLoop("Oper", new double[] { band + (env * 0.5) }, length, 251);
            }
            catch (System.Exception ex) { Log.Write(ex); }
        }

        /// <summary>
        /// Repeats point prompts until Enter or Esc. Each picked point places one stall per entry
        /// in widths, side by side along the direction of LastAngle, and each placement is
        /// committed in its own transaction.
        /// </summary>
        private void ContinuousLoop(string type, double[] widths, double length, int hatchColor)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            // Read starting number from user before entering the placement loop
            var pnOpt = new PromptIntegerOptions(
                Lang.T("\nמספר חניה התחלתי: ", "\nStarting stall number: "))
            { DefaultValue = LastNumber };
            var pn = Prompts.Int(ed, pnOpt);
            // If the prompt is cancelled, numbering continues from the existing LastNumber.
            if (pn.Status == PromptStatus.OK) LastNumber = pn.Value;

            // End point of the last placement, used as the base for the Gap option; it stays null
            // until the first stall is placed.
            Point3d? currentVertex = null;
            // Holds one collection of created ids per placement, so Undo removes a whole placement
            // at once.
            var placedStalls = new List<ObjectIdCollection>();

            while (true)
            {
                var ppOpt = new PromptPointOptions(Lang.T("\nמקם חניה ב-[OSNAP], [A] לזווית, [G] לרווח (Gap), [U] למחיקת אחרונה, או ESC ליציאה: ", "\nPlace stall (OSNAP), [A]ngle, [G]ap, [U]ndo last, Enter/Esc to finish: "));
                ppOpt.AppendKeywordsToMessage = false; ppOpt.Keywords.Add("Angle"); ppOpt.Keywords.Add("Gap"); ppOpt.Keywords.Add("Undo"); ppOpt.AllowNone = true;
                var ppRes = Prompts.Pt(ed, ppOpt);

                Point3d currentPt;

                if (ppRes.Status == PromptStatus.Keyword && ppRes.StringResult == "Angle")
                {
                    var paOpt = new PromptAngleOptions(Lang.T("\nבחר זווית: ", "\nAngle: ")) { UseDefaultValue = true, DefaultValue = MainApp.LastAngle };
                    var paRes = Prompts.Ang(ed, paOpt);
                    if (paRes.Status == PromptStatus.OK) MainApp.LastAngle = paRes.Value;
                    // The new angle only changes later placements; stalls already drawn are left
                    // as they are.
                    continue;
                }
                else if (ppRes.Status == PromptStatus.Keyword && ppRes.StringResult == "Gap")
                {
                    if (currentVertex == null) { ed.WriteMessage(Lang.T("\n[!] שגיאה: לא הונח תא קודם.", "\n[!] No previous stall placed yet.")); continue; }
                    var pdOpt = new PromptDoubleOptions(Lang.T("\nהזן רווח במטרים: ", "\nGap in meters: "));
                    var pdRes = Prompts.Dbl(ed, pdOpt);
                    if (pdRes.Status != PromptStatus.OK) continue;
                    // Example: the previous run ended at (10,0), the angle is 0 and the gap is 2,
                    // so the next placement starts at (12,0).
                    currentPt = currentVertex.Value + (new Vector3d(Math.Cos(MainApp.LastAngle), Math.Sin(MainApp.LastAngle), 0) * pdRes.Value);
                }
                else if (ppRes.Status == PromptStatus.Keyword && ppRes.StringResult == "Undo")
                {
                    if (placedStalls.Count > 0)
                    {
                        using (var tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId id in placedStalls.Last())
                            {
                                // Each id is erased on its own, so one failure is logged and the
                                // rest of that placement is still erased.
                                try { var obj = tr.GetObject(id, OpenMode.ForWrite); obj.Erase(true); } catch (System.Exception ex) { Log.Write(ex); }
                            }
                            tr.Commit();
                        }
                        placedStalls.RemoveAt(placedStalls.Count - 1);
                        // One placement used one number per width, so the counter steps back by
                        // that count.
                        MainApp.LastNumber -= widths.Length;
                        ed.WriteMessage(Lang.T($"\n[ELTAVEX] מבוטל. ממשיך ממספר {MainApp.LastNumber}.", $"\n[ELTAVEX] Undone. Continuing from number {MainApp.LastNumber}."));
                    }
                    else { ed.WriteMessage(Lang.T("\n[ELTAVEX] אין חניות לבטל.", "\n[ELTAVEX] Nothing to undo.")); }
                    continue;
                }
                else if (ppRes.Status == PromptStatus.OK) { currentPt = ppRes.Value; }
                else break;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        var cs = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        var dict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);

                        // dir runs along the stall width; normal is dir turned 90°
                        // counter-clockwise and gives the depth direction.
                        var dir = new Vector3d(Math.Cos(MainApp.LastAngle), Math.Sin(MainApp.LastAngle), 0);
                        var normal = new Vector3d(-Math.Sin(MainApp.LastAngle), Math.Cos(MainApp.LastAngle), 0);
                        var stallIds = new ObjectIdCollection();

                        foreach (var W in widths)
                        {
                            var group = new Group("*", true);
                            dict.SetAt("*", group);
                            tr.AddNewlyCreatedDBObject(group, true);

                            var border = CreateRect(W, length, MainApp.LastAngle, currentPt, 0);
                            // Layer name follows the stall type, for example Elralia_Oper for
                            // service stalls.
                            border.LayerId = GetLayer(db, tr, "Elralia_" + type, 7, LineWeight.LineWeight030, true, "Continuous");
                            border.ColorIndex = 7;
                            border.ConstantWidth = 0.1 * GlobalScale;

                            cs.AppendEntity(border);
                            tr.AddNewlyCreatedDBObject(border, true);
                            stallIds.Add(border.ObjectId);
                            group.Append(border.ObjectId);

                            var solid = new Hatch(); solid.SetDatabaseDefaults(); solid.ColorIndex = hatchColor;
                            cs.AppendEntity(solid); tr.AddNewlyCreatedDBObject(solid, true);
                            solid.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                            var ids = new ObjectIdCollection { border.ObjectId }; solid.AppendLoop(HatchLoopTypes.Outermost, ids);
                            solid.EvaluateHatch(true);
                            stallIds.Add(solid.ObjectId); group.Append(solid.ObjectId);

                            // Half the width along dir and half the length along normal from the
                            // corner, which puts the number in the middle of the stall.
                            var textPoint = currentPt + (dir * (W / 2.0)) + (normal * (length / 2.0));
                            var text = new DBText { TextString = LastNumber.ToString(), Height = LastTextHeight * GlobalScale, Justify = AttachmentPoint.MiddleCenter, AlignmentPoint = textPoint, Rotation = MainApp.LastAngle, LayerId = GetLayer(db, tr, "Elralia_Numbers", 2, LineWeight.ByLineWeightDefault, true, "Continuous"), ColorIndex = 2 };
                            cs.AppendEntity(text); tr.AddNewlyCreatedDBObject(text, true);
                            stallIds.Add(text.ObjectId); group.Append(text.ObjectId);

                            MarkData(db, tr, border, type, "");
                            // Moves the start to the far edge of this stall so the next width in
                            // the array butts against it.
                            currentPt = currentPt + (dir * W);
                            MainApp.LastNumber++;
                        }
                        placedStalls.Add(stallIds);
                        // Stored only after every width has been placed, so the next Gap measures
                        // from the end of this whole run.
                        currentVertex = currentPt;
                    }
                    catch (System.Exception ex) { Log.Write(ex); }
                    // Commit also runs after a caught exception, so entities added before the
                    // failure stay in the drawing.
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Replaces the text of one picked stall number with any string the user types.
        /// </summary>
        [CommandMethod("DDP_EDIT_NUM")]
        public void EditParkingNumber()
        {
            if (!Licensing.Check()) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            try
            {
                var peOpt = new PromptEntityOptions(Lang.T("\nבחר את מספר החניה שברצונך לערוך: ", "\nSelect the stall number to edit: "));
                peOpt.SetRejectMessage(Lang.T("\nנא לבחור טקסט בלבד.", "\nPlease select text only."));
                // An exact class match is required, so only DBText or MText objects themselves can
                // be picked.
                peOpt.AddAllowedClass(typeof(DBText), true);
                peOpt.AddAllowedClass(typeof(MText), true);
                var pe = Prompts.Ent(ed, peOpt);
                if (pe.Status != PromptStatus.OK) return;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Opened for write straight away so the same object can be changed after the
                    // prompt without opening it again.
                    var ent = tr.GetObject(pe.ObjectId, OpenMode.ForWrite) as Entity;
                    string currentVal = "";
                    if (ent is DBText dbt) currentVal = dbt.TextString;
                    else if (ent is MText mt) currentVal = mt.Contents;

                    var psOpt = new PromptStringOptions(Lang.T($"\nהזן מספר חדש (נוכחי: {currentVal}): ", $"\nNew number (current: {currentVal}): ")) { AllowSpaces = true };
                    var psRes = ed.GetString(psOpt);
                    // Returning here disposes the transaction without Commit, so the text is left
                    // unchanged.
                    if (psRes.Status != PromptStatus.OK) return;

                    // The input is not parsed as a number and LastNumber is not touched, so any
                    // text, including spaces, is stored as it is.
                    if (ent is DBText newDbT) newDbT.TextString = psRes.StringResult;
                    else if (ent is MText newMt) newMt.Contents = psRes.StringResult;

                    tr.Commit();
                    ed.WriteMessage(Lang.T($"\n[OK] המספר עודכן ל- {psRes.StringResult}.", $"\n[OK] Number changed to {psRes.StringResult}."));
                }
            }
            catch (System.Exception ex) { Log.Write(ex); }
        }
    }
}
