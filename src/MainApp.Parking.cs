/*
 * Adds the parking commands to the plugin's main class. DDP_SETUP prompts for level of service,
 * aisle width, plot scale and stall-number text height, stores them in shared fields and persists
 * them with SaveSettings. The other commands read those fields. GetParkingDimensions turns level
 * of service and aisle width into a bay width and a column clearance through ParkRegs. DDP_PARK
 * and DDP_PARK_LINE use that width to lay out stalls, while DDP_DIM_AUTO chains aligned dimensions
 * along a picked row through the edges of entities on the parking layers. Each command returns
 * early when Licensing.Check fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using DBCurve = Autodesk.AutoCAD.DatabaseServices.Curve;
using DBText = Autodesk.AutoCAD.DatabaseServices.DBText;

namespace SelteRio
{
    public partial class MainApp : IExtensionApplication
    {
        // SETUP
        [CommandMethod("DDP_SETUP")]
        public void SetupParams()
        {
            if (!Licensing.Check()) return;
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                var optLos = new PromptKeywordOptions(Lang.T("\nבחר רמת שירות: ", "\nLevel of service: "));
                optLos.Keywords.Add("1"); optLos.Keywords.Add("2"); optLos.Keywords.Add("3");
                // The default keyword is the current level, so pressing Enter keeps it; the field
                // changes only on an OK result that parses as an integer.
                optLos.Keywords.Default = LevelOfService.ToString();
                KwRes rLos = Prompts.Kw(ed, optLos);
                if (rLos.Status == PromptStatus.OK && int.TryParse(rLos.StringResult, out int newLos)) LevelOfService = newLos;

                // Zero and negative input are refused by the prompt itself, and a cancelled or
                // non-OK prompt leaves the stored aisle width unchanged.
                var optAisle = new PromptDoubleOptions(Lang.T("\nהזן מרווח תמרון - S (מטרים): ", "\nAisle (maneuvering) width S in meters: "))
                    { AllowNegative = false, AllowZero = false, DefaultValue = AisleWidth };
                var rAisle = Prompts.Dbl(ed, optAisle);
                if (rAisle.Status == PromptStatus.OK) AisleWidth = rAisle.Value;

                var optScale = new PromptDoubleOptions(Lang.T("\nהזן פקטור קנה מידה להדפסה (למשל 1.0 עבור 1:100): ", "\nPlot scale factor (e.g. 1.0 for 1:100): "))
                    { AllowNegative = false, AllowZero = false, DefaultValue = GlobalScale };
                var rScale = Prompts.Dbl(ed, optScale);
                if (rScale.Status == PromptStatus.OK) GlobalScale = rScale.Value;

                var optTextH = new PromptDoubleOptions(Lang.T("\nהזן גובה טקסט בסיסי למספור חניות: ", "\nBase text height for stall numbers: "))
                    { AllowNegative = false, AllowZero = false, DefaultValue = LastTextHeight };
                var rTextH = Prompts.Dbl(ed, optTextH);
                if (rTextH.Status == PromptStatus.OK) LastTextHeight = rTextH.Value;

                // Settings are saved even when every prompt was cancelled, in which case the
                // unchanged values are simply written back.
                SaveSettings();
                ed.WriteMessage(Lang.T($"\n[ELTAVEX] נשמר: רמת שירות {LevelOfService}, מרווח {AisleWidth}מ', קנ\"מ {GlobalScale}, גובה טקסט {LastTextHeight}.",
                                       $"\n[ELTAVEX] Saved: LOS {LevelOfService}, aisle {AisleWidth} m, scale {GlobalScale}, text height {LastTextHeight}."));
            }
            catch (System.Exception ex) { Log.Write(ex); }
        }

        // Bay width W and the extra clear length e for a column adjacent to a stall.
        private void GetParkingDimensions(int los, double aisleWidth, out double wBase, out double eClearance)
        {
            // A NaN result is how MinBayWidth reports that the aisle is narrower than any row of
            // its table allows for this level of service.
            wBase = ParkRegs.MinBayWidth(los, aisleWidth, out string ok);
            if (double.IsNaN(wBase))
            {
                // The last entry of ParkRegs.W becomes the fallback width. The warning is wrapped
                // in an empty catch and uses ?. on the document, so a missing editor cannot stop a
                // width from being returned.
                wBase = ParkRegs.W[ParkRegs.W.Length - 1]; // do not silently under-size below the last row
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                      .WriteMessage(Lang.T($"\n[!] רוחב מעבר {aisleWidth:0.00} קטן מהמינימום בפרק ד' לרמת שירות {los}; נעשה שימוש ב-W=3.00 - יש להגדיל את המעבר.",
                                           $"\n[!] Aisle {aisleWidth:0.00} below chapter D minimum for LOS {los}; W=3.00 used.")); } catch { }
            }
            // clear length next to one adjacent column (90-degree stall): extra beyond D+W
            eClearance = ParkRegs.ColumnExtraE(wBase, 90.0);
        }

        // DIMS
        [CommandMethod("DDP_DIM_AUTO")]
        public void DrawContinuousDims()
        {
            if (!Licensing.Check()) return;
            Autodesk.AutoCAD.ApplicationServices.Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                var resStart = Prompts.Pt(ed, new PromptPointOptions(Lang.T("\nבחר נקודת התחלה של שורת החניות (ציר המדידה): ", "\nStart point of the stall row (dimension axis): ")));
                if (resStart.Status != PromptStatus.OK) return;
                var resEnd = Prompts.Pt(ed, new PromptPointOptions(Lang.T("\nבחר נקודת סיום של שורת החניות: ", "\nEnd point of the stall row: "))
                    { UseBasePoint = true, BasePoint = resStart.Value });
                if (resEnd.Status != PromptStatus.OK) return;
                var resDim = Prompts.Pt(ed, new PromptPointOptions(Lang.T("\nבחר מיקום להנחת קו המידות: ", "\nDimension line location: "))
                    { UseBasePoint = true, BasePoint = resStart.Value });
                if (resDim.Status != PromptStatus.OK) return;

                // dirVec is the unit vector along the row, and perpVec is the same vector turned
                // 90 degrees counter-clockwise in the XY plane. offsetVal is the signed distance
                // of the third pick from the row. For example, start (0,0), end (10,0) and pick
                // (3,2) give perp (0,1), offset 2 and dimLinePoint (0,2).
                Vector3d dirVec = (resEnd.Value - resStart.Value).GetNormal();
                Vector3d perpVec = new Vector3d(-dirVec.Y, dirVec.X, 0).GetNormal();
                double offsetVal = (resDim.Value - resStart.Value).DotProduct(perpVec);
                Point3d dimLinePoint = resStart.Value + perpVec * offsetVal;

                // The filter matches entities on any one of the six parking layers.
                TypedValue[] filterList = { new TypedValue((int)DxfCode.Operator, "<OR"), new TypedValue((int)DxfCode.LayerName, "Elralia_Private"), new TypedValue((int)DxfCode.LayerName, "Elralia_Oper"), new TypedValue((int)DxfCode.LayerName, "Elralia_Bike"), new TypedValue((int)DxfCode.LayerName, "Elralia_Moto"), new TypedValue((int)DxfCode.LayerName, "Elralia_Accessible"), new TypedValue((int)DxfCode.LayerName, "Elralia_MechPark"), new TypedValue((int)DxfCode.Operator, "OR>") };
                // When nothing matches, the status is not OK, no intersections are collected, and
                // only the two picked endpoints get dimensioned.
                PromptSelectionResult pszAll = ed.SelectAll(new SelectionFilter(filterList));

                List<Point3d> pts = new List<Point3d>();
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    ObjectId dimLayerId = GetLayer(db, tr, "Elralia_Dimensions", 2, LineWeight.LineWeight005, true, "Continuous");
                    // The temporary line runs 1000 units past each pick so that stall edges just
                    // beyond the picks still intersect it. It is never added to the database and
                    // is disposed by the using block.
                    using (Line rowLine = new Line(resStart.Value - (dirVec * 1000), resEnd.Value + (dirVec * 1000)))
                    {
                        if (pszAll.Status == PromptStatus.OK)
                        {
                            foreach (ObjectId id in pszAll.Value.GetObjectIds())
                            {
                                // Only curves are intersected. A failure on one entity is logged
                                // and the loop moves on to the next.
                                if (tr.GetObject(id, OpenMode.ForRead) is Entity ent && ent is DBCurve crv)
                                {
                                    try
                                    {
                                        Point3dCollection col = new Point3dCollection();
                                        // OnBothOperands keeps only points that lie on the real
                                        // extent of both the curve and the extended line.
                                        ent.IntersectWith(rowLine, Intersect.OnBothOperands, col, IntPtr.Zero, IntPtr.Zero);
                                        foreach (Point3d p in col) pts.Add(p);
                                    }
                                    catch (System.Exception ex) { Log.Write(ex); }
                                }
                            }
                        }
                    }
                    // t is the projection of a point onto the row measured from the start. Points
                    // are kept only when t falls within the picked length plus a 0.01 tolerance.
                    // With rowLen 20, t = -0.5 is dropped and t = 20.005 is kept.
                    double rowLen = resStart.Value.DistanceTo(resEnd.Value);
                    pts = pts.Where(p => { double t = (p - resStart.Value).DotProduct(dirVec); return t > -0.01 && t < rowLen + 0.01; }).ToList();
                    // Both picks are added so the chain always starts and ends exactly at them.
                    pts.Add(resStart.Value); pts.Add(resEnd.Value);
                    // Sorting by the same projection orders the points along the row, from start
                    // to end.
                    pts = pts.OrderBy(p => (p - resStart.Value).DotProduct(dirVec)).ToList();
                    List<Point3d> uniq = new List<Point3d>();
                    // Adjacent stalls share an edge and produce coincident hits. A point within
                    // 0.05 of the last kept point is treated as a duplicate.
                    foreach (var p in pts) { if (uniq.Count == 0 || uniq.Last().DistanceTo(p) > 0.05) uniq.Add(p); }
                    // n unique points give n-1 consecutive dimensions. If the two picks lie within
                    // 0.05 of each other and nothing else is found, no dimension is drawn and the
                    // message reports 0.
                    for (int i = 0; i < uniq.Count - 1; i++)
                    {
                        // The "<>" override shows the measured distance, and the dimension uses
                        // the drawing's current dimension style.
                        AlignedDimension ad = new AlignedDimension(uniq[i], uniq[i + 1], dimLinePoint, "<>", db.Dimstyle);
                        ad.LayerId = dimLayerId;
                        // Dimscale multiplies the arrow size by the plot factor. With a factor of 2,
                        // arrows are 0.3 units.
                        ad.Dimscale = GlobalScale; // scale-independent plot: size the dim by the plot factor
                        ad.Dimasz = 0.15;
                        btr.AppendEntity(ad); tr.AddNewlyCreatedDBObject(ad, true);
                    }
                    // All dimensions are committed together, so an exception before this line adds
                    // none of them.
                    tr.Commit();
                    ed.WriteMessage(Lang.T($"\n[OK] שורטטו {uniq.Count - 1} מידות בהצלחה.", $"\n[OK] {uniq.Count - 1} dimensions created."));
                }
            }
            catch (System.Exception ex) { Log.Write(ex); ed.WriteMessage(Lang.T("\n[!] שגיאה בשרטוט המידות.", "\n[!] Error creating dimensions.")); }
        }

        // PARK REG
        [CommandMethod("DDP_PARK")]
        public void DrawParkReg()
        {
            if (!Licensing.Check()) return;
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // Environment affects whether/how many clear lengths e accrue.
                var optEnv = new PromptKeywordOptions(Lang.T("\nסביבת החניה: ", "\nStall environment: "));
                // The keyword names the row surroundings: free, one or two walls, or two or three
                // columns.
                optEnv.Keywords.Add("Free"); optEnv.Keywords.Add("1Wall"); optEnv.Keywords.Add("2Walls");
                optEnv.Keywords.Add("2Cols"); optEnv.Keywords.Add("3Cols");
                optEnv.Keywords.Default = "Free";
                KwRes rEnv = Prompts.Kw(ed, optEnv);
                if (rEnv.Status != PromptStatus.OK) return;

                // d is the bay width W from the regulation table, and e is the extra clear length
                // for one adjacent column at 90 degrees.
                GetParkingDimensions(LevelOfService, AisleWidth, out double d, out double e);
                double[] pattern;
                // The pattern lists stall widths. 1Wall widens a stall by e and 2Walls by 2e.
                // 2Cols gives two stalls of d+e each. In 3Cols only the middle stall has no
                // clearance, so d=2.5 and e=0.3 give {2.8, 2.5, 2.8}. Any other result, including
                // Free, gives plain d.
                if (rEnv.StringResult == "1Wall") pattern = new double[] { d + e };
                else if (rEnv.StringResult == "2Walls") pattern = new double[] { d + (2 * e) };
                else if (rEnv.StringResult == "2Cols") pattern = new double[] { d + e, d + e };
                else if (rEnv.StringResult == "3Cols") pattern = new double[] { d + e, d, d + e };
                else pattern = new double[] { d };

                // ContinuousLoop receives the Private stall type, the width pattern, 5.0 and 251.
                // The last two match the stall depth and the hatch colour that DDP_PARK_LINE uses.
                ContinuousLoop("Private", pattern, 5.0, 251);
            }
            catch (System.Exception ex) { Log.Write(ex); }
        }

        // PARK LINE
        [CommandMethod("DDP_PARK_LINE")]
        public void DrawContinuousParkingPro()
        {
            if (!Licensing.Check()) return;
            Autodesk.AutoCAD.ApplicationServices.Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                // Every stall in this row uses the plain bay width d, and the depth is fixed at
                // 5.0.
                GetParkingDimensions(LevelOfService, AisleWidth, out double d, out double e);
                double wBase = d;
                double hBase = 5.0;

                var resStart = Prompts.Pt(ed, new PromptPointOptions(Lang.T("\nבחר נקודת התחלה של שורת החניות: ", "\nStart point of the stall row: ")));
                if (resStart.Status != PromptStatus.OK) return;
                var resEnd = Prompts.Pt(ed, new PromptPointOptions(Lang.T("\nבחר נקודת סיום של שורת החניות: ", "\nEnd point of the stall row: "))
                    { UseBasePoint = true, BasePoint = resStart.Value });
                if (resEnd.Status != PromptStatus.OK) return;

                Point3d startPt = resStart.Value;
                Point3d endPt = resEnd.Value;
                double rowDistance = startPt.DistanceTo(endPt);
                // The row angle is measured from start to end in the XY plane and stored in the
                // shared LastAngle field.
                double angle = Math.Atan2(endPt.Y - startPt.Y, endPt.X - startPt.X);
                LastAngle = angle;

                // The count is rounded down, so any remainder at the end of the row stays empty. A
                // 12.0 row with W 2.5 gives 4 stalls and leaves 2.0 unused.
                int stallCount = (int)Math.Floor(rowDistance / wBase);
                if (stallCount == 0) { ed.WriteMessage(Lang.T("\n[!] המרחק קצר מדי ליצירת תא חניה אחד לפחות.", "\n[!] Distance is too short for even one stall.")); return; }

                Vector3d dirVec = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0);
                // perpVec is dirVec turned 90 degrees counter-clockwise, the direction in which
                // the stall depth and the label offset are measured.
                Vector3d perpVec = new Vector3d(-Math.Sin(angle), Math.Cos(angle), 0);

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    // The group dictionary is opened for write because each stall gets its own
                    // group.
                    DBDictionary groupDict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                    ObjectId fillLayerId = GetLayer(db, tr, "Elralia_Private", 7, LineWeight.LineWeight030, true, "Continuous");
                    ObjectId txtLayerId = GetLayer(db, tr, "Elralia_Numbers", 2, LineWeight.ByLineWeightDefault, true, "Continuous");

                    Point3d currentPt = startPt;

                    for (int i = 0; i < stallCount; i++)
                    {
                        // The name combines the current ticks with the loop index, so names within
                        // one call never repeat. The "*" key asks AutoCAD to generate an anonymous
                        // dictionary entry.
                        Group gp = new Group("PARK_LINE_" + DateTime.Now.Ticks + "_" + i, true);
                        groupDict.SetAt("*", gp);
                        tr.AddNewlyCreatedDBObject(gp, true);

                        // The rectangle is built at currentPt with the row angle. Its ObjectId
                        // later serves as the hatch's associative boundary.
                        Polyline pl = CreateRect(wBase, hBase, angle, currentPt, 0);
                        pl.LayerId = fillLayerId;
                        pl.ColorIndex = 7;
                        // The outline width is multiplied by the plot factor, as the text height
                        // and the dimensions are, so it plots the same at any scale.
                        pl.ConstantWidth = 0.1 * GlobalScale; // scale-independent plot
                        btr.AppendEntity(pl);
                        tr.AddNewlyCreatedDBObject(pl, true);
                        gp.Append(pl.ObjectId);

                        Hatch h = new Hatch();
                        h.SetDatabaseDefaults();
                        h.ColorIndex = 251; // light grey

                        h.LayerId = fillLayerId;
                        // Defaults are applied before setting colour and layer. The hatch is
                        // appended before the loop is set, because an associative loop needs the
                        // hatch to be in the database already.
                        btr.AppendEntity(h);
                        tr.AddNewlyCreatedDBObject(h, true);
                        // The pattern is set after the hatch enters the database and before the
                        // loop is appended. EvaluateHatch then computes the fill from that loop.
                        h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                        h.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { pl.ObjectId });
                        h.EvaluateHatch(true);
                        gp.Append(h.ObjectId);

                        // The label sits at the stall centre: half the width along the row and
                        // half the depth across it. Corner (0,0), angle 0 and W 2.5 give (1.25,
                        // 2.5).
                        Point3d txtPt = currentPt + (dirVec * (wBase / 2)) + (perpVec * (hBase / 2));
                        // With MiddleCenter justification, AlignmentPoint rather than Position
                        // places the text.
                        DBText nt = new DBText
                        {
                            TextString = LastNumber.ToString(),
                            Height = LastTextHeight * GlobalScale,
                            Justify = AttachmentPoint.MiddleCenter,
                            AlignmentPoint = txtPt,
                            Rotation = angle
                        };
                        nt.LayerId = txtLayerId;
                        nt.ColorIndex = 2; // yellow
                        btr.AppendEntity(nt);
                        tr.AddNewlyCreatedDBObject(nt, true);
                        gp.Append(nt.ObjectId);

                        // tag the stall for the parking table
                        MarkData(db, tr, pl, "Private", "");

                        // Stepping by exactly wBase makes each rectangle start on the previous
                        // one's far edge, so neighbouring stalls share an edge.
                        currentPt += (dirVec * wBase);
                        // LastNumber is shared state, so numbering continues across calls instead
                        // of restarting at each row.
                        LastNumber++;
                    }
                    // The whole row is committed in one transaction. An exception before this
                    // point disposes the transaction and adds none of the stalls.
                    tr.Commit();
                    ed.WriteMessage(Lang.T($"\n[OK] שורטטו בהצלחה {stallCount} חניות רציפות מקושרות XData.", $"\n[OK] {stallCount} stalls created (tagged for the parking table)."));
                }
            }
            catch (System.Exception ex) { ed.WriteMessage(Lang.T("\n[!] שגיאה בשרטוט חניות רציפות: " + ex.Message, "\n[!] Error creating stalls: " + ex.Message)); }
        }
    }
}
