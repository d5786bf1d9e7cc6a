/*
 * Three AutoCAD commands draw road-marking and signage geometry into the current space of the
 * active drawing. Each command checks licensing first. It then gathers points, an angle, a count
 * or a keyword from the user, and it returns without drawing as soon as any prompt does not end
 * OK. After that it opens one transaction, gets its layers through GetLayer, appends the entities
 * and commits. The speed-bump command builds its marks with CreateRect and solid hatches tied to
 * boundary polylines. The pole command draws a circle and hands each row of signs to
 * DrawSignsLine. Exceptions are passed to Log.Write, and the transaction is then disposed without
 * a commit.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using System;

namespace SelteRio
{
    public partial class MainApp : IExtensionApplication
    {
        /// <summary>
        /// Draws a closed rectangle spanned by two picked corners, plus both diagonals, as 0.1-wide
        /// polylines in colour 2 on the road-marks layer.
        /// </summary>
        [CommandMethod("DDP_ENV_820")]
        public void DrawEnvelope820()
        {
            if (!Licensing.Check()) return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database dwg = doc.Database;

            try
            {
                PromptPointOptions ppo = new PromptPointOptions(Lang.T("\nבחר פינה ראשונה של המעטפת (820): ", "\nFirst corner of the box marking (820): "));
                PromptPointResult ppr = Prompts.Pt(ed, ppo);
                if (ppr.Status != PromptStatus.OK) return;

                PromptPointOptions ppo2 = new PromptPointOptions(Lang.T("\nבחר פינה נגדית: ", "\nOpposite corner: "));
                // Using the first corner as base point makes the cursor rubber-band from it while
                // the opposite corner is picked.
                ppo2.UseBasePoint = true;
                ppo2.BasePoint = ppr.Value;
                PromptPointResult ppr2 = Prompts.Pt(ed, ppo2);
                if (ppr2.Status != PromptStatus.OK) return;

                using (Transaction tr = dwg.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(dwg.CurrentSpaceId, OpenMode.ForWrite);
                    ObjectId layer = GetLayer(dwg, tr, "Elralia_RoadMarks", 2, LineWeight.ByLineWeightDefault, true, "Continuous");

                    Point3d p1 = ppr.Value;
                    Point3d p3 = ppr2.Value;
                    
                    // The two missing corners mix the picked coordinates, so the box always lies
                    // square to the X and Y axes. For example, p1 (0,0) and p3 (4,2) give p2 (4,0)
                    // and p4 (0,2). Only X and Y reach the polyline vertices.
                    Point3d p2 = new Point3d(p3.X, p1.Y, 0);
                    Point3d p4 = new Point3d(p1.X, p3.Y, 0);

                    Polyline outline = new Polyline();
                    outline.Closed = true;
                    outline.LayerId = layer;
                    outline.ColorIndex = 2;
                    // Vertices go p1, p2, p3, p4 around the box so its edges do not cross. Equal
                    // start and end widths of 0.1 give every segment a constant width.
                    outline.AddVertexAt(0, new Point2d(p1.X, p1.Y), 0, 0.1, 0.1);
                    outline.AddVertexAt(1, new Point2d(p2.X, p2.Y), 0, 0.1, 0.1);
                    outline.AddVertexAt(2, new Point2d(p3.X, p3.Y), 0, 0.1, 0.1);
                    outline.AddVertexAt(3, new Point2d(p4.X, p4.Y), 0, 0.1, 0.1);
                    btr.AppendEntity(outline);
                    tr.AddNewlyCreatedDBObject(outline, true);

                    // The diagonals p1–p3 and p2–p4 are open two-vertex polylines with the same
                    // width, colour and layer.
                    Polyline d1 = new Polyline();
                    d1.LayerId = layer;
                    d1.ColorIndex = 2;
                    d1.AddVertexAt(0, new Point2d(p1.X, p1.Y), 0, 0.1, 0.1);
                    d1.AddVertexAt(1, new Point2d(p3.X, p3.Y), 0, 0.1, 0.1);
                    btr.AppendEntity(d1);
                    tr.AddNewlyCreatedDBObject(d1, true);

                    Polyline d2 = new Polyline();
                    d2.LayerId = layer;
                    d2.ColorIndex = 2;
                    d2.AddVertexAt(0, new Point2d(p2.X, p2.Y), 0, 0.1, 0.1);
                    d2.AddVertexAt(1, new Point2d(p4.X, p4.Y), 0, 0.1, 0.1);
                    btr.AppendEntity(d2);
                    tr.AddNewlyCreatedDBObject(d2, true);
                    
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Log.Write(ex, null); }
        }

        /// <summary>
        /// Draws a speed bump across a picked width: a grey solid base, a thin white solid stripe,
        /// and one white solid triangle per lane, with everything placed on the driving side.
        /// </summary>
        [CommandMethod("DDP_BUMP")]
        public void DrawSpeedBump()
        {
            if (!Licensing.Check()) return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database dwg = doc.Database;

            try
            {
                PromptPointOptions ppo1 = new PromptPointOptions(Lang.T("\nבחר קצה ימני של פס ההאטה: ", "\nRight end of the speed bump: "));
                PromptPointResult ppr1 = Prompts.Pt(ed, ppo1);
                if (ppr1.Status != PromptStatus.OK) return;

                PromptPointOptions ppo2 = new PromptPointOptions(Lang.T("\nבחר קצה שמאלי (מגדיר רוחב הפס): ", "\nLeft end (defines bump width): "));
                ppo2.UseBasePoint = true;
                ppo2.BasePoint = ppr1.Value;
                PromptPointResult ppr2 = Prompts.Pt(ed, ppo2);
                if (ppr2.Status != PromptStatus.OK) return;

                PromptPointOptions ppo3 = new PromptPointOptions(Lang.T("\nהצבע לכיוון הנסיעה (להפניית המשולשים הלבנים): ", "\nPick the driving direction (orients the triangles): "));
                ppo3.UseBasePoint = true;
                // This pick also rubber-bands from the right end. Only which side of the bump line
                // it falls on is used later.
                ppo3.BasePoint = ppr1.Value;
                PromptPointResult ppr3 = Prompts.Pt(ed, ppo3);
                if (ppr3.Status != PromptStatus.OK) return;

                PromptIntegerOptions pio = new PromptIntegerOptions(Lang.T("\nכמה משולשים (נתיבים) לשרטט ברוחב זה?: ", "\nNumber of triangles (lanes) across: "));
                // Limiting the count to 1 through 500 keeps the lane width computed below from
                // ever dividing by zero.
                pio.DefaultValue = 1;
                pio.AllowNegative = false;
                pio.AllowZero = false;
                pio.LowerLimit = 1;
                pio.UpperLimit = 500;
                PromptIntegerResult pir = Prompts.Int(ed, pio);
                if (pir.Status != PromptStatus.OK) return;

                double width = ppr1.Value.DistanceTo(ppr2.Value);
                // dirW is the unit vector from the right end to the left end. dirL is dirW turned
                // 90° counterclockwise, and it is negated when the direction pick has a negative
                // dot product with it, so dirL always points toward the picked side.
                Vector3d dirW = (ppr2.Value - ppr1.Value).GetNormal();
                Vector3d dirL = new Vector3d(-dirW.Y, dirW.X, 0);
                if ((ppr3.Value - ppr1.Value).DotProduct(dirL) < 0) dirL = -dirL;
                // side is -1 when dirL was flipped: the base, stripe and triangles are then mirrored
                // onto the right of the bump line.
                double side = dirL.DotProduct(new Vector3d(-dirW.Y, dirW.X, 0));

                using (Transaction tr = dwg.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(dwg.CurrentSpaceId, OpenMode.ForWrite);
                    ObjectId layerBC = GetLayer(dwg, tr, "Elralia_SpeedBump", 252, LineWeight.LineWeight030, true, "Continuous");
                    ObjectId layerDW = GetLayer(dwg, tr, "Elralia_RoadMarks", 7, LineWeight.ByLineWeightDefault, true, "Continuous");

                    // dy is the counterclockwise angle about Z from the X axis to dirW, in the
                    // range 0 to 2π. It is passed to CreateRect and also rotates each triangle so
                    // that its local X runs along the bump.
                    double dy = Vector3d.XAxis.GetAngleTo(dirW, Vector3d.ZAxis);

                    // An error while building the geometry is logged and reported, and the
                    // transaction is left uncommitted, so nothing of the bump stays in the drawing.
                    try
                    {
                        // Grey base
                        Polyline pBC = CreateRect(width, 4.0 * side, dy, ppr1.Value, 0);
                        pBC.LayerId = layerBC;
                        pBC.ColorIndex = 252;
                        btr.AppendEntity(pBC);
                        tr.AddNewlyCreatedDBObject(pBC, true);

                        // The boundary polyline is appended before the hatch, so pBC.Id is already
                        // a database id when AppendLoop refers to it. EvaluateHatch(true) then
                        // computes the solid fill from that single outer loop.
                        Hatch h1 = new Hatch();
                        h1.SetDatabaseDefaults();
                        h1.ColorIndex = 252;
                        h1.LayerId = layerBC;
                        btr.AppendEntity(h1);
                        tr.AddNewlyCreatedDBObject(h1, true);
                        h1.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                        var ids1 = new ObjectIdCollection();
                        ids1.Add(pBC.Id);
                        h1.AppendLoop(HatchLoopTypes.Outermost, ids1);
                        h1.EvaluateHatch(true);

                        // White marks
                        Polyline pIn = CreateRect(width, 0.5 * side, dy, ppr1.Value, 0);
                        pIn.LayerId = layerDW;
                        pIn.ColorIndex = 7;
                        btr.AppendEntity(pIn);
                        tr.AddNewlyCreatedDBObject(pIn, true);

                        // The white stripe repeats the base pattern with colour 7 on the
                        // road-marks layer, bounded by pIn.
                        Hatch h2 = new Hatch();
                        h2.SetDatabaseDefaults();
                        h2.ColorIndex = 7;
                        h2.LayerId = layerDW;
                        btr.AppendEntity(h2);
                        tr.AddNewlyCreatedDBObject(h2, true);
                        h2.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                        var ids2 = new ObjectIdCollection();
                        ids2.Add(pIn.Id);
                        h2.AppendLoop(HatchLoopTypes.Outermost, ids2);
                        h2.EvaluateHatch(true);

                        // Each lane gets an equal share of the width. With a width of 10 and 2
                        // lanes, stepW is 5, and the triangle centres fall at the middle of each
                        // share: 2.5 and 7.5 from the right end along dirW.
                        double stepW = width / pir.Value;

                        for (int i = 0; i < pir.Value; i++)
                        {
                            Point3d triPt = ppr1.Value + (dirW * ((stepW * i) + (stepW / 2.0)));
                            
                            Polyline tri = new Polyline();
                            tri.Closed = true;
                            tri.LayerId = layerDW;
                            tri.ColorIndex = 7;
                            // This is a local triangle with a base of 1 and a height of 2, its
                            // apex on local +Y (-Y when mirrored). It is rotated by dy and then
                            // moved to the lane centre, shifted 0.5 along the driving direction.
                            tri.AddVertexAt(0, new Point2d(-0.5, 0), 0, 0.0, 0.0);
                            tri.AddVertexAt(1, new Point2d(0.5, 0), 0, 0.0, 0.0);
                            tri.AddVertexAt(2, new Point2d(0, 2 * side), 0, 0.0, 0.0);
                            // Rotation about the origin happens before the displacement, so the
                            // shape turns in place and then moves. In the reverse order it would
                            // swing around the drawing origin. After both steps the base lies 0.5
                            // from the bump line and the apex lies 2.5 from it along dirL.
                            tri.TransformBy(Matrix3d.Rotation(dy, Vector3d.ZAxis, Point3d.Origin));
                            tri.TransformBy(Matrix3d.Displacement((triPt + (dirL * 0.5)).GetAsVector()));
                            btr.AppendEntity(tri);
                            tr.AddNewlyCreatedDBObject(tri, true);

                            // Each triangle gets its own solid hatch, bounded by that triangle's
                            // id.
                            Hatch h3 = new Hatch();
                            h3.SetDatabaseDefaults();
                            h3.ColorIndex = 7;
                            h3.LayerId = layerDW;
                            btr.AppendEntity(h3);
                            tr.AddNewlyCreatedDBObject(h3, true);
                            h3.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                            var ids3 = new ObjectIdCollection();
                            ids3.Add(tri.Id);
                            h3.AppendLoop(HatchLoopTypes.Outermost, ids3);
                            h3.EvaluateHatch(true);
                        }
                    }
                    catch(System.Exception ex) { Log.Write(ex, null); ed.WriteMessage(Lang.T("\n[!] שגיאה בשרטוט פס האטה.", "\n[!] Error drawing the speed bump.")); return; }
                    // The commit is reached only when every base, stripe and triangle was built
                    // without an exception.
                    tr.Commit();
                    ed.WriteMessage(Lang.T("\n[OK] פס האטה (821) תקני שורטט בהצלחה.", "\n[OK] Speed bump (821) created."));
                }
            }
            catch (System.Exception ex) { Log.Write(ex, null); }
        }

        /// <summary>
        /// Draws a sign pole as a circle whose radius and thickness are both 0.05·GlobalScale, then
        /// one or two rows of signs on opposite sides of it, all on the poles layer.
        /// </summary>
        [CommandMethod("DDP_POLE")]
        public void DrawSignPole()
        {
            if (!Licensing.Check()) return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database dwg = doc.Database;

            try
            {
                PromptPointOptions ppo = new PromptPointOptions(Lang.T("\nבחר מיקום לעמוד התמרורים (מרכז העמוד): ", "\nSign pole location (pole center): "));
                PromptPointResult ppr = Prompts.Pt(ed, ppo);
                if (ppr.Status != PromptStatus.OK) return;
                
                PromptAngleOptions pao = new PromptAngleOptions(Lang.T("\nזווית הפניית התמרורים לכביש: ", "\nSign facing angle: "));
                pao.BasePoint = ppr.Value;
                pao.UseBasePoint = true;
                // LastAngle supplies the default and is overwritten with the accepted angle, so
                // the next run offers the previous facing angle.
                pao.DefaultValue = LastAngle;
                pao.UseDefaultValue = true;
                PromptDoubleResult pdr = Prompts.Ang(ed, pao);
                if (pdr.Status != PromptStatus.OK) return;
                LastAngle = pdr.Value;

                PromptKeywordOptions pko = new PromptKeywordOptions(Lang.T("\nבחר קונפיגורציית עמוד: ", "\nPole configuration: "));
                pko.Keywords.Add("1");
                pko.Keywords.Add("2");
                pko.Keywords.Add("3");
                pko.Keywords.Add("1x1");
                pko.Keywords.Add("2x1");
                pko.Keywords.Default = "1";
                KwRes pr = Prompts.Kw(ed, pko);
                if (pr.Status != PromptStatus.OK) return;

                int countRight = 1;
                int countLeft = 0;

                // Keyword "1", which is the default, and any other unmatched result keep one sign
                // on the right and none on the left. "1x1" and "2x1" add a single sign on the
                // opposite side.
                if (pr.StringResult == "2") countRight = 2;
                else if (pr.StringResult == "3") countRight = 3;
                else if (pr.StringResult == "1x1") { countRight = 1; countLeft = 1; }
                else if (pr.StringResult == "2x1") { countRight = 2; countLeft = 1; }

                using (Transaction tr = dwg.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(dwg.CurrentSpaceId, OpenMode.ForWrite);
                    ObjectId layer = GetLayer(dwg, tr, "Elralia_Poles", 7, LineWeight.ByLineWeightDefault, true, "Continuous");

                    Point3d center = ppr.Value;
                    double r = 0.05 * GlobalScale;

                    Circle c = new Circle();
                    c.Center = center;
                    c.Radius = r;
                    c.LayerId = layer;
                    c.ColorIndex = 7;
                    c.Thickness = 0.05 * GlobalScale;
                    btr.AppendEntity(c);
                    tr.AddNewlyCreatedDBObject(c, true);

                    // pointDir is the unit vector at the facing angle, and dirSup is its
                    // counterclockwise perpendicular. At angle 0 they are (1,0,0) and (0,1,0), so
                    // right-hand signs step along −X from the pole and the left-hand sign steps
                    // along +X.
                    Vector3d pointDir = new Vector3d(Math.Cos(LastAngle), Math.Sin(LastAngle), 0);
                    Vector3d dirSide = -pointDir; 
                    Vector3d dirSup = new Vector3d(-Math.Sin(LastAngle), Math.Cos(LastAngle), 0);

                    // Arguments map by position, so dirSide or pointDir becomes DrawSignsLine's
                    // stepping direction, and dirSup becomes the direction each sign spans.
                    if (countRight > 0)
                        DrawSignsLine(tr, btr, center, r, countRight, dirSide, dirSup, layer);

                    if (countLeft > 0)
                        DrawSignsLine(tr, btr, center, r, countLeft, pointDir, dirSup, layer);

                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Log.Write(ex, null); }
        }

        /// <summary>
        /// Draws count signs in a row that starts on the circle's edge at c + pointDir·r. Each sign
        /// is a polyline 0.6·GlobalScale long and 0.05·GlobalScale wide, centred on its step point
        /// and spanning along dirSide.
        /// </summary>
        private void DrawSignsLine(Transaction tr, BlockTableRecord btr, Point3d c, double r, int count, Vector3d pointDir, Vector3d dirSide, ObjectId layer)
        {
            // A count of zero draws nothing. Both callers already skip zero counts.
            if (count == 0) return;
            Point3d startSigns = c + (pointDir * r);

            for (int i = 0; i < count; i++)
            {
                // Each sign is 0.10·GlobalScale further along pointDir than the previous one. With
                // a GlobalScale of 1 and a count of 3, the sign centres sit 0, 0.1 and 0.2 beyond
                // startSigns.
                double d = i * 0.10 * GlobalScale;
                // The two ends lie 0.3·GlobalScale on either side of the step point along dirSide,
                // so the sign is centred on the row.
                Point3d p1 = startSigns + (pointDir * d) - dirSide * (0.3 * GlobalScale);
                Point3d p2 = startSigns + (pointDir * d) + dirSide * (0.3 * GlobalScale);

                Polyline l = new Polyline();
                l.LayerId = layer;
                l.ColorIndex = 7;
                l.AddVertexAt(0, new Point2d(p1.X, p1.Y), 0, 0.05 * GlobalScale, 0.05 * GlobalScale);
                l.AddVertexAt(1, new Point2d(p2.X, p2.Y), 0, 0.05 * GlobalScale, 0.05 * GlobalScale);
                btr.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);

                // From the second sign on, a plain line joins startSigns to that sign's centre.
                // Every such line starts at startSigns, so with three signs the line to the third
                // sign overlaps the line to the second.
                if (i > 0)
                {
                    Point3d pConn = startSigns + (pointDir * d);
                    Line ln = new Line(startSigns, pConn);
                    ln.LayerId = layer;
                    ln.ColorIndex = 7;
                    btr.AppendEntity(ln);
                    tr.AddNewlyCreatedDBObject(ln, true);
                }
            }
        }
    }
}
