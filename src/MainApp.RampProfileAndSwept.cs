/*
 * Adds two AutoCAD commands to MainApp. DDP_RAMP_PROF asks for a vehicle type, two levels and an
 * insertion point. It then computes a descent in three parts: a 3 m transition, the main ramp and
 * a second 3 m transition. In one transaction it draws a level grid, a wide profile polyline, a
 * four-row data table beneath them, and a title and scale note above. DDP_SWEPT asks for a vehicle
 * and a curve, has KinematicsEngine turn the curve into closed envelope polylines, then appends
 * them with a solid hatch bounded by them. Both commands end silently unless Licensing.Check
 * passes, and every drawn length is multiplied by GlobalScale.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;


namespace SelteRio;

public partial class MainApp : IExtensionApplication
{
    /// <summary>
    /// Draws a parking lot ramp profile.
    /// </summary>
    // ==========================================
    // RAMP PROFILE COMMAND
    // ==========================================
    [CommandMethod("DDP_RAMP_PROF")]
    public void DrawRampProfile()
    {
        if (!Licensing.Check()) return;

        // Both the editor for the prompts and the database for the new entities come from the
        // active document.
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;

        try
        {
            PromptKeywordOptions vehOpts = new PromptKeywordOptions(Lang.T("\nבחר סוג רכב מתוכנן לרמפה: ", "\nDesign vehicle for the ramp: "));
            vehOpts.Keywords.Add("Private");
            vehOpts.Keywords.Add("Heavy");
            vehOpts.Keywords.Default = "Private";
            KwRes vehRes = Prompts.Kw(ed, vehOpts);
            // Any status other than OK, cancel included, ends the command before anything is
            // built. Each later prompt does the same, so partial input never draws anything.
            if (vehRes.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            // Only the "Heavy" keyword switches to the heavy grades; the default Private keeps the
            // car grades.
            bool isHeavy = vehRes.StringResult == "Heavy";
            
            // Private: 15%, Heavy: 12%
            double ramp1MaxGrade = isHeavy ? 12.0 : 15.0; 
            // Private: 7.5%, Heavy: 6.0% (Level threshold)
            double ramp2MaxGrade = isHeavy ? 6.0 : 7.5;   

            PromptDoubleOptions pdo1 = new PromptDoubleOptions(Lang.T("\nהזן מפלס עליון: ", "\nTop level: "));
            pdo1.DefaultValue = 193.0;
            PromptDoubleResult elTop = Prompts.Dbl(ed, pdo1);
            if (elTop.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

            PromptDoubleOptions pdo2 = new PromptDoubleOptions(Lang.T("\nהזן מפלס תחתון: ", "\nBottom level: "));
            pdo2.DefaultValue = 189.5;
            PromptDoubleResult elBot = Prompts.Dbl(ed, pdo2);
            if (elBot.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

            PromptPointResult pprInsert = Prompts.Pt(ed, Lang.T("\nבחר נקודה להנחת חתך האורך: ", "\nInsertion point for the long profile: "));
            if (pprInsert.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

            // These two values take part only in the horizontal offset of the title box and title
            // text near the end.
            double crossSlope = 5.5;
            double transitionGrade = 0.3;

            double topEl = elTop.Value;
            double botEl = elBot.Value;
            double delta = topEl - botEl;

            // Equal levels or reversed input give delta ≤ 0 and stop here.
            if (delta <= 0)
            {
                ed.WriteMessage(Lang.T("\n[!] שגיאה: מפלס עליון חייב להיות גבוה ממפלס תחתון.", "\n[!] Top level must be higher than bottom level."));
                return;
            }

            // Percent becomes a ratio: 15 → 0.15, 7.5 → 0.075.
            double g1 = ramp1MaxGrade / 100.0;
            double g2 = ramp2MaxGrade / 100.0;
            double transitionX = 3.0; // 3 meters transition both sides
            // The drop over one transition is 3 × 0.075 = 0.225 for a private car and 3 × 0.06 =
            // 0.18 for a heavy vehicle.
            double levelDecrease = transitionX * g2;

            // Both transitions take their drop out of delta, and the main ramp covers the rest.
            // With 193 and 189.5 (delta 3.5), a private car gets 3.5 − 0.45 = 3.05 and a heavy
            // vehicle 3.14.
            double ramp1Elev = delta - 2 * levelDecrease;
            // A delta below twice the transition drop (0.45 private, 0.36 heavy) is rejected; a
            // delta exactly equal to it passes with a zero-length main ramp.
            if (ramp1Elev < 0)
            {
                ed.WriteMessage(Lang.T("\n[!] שגיאה: הפרש המפלסים קטן מדי עבור רמפה תקנית עם קטעי גישור. נדרש פתרון הנדסי אחר.", "\n[!] Level difference is too small for a standard ramp with transitions. Another engineering solution is required."));
                return;
            }

            // Horizontal length of the main ramp: 3.05 / 0.15 ≈ 20.33 for a private car, 3.14 /
            // 0.12 ≈ 26.17 for a heavy vehicle.
            double ramp1X = ramp1Elev / g1;
            // Private example total: 3 + 20.33 + 3 ≈ 26.33 run units.
            double totalRunX = 2 * transitionX + ramp1X;

            // If an exception is thrown before Commit, the transaction is disposed uncommitted and
            // none of the entities below stay in the drawing.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                Point3d pBase = pprInsert.Value;

                ObjectId gridLay = GetLayer(db, tr, "Elralia_Prof_Grid", 8, LineWeight.ByLineWeightDefault, true, "Continuous");
                ObjectId lineLay = GetLayer(db, tr, "Elralia_Prof_Line", 1, LineWeight.ByLineWeightDefault, true, "Continuous");
                ObjectId textLay = GetLayer(db, tr, "Elralia_Prof_Text", 7, LineWeight.ByLineWeightDefault, true, "Continuous");
                ObjectId slopeLay = GetLayer(db, tr, "Elralia_Prof_Slope", 3, LineWeight.ByLineWeightDefault, true, "Continuous");

                // Draw Grid: y axis is vertical level entirely
                double gridBaseY = pBase.Y + 6 * GlobalScale;
                // The grid goes one whole level below and above the input: 189.5 → 188 and 193 →
                // 194, six levels high. gridBaseY sits 6 units above pBase, which leaves 1.5 units
                // between the grid and the top of the 4.5-high table.
                double minElev = Math.Floor(botEl) - 1;
                double maxElev = Math.Ceiling(topEl) + 1;
                double gridHeight = (maxElev - minElev) * GlobalScale;

                // Helper function to draw data arrays:
                void AddBandData(double xPos, double elev, double runDist)
                {
                    // Marks one break point of the profile. A full-height guideline runs from the
                    // table bottom to the grid top. Beside it, rotated a quarter turn and 0.15 to
                    // its left, go the cumulative run at y + 0.5 (middle of the Run row) and the
                    // elevation at y + 4 (middle of the Design level row).
                    double drawX = pBase.X + xPos * GlobalScale;
                    
                    // Vertical guideline
                    var vLine = new Line(new Point3d(drawX, pBase.Y, 0), new Point3d(drawX, gridBaseY + gridHeight, 0));
                    vLine.LayerId = textLay;
                    btr.AppendEntity(vLine);
                    tr.AddNewlyCreatedDBObject(vLine, true);

                    // run dist Text
                    var tRun = new DBText { TextString = runDist.ToString("F2"), Height = 0.2 * GlobalScale, Rotation = Math.PI / 2,
                        Justify = AttachmentPoint.MiddleCenter, AlignmentPoint = new Point3d(drawX - 0.15 * GlobalScale, pBase.Y + 0.5 * GlobalScale, 0) };
                    tRun.LayerId = textLay;
                    btr.AppendEntity(tRun); 
                    tr.AddNewlyCreatedDBObject(tRun, true);

                    // Elevation Text
                    var tEl = new DBText { TextString = elev.ToString("F2"), Height = 0.2 * GlobalScale, Rotation = Math.PI / 2,
                        Justify = AttachmentPoint.MiddleCenter, AlignmentPoint = new Point3d(drawX - 0.15 * GlobalScale, pBase.Y + 4 * GlobalScale, 0) };
                    tEl.LayerId = textLay;
                    btr.AppendEntity(tEl); 
                    tr.AddNewlyCreatedDBObject(tEl, true);
                }

                
                void AddSlopeData(double xStart, double xEnd, string slopeText, double dist)
                {
                    // The midpoint is taken in run units, then scaled: a segment from 0 to 3 gives
                    // pBase.X + 1.5 × GlobalScale.
                    double xMid = pBase.X + (xStart + (xEnd - xStart) / 2) * GlobalScale;

                    // Draw run distance
                    var tD = new DBText { TextString = dist.ToString("F2"), Height = 0.25 * GlobalScale,
                        Justify = AttachmentPoint.MiddleCenter, AlignmentPoint = new Point3d(xMid, pBase.Y + 1.5 * GlobalScale, 0) };
                    // The segment length sits centred at y + 1.5, inside the Distance row (1 to
                    // 2.5). The slash drops from 3.2 to 2.3, and the grade text stands
                    // bottom-centred at 2.8 in the Slope row. The slash falls to the right
                    // whatever the grade.
                    tD.LayerId = textLay;
                    btr.AppendEntity(tD); 
                    tr.AddNewlyCreatedDBObject(tD, true);
                    
                    // Draw Slope Line & Text
                    var up1 = new Line(new Point3d(pBase.X + xStart * GlobalScale, pBase.Y + 3.2 * GlobalScale, 0), new Point3d(pBase.X + xEnd * GlobalScale, pBase.Y + 2.3 * GlobalScale, 0));
                    up1.LayerId = slopeLay;
                    btr.AppendEntity(up1); 
                    tr.AddNewlyCreatedDBObject(up1, true);

                    var tS = new DBText { TextString = slopeText, Height = 0.25 * GlobalScale,
                        Justify = AttachmentPoint.BottomCenter, AlignmentPoint = new Point3d(xMid, pBase.Y + 2.8 * GlobalScale, 0) };
                    tS.LayerId = slopeLay;
                    btr.AppendEntity(tS); 
                    tr.AddNewlyCreatedDBObject(tS, true);
                }

                // Draw level grid
                for (double e = minElev; e <= maxElev; e++)
                {
                    // Levels step by whole units from minElev to maxElev inclusive; the example
                    // draws seven lines, 188 through 194. Each line reaches 2 run units past the
                    // profile's end.
                    double eY = gridBaseY + (e - minElev) * GlobalScale;
                    
                    // Horizontal Level Lines (Left extended to 0 to Right of Total Length)
                    var hLine = new Line(new Point3d(pBase.X, eY, 0), new Point3d(pBase.X + (totalRunX * GlobalScale) + (2 * GlobalScale), eY, 0));
                    hLine.LayerId = gridLay;
                    btr.AppendEntity(hLine); 
                    tr.AddNewlyCreatedDBObject(hLine, true);

                    // Elevation Text Labels
                    var tLabel = new DBText { TextString = e.ToString("F0"), Height = 0.25 * GlobalScale,
                        Justify = AttachmentPoint.MiddleRight, AlignmentPoint = new Point3d(pBase.X - 0.2 * GlobalScale, eY, 0) };
                    // F0 prints the whole level. The label is right-justified 0.2 left of pBase.X,
                    // so it ends just before the grid.
                    tLabel.LayerId = textLay;
                    btr.AppendEntity(tLabel); 
                    tr.AddNewlyCreatedDBObject(tLabel, true);
                }

                // Vertical Run Grids (from Left 0 to Right Total)
                for (double r = 0; r <= totalRunX + 2; r++)
                {
                    // One line per whole run unit from 0 to totalRunX + 2. The example's 28.33
                    // limit gives r = 0..28, 29 lines, so the last one stops short of the level
                    // lines' end at 28.33.
                    var vLine = new Line(new Point3d(pBase.X + r * GlobalScale, gridBaseY, 0), new Point3d(pBase.X + r * GlobalScale, gridBaseY + gridHeight, 0));
                    vLine.LayerId = gridLay;
                    btr.AppendEntity(vLine); 
                    tr.AddNewlyCreatedDBObject(vLine, true);
                }

                // Base Line: Start at 0 with Top Elevation
                Polyline pLine = new Polyline { ConstantWidth = 0.1 * GlobalScale };
                pLine.LayerId = lineLay;
                double currX = pBase.X; 
                // The profile starts at topEl's height on the grid: (193 − 188) = 5 units above
                // gridBaseY.
                double currY = gridBaseY + (topEl - minElev) * GlobalScale;
                int vIdx = 0;

                // First transition, decreasing
                pLine.AddVertexAt(vIdx++, new Point2d(currX, currY), 0, 0, 0);
                // Each segment adds its run to x and takes its drop off y. The three drops sum to
                // 2 × levelDecrease + ramp1Elev = delta, so the last vertex lands exactly on
                // botEl's grid height.
                currX += transitionX * GlobalScale; currY -= levelDecrease * GlobalScale;
                pLine.AddVertexAt(vIdx++, new Point2d(currX, currY), 0, 0, 0);

                // Ramp
                currX += ramp1X * GlobalScale; currY -= ramp1Elev * GlobalScale;
                pLine.AddVertexAt(vIdx++, new Point2d(currX, currY), 0, 0, 0);

                // Second transition, decreasing
                currX += transitionX * GlobalScale; currY -= levelDecrease * GlobalScale;
                pLine.AddVertexAt(vIdx++, new Point2d(currX, currY), 0, 0, 0);

                // Four vertices with zero bulges give three straight segments drawn at the
                // constant width.
                btr.AppendEntity(pLine); 
                tr.AddNewlyCreatedDBObject(pLine, true);

                // Row heights, bottom up, add up to 4.5, the outer rectangle's height: Run 0–1,
                // Distance 1–2.5, Slope 2.5–3.5, Design level 3.5–4.5. The labels follow the same
                // order.
                double[] rows = { 1.0, 1.5, 1.0, 1.0 };
                string[] labels = { Lang.T("רץ", "Run"), Lang.T("מרחק", "Distance"), Lang.T("שיפוע", "Slope"), Lang.T("מפלס מתוכנן", "Design level") };
                
                // The label column lies 3 units left of pBase.X. The table spans that column, the
                // whole run and 1 more unit.
                double colW = 3 * GlobalScale;
                double tableX1 = pBase.X - colW;
                Polyline outerRect = CreateRect(colW + totalRunX * GlobalScale + 1 * GlobalScale, 4.5 * GlobalScale, 0, new Point3d(tableX1, pBase.Y, 0), 0);
                outerRect.LayerId = textLay;
                outerRect.ConstantWidth = 0.05 * GlobalScale;
                btr.AppendEntity(outerRect); 
                tr.AddNewlyCreatedDBObject(outerRect, true);
                
                double trY = pBase.Y;
                for(int i=0; i<4; i++)
                {
                    // trY climbs to the top of row i; that row's top edge is drawn there and its
                    // label is centred half a row lower. The fourth edge coincides with the outer
                    // rectangle's top.
                    trY += rows[i] * GlobalScale;
                    var hr = new Line(new Point3d(pBase.X - colW, trY, 0), new Point3d(pBase.X + (totalRunX * GlobalScale) + 1 * GlobalScale, trY, 0));
                    hr.LayerId = textLay;
                    btr.AppendEntity(hr);
                    tr.AddNewlyCreatedDBObject(hr, true);

                    var tl = new DBText { TextString = labels[i], Height = 0.25 * GlobalScale,
                        Justify = AttachmentPoint.MiddleRight, AlignmentPoint = new Point3d(pBase.X - 0.2 * GlobalScale, trY - rows[i] * GlobalScale / 2, 0) };
                    tl.LayerId = textLay;
                    btr.AppendEntity(tl);
                    tr.AddNewlyCreatedDBObject(tl, true);
                }
                
                // Only add elevations where there are steps
                AddBandData(0, topEl, 0);
                // With the call above, these mark the four polyline vertices. The cumulative runs
                // are 0, 3, 23.33 and 26.33, with elevations 193, 192.775, 189.725 and 189.5 in
                // the private example.
                AddBandData(transitionX, topEl - levelDecrease, transitionX);
                AddBandData(transitionX + ramp1X, botEl + levelDecrease, transitionX + ramp1X);
                AddBandData(totalRunX, botEl, totalRunX);

                // Transitions are labelled with the lower grade and the main ramp with the higher
                // one, F1 formatted (for example "7.5%", "15.0%"). Each distance is the segment's
                // own length, not the cumulative run.
                AddSlopeData(0, transitionX, $"{ramp2MaxGrade:F1}%", transitionX);
                AddSlopeData(transitionX, transitionX + ramp1X, $"{ramp1MaxGrade:F1}%", ramp1X);
                AddSlopeData(transitionX + ramp1X, totalRunX, $"{ramp2MaxGrade:F1}%", transitionX);

                // Annotations  
                string rampTitle = isHeavy ? Lang.T("רמפה 1 (רכב כבד)", "Ramp 1 (heavy vehicle)") : Lang.T("רמפה 1 (רכב פרטי)", "Ramp 1 (private car)");
                
                // With crossSlope 5.5 and transitionGrade 0.3, the box sits at x offset (0.3 +
                // 2.75 − 0.5) = 2.55 and 8 units above pBase, 3.5 by 0.8. The text is centred at x
                // offset 3.25 and y 8.4. Both colours override the layer.
                var rect = CreateRect(3.5 * GlobalScale, 0.8 * GlobalScale, 0,
                    pBase + new Vector3d(((transitionGrade + crossSlope / 2) * GlobalScale) - 0.5 * GlobalScale, 8 * GlobalScale, 0), 0);
                rect.LayerId = textLay; 
                rect.ColorIndex = 3;
                btr.AppendEntity(rect); 
                tr.AddNewlyCreatedDBObject(rect, true);
                
                var txtHighlight = new DBText { TextString = rampTitle, Height = 0.4 * GlobalScale,
                    Justify = AttachmentPoint.MiddleCenter, AlignmentPoint = pBase + new Vector3d(((transitionGrade + crossSlope / 2) * GlobalScale) + 0.2 * GlobalScale, 8.4 * GlobalScale, 0) };
                txtHighlight.LayerId = textLay; txtHighlight.ColorIndex = 2; btr.AppendEntity(txtHighlight); tr.AddNewlyCreatedDBObject(txtHighlight, true);

                string scaleText = Lang.T("קנה מידה אופקי 1:100\nקנה מידה אנכי 1:100", "Horizontal scale 1:100\nVertical scale 1:100");
                // Multiline text, so the two scale notes stand on two lines.
                var txtScale = new MText { Contents = scaleText, TextHeight = 0.3 * GlobalScale,
                    Attachment = AttachmentPoint.MiddleCenter, Location = pBase + new Vector3d((totalRunX / 2) * GlobalScale, gridBaseY - pBase.Y + gridHeight + 1.5 * GlobalScale, 0) };
                // The note is centred over the run's midpoint, 1.5 units above the grid top.
                txtScale.ColorIndex = 7; btr.AppendEntity(txtScale); tr.AddNewlyCreatedDBObject(txtScale, true);

                // Only here do the grid, profile, table and annotations become part of the
                // drawing.
                tr.Commit();
            }
        }
        catch (System.Exception ex)
        {
            // Failures in this command are only logged; unlike DDP_SWEPT, the editor shows no
            // message.
            Log.Write(ex, null);
        }
    }

    // ==========================================
    // SWEPT PATH COMMAND (Kinematics)
    // ==========================================
    [CommandMethod("DDP_SWEPT")]
    public void DrawSweptPath()
    {
        if (!Licensing.Check()) return;

        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;

        try
        {
            PromptKeywordOptions vehOpts = new PromptKeywordOptions(Lang.T("\nבחר סוג רכב תכנון: ", "\nDesign vehicle: "));
            vehOpts.Keywords.Add("Private");
            vehOpts.Keywords.Add("HeavyTruck");
            vehOpts.Keywords.Default = "Private";
            KwRes vehRes = Prompts.Kw(ed, vehOpts);
            if (vehRes.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

            // Only "HeavyTruck" picks the truck. Each read of either property builds a new
            // VehicleConfig.
            VehicleConfig selectedVehicle = (vehRes.StringResult == "HeavyTruck") ? KinematicsEngine.HeavyTruck : KinematicsEngine.PrivateCar;

            // The chosen vehicle's Name appears in this prompt and in the progress message.
            PromptEntityOptions peo = new PromptEntityOptions(Lang.T("\nבחר ציר מסלול עבור " + selectedVehicle.Name + " (Line, Arc, Polyline, Spline): ", "\nSelect path for " + selectedVehicle.Name + " (Line, Arc, Polyline, Spline): "));
            peo.SetRejectMessage(Lang.T("\nנא לבחור ישות מסוג עקומה.", "\nPlease select a curve."));
            // Passing false lets any Curve subclass through; any other entity gets the reject
            // message and the prompt repeats.
            peo.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Curve), false);

            PromptEntityResult per = Prompts.Ent(ed, peo);
            if (per.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // The entity filter above guarantees a Curve, so this cast has a Curve to return.
                Autodesk.AutoCAD.DatabaseServices.Curve pathCurve = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Curve;
                ObjectId layerId = GetLayer(db, tr, "Elralia_SweptPath", 84, LineWeight.LineWeight015, true, "Continuous");

                ed.WriteMessage(Lang.T("\nמחשב קינמטיקה עבור " + selectedVehicle.Name + "...", "\nComputing swept path for " + selectedVehicle.Name + "..."));

                // Pass selected vehicle to engine
                List<Entity> geoms = KinematicsEngine.GenerateSweptPath(pathCurve, selectedVehicle);
                
                // An empty list leaves the using block without Commit, so nothing is added to the
                // drawing.
                if (geoms.Count == 0)
                {
                    ed.WriteMessage(Lang.T("\n[!] שגיאה בחישוב המעטפת. ייתכן והרדיוס קטן מדי עבור הרכב הנבחר.", "\n[!] Swept path error. The radius may be too small for this vehicle."));
                    return;
                }

                ObjectIdCollection loopIds = new ObjectIdCollection();

                // Each envelope is appended before its id is collected, because an ObjectId exists
                // only after AppendEntity.
                foreach (Entity ent in geoms)
                {
                    ent.SetDatabaseDefaults();
                    ent.LayerId = layerId;
                    ent.ColorIndex = 84;
                    btr.AppendEntity(ent);
                    tr.AddNewlyCreatedDBObject(ent, true);
                    loopIds.Add(ent.ObjectId);
                }

                try 
                {
                    // The hatch is appended to the space first, then given its pattern. All
                    // envelope polylines go in together as one outermost loop collection, and the
                    // hatch is then evaluated.
                    Hatch hatch = new Hatch();
                    hatch.SetDatabaseDefaults(); // Apply database defaults
                    hatch.ColorIndex = 84; hatch.LayerId = layerId;
                    btr.AppendEntity(hatch); tr.AddNewlyCreatedDBObject(hatch, true);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    hatch.AppendLoop(HatchLoopTypes.Outermost, loopIds);
                    hatch.EvaluateHatch(true);
                }
                // A failed loop or hatch is logged and reported below; the transaction is then
                // left uncommitted, so no empty hatch stays in the drawing.
                catch (System.Exception ex) { Log.Write(ex, null); throw; }

                // The envelopes and the hatch persist only from this commit.
                tr.Commit();
                ed.WriteMessage(Lang.T("\n[OK] שובל תנועה תקני שורטט בהצלחה.", "\n[OK] Swept path created."));
            }
        }
        catch (System.Exception ex)
        {
            // This also catches the hatch error rethrown above and shows its message in the
            // editor.
            ed.WriteMessage(Lang.T("\n[!] שגיאה מערכתית: " + ex.Message, "\n[!] Error: " + ex.Message));
        }
    }

    /// <summary>A design vehicle of DDP_SWEPT: its display name and the V3 library vehicle behind it.</summary>
    public sealed class VehicleConfig
    {
        /// <summary>
        /// Set in Of from the library vehicle; shown in prompts and messages.
        /// </summary>
        public string Name;
        public SelteRio.V3.Vehicle Vehicle;
    }

    /// <summary>
    /// DDP_SWEPT's swept path: the V3 swept engine (SweptEngine) runs the library vehicle along the
    /// sampled path; the envelope loops come back as closed polylines. A path the vehicle follows
    /// only at steering lock is too tight for it, and gives no geometry.
    /// </summary>
    public static class KinematicsEngine
    {
        static VehicleConfig Of(string code)
        {
            // Looks up the library vehicle by code and wraps it together with a display name.
            var v = SelteRio.V3.VehicleLib.Get(code);
            return new VehicleConfig { Name = Lang.T(v.NameHe, v.Code), Vehicle = v };
        }
        public static VehicleConfig PrivateCar => Of("P");
        public static VehicleConfig HeavyTruck => Of("SU-9");

        public static List<Entity> GenerateSweptPath(Autodesk.AutoCAD.DatabaseServices.Curve path, VehicleConfig vehicle)
        {
            // The path is sampled by SampleCurve with 0.25 and run with default SweptOptions; null
            // goes as the last argument.
            var res = SelteRio.V3.SweptEngine.Run(vehicle.Vehicle, SampleCurve(path, 0.25), new SelteRio.V3.SweptOptions(), null);
            var geoms = new List<Entity>();
            // A result counts only when it has steps and StepsAtLock is zero. Otherwise the caller
            // gets an empty list and reports a too-small radius.
            if (res.Steps.Count == 0 || res.StepsAtLock > 0) return geoms;
            // A loop with fewer than three points cannot bound an area and is skipped.
            foreach (var loop in res.Envelope.Where(l => l.Count >= 3))
            {
                var pl = new Polyline { Closed = true };
                // Vertex i takes loop[i]'s X and Y; zero bulges give straight edges, and Closed
                // joins the last vertex back to the first.
                for (int i = 0; i < loop.Count; i++) pl.AddVertexAt(i, new Point2d(loop[i].X, loop[i].Y), 0, 0, 0);
                geoms.Add(pl);
            }
            return geoms;
        }
    }
}
