/*
 * Draws a fixed typical ramp cross section at a picked point in the current space: a notched
 * concrete base profile, two curbs, two walls, two direction arrows with labels, a title, and a
 * row of chained dimensions. All sizes are metre-style base values times GlobalScale. The one
 * command method prompts first. It then opens a single transaction, and its two local helpers
 * capture that transaction and the target block table record. Every entity is created inside that
 * transaction, so a failure before Commit leaves the drawing untouched.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace SelteRio
{
    public partial class MainApp
    {
        /// <summary>
        /// Both prompts return early on anything but OK, so a cancel at either stage adds nothing
        /// to the drawing.
        /// </summary>
        [CommandMethod("DDP_RAMP_SECTIONS")]
        public void DrawRampSection()
        {
            // Licensing runs before the document is touched, so an unlicensed call does no work at
            // all.
            if (!Licensing.Check()) return;
            
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                PromptKeywordOptions pko = new PromptKeywordOptions(Lang.T("\nבחר סוג רמפה: ", "\nRamp type: "));
                pko.Keywords.Add("1Way");
                pko.Keywords.Add("2Way");
                pko.Keywords.Default = "2Way";
                // Only the prompt status is checked here; the geometry below is built from the
                // fixed widths whichever keyword is picked.
                var pkr = Prompts.Kw(ed, pko);
                if (pkr.Status != PromptStatus.OK) return;

                PromptPointResult ppr = Prompts.Pt(ed, Lang.T("\nבחר נקודה להנחת חתך הרוחב: ", "\nInsertion point for the cross section: "));
                if (ppr.Status != PromptStatus.OK) return;

                // With these values the whole section is curbW*2 + rampWidth = 6.1 units wide
                // before scaling.
                double rampWidth = 5.5; // Standard width
                double curbW = 0.3;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // CurrentSpaceId is used so the section lands in whichever model or paper
                    // space is active.
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    
                    // Layers
                    ObjectId dimLayer = GetLayer(db, tr, "Elralia_Dimensions", 2, LineWeight.LineWeight005, true, "Continuous");
                    ObjectId secLayer = GetLayer(db, tr, "Elralia_Ramp_Section", 7, LineWeight.LineWeight030, true, "Continuous");
                    
                    // Create Arrow Block for dimensions
                    var arrowId = CreateArrowBlock(db, tr);

                    Point3d basePt = ppr.Value;
                    Vector3d X = Vector3d.XAxis;
                    Vector3d Y = Vector3d.YAxis;
                    
                    // The profile is built at the origin and then moved to basePt by the
                    // displacement at the end.
                    var pl = new Polyline { Closed = true };
                    pl.LayerId = secLayer;
                    pl.ColorIndex = 7;
                    pl.ConstantWidth = 0.1 * GlobalScale;
                    
                    // Tracing the vertices at scale 1, the top edge runs from 0 to 6.1 at y=0, and
                    // the right end drops to -0.4. The bottom edge then rises to -0.2 over 5.9→3.1
                    // and 3.0→0.2. This leaves three down-standing strips at depth 0.4: 0–0.2,
                    // 3.0–3.1 and 5.9–6.1.
                    pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                    pl.AddVertexAt(1, new Point2d((curbW*2 + rampWidth) * GlobalScale, 0), 0, 0, 0);
                    pl.AddVertexAt(2, new Point2d((curbW*2 + rampWidth) * GlobalScale, -0.4 * GlobalScale), 0, 0, 0);
                    pl.AddVertexAt(3, new Point2d(((curbW + rampWidth + 0.1) * GlobalScale), -0.4 * GlobalScale), 0, 0, 0);
                    pl.AddVertexAt(4, new Point2d(((curbW + rampWidth + 0.1) * GlobalScale), -0.2 * GlobalScale), 0, 0, 0);
                    // The centre strip is centred on curbW + rampWidth/2 = 3.05, which lies 0.05
                    // to either side.
                    pl.AddVertexAt(5, new Point2d(((curbW + rampWidth/2 + 0.05) * GlobalScale), -0.2 * GlobalScale), 0, 0, 0);
                    pl.AddVertexAt(6, new Point2d(((curbW + rampWidth/2 + 0.05) * GlobalScale), -0.4 * GlobalScale), 0, 0, 0);
                    pl.AddVertexAt(7, new Point2d(((curbW + rampWidth/2 - 0.05) * GlobalScale), -0.4 * GlobalScale), 0, 0, 0);
                    pl.AddVertexAt(8, new Point2d(((curbW + rampWidth/2 - 0.05) * GlobalScale), -0.2 * GlobalScale), 0, 0, 0);
                    pl.AddVertexAt(9, new Point2d(((curbW - 0.1) * GlobalScale), -0.2 * GlobalScale), 0, 0, 0);
                    pl.AddVertexAt(10, new Point2d(((curbW - 0.1) * GlobalScale), -0.4 * GlobalScale), 0, 0, 0);
                    pl.AddVertexAt(11, new Point2d(0, -0.4 * GlobalScale), 0, 0, 0);
                    // This moves the whole profile by the picked point's coordinates, so all the
                    // vertex values above are relative to basePt.
                    pl.TransformBy(Matrix3d.Displacement(basePt.GetAsVector()));
                        
                    // Hatch the base profile lightly with Arch Concrete
                    btr.AppendEntity(pl);
                    // The polyline must be in the database before its ObjectId can serve as the
                    // hatch boundary below.
                    tr.AddNewlyCreatedDBObject(pl, true);
                    
                    Hatch baseHatch = new Hatch();
                    baseHatch.SetDatabaseDefaults();
                    baseHatch.ColorIndex = 7;
                    btr.AppendEntity(baseHatch);
                    tr.AddNewlyCreatedDBObject(baseHatch, true);
                    // The hatch is appended and registered before the pattern and loop are set,
                    // matching the usual order for a database-resident associative hatch.
                    baseHatch.SetHatchPattern(HatchPatternType.PreDefined, "AR-CONC");
                    // The concrete pattern scales with GlobalScale so its texture density stays
                    // constant relative to the geometry.
                    baseHatch.PatternScale = 0.5 * GlobalScale;
                    baseHatch.PatternAngle = 0;
                    ObjectIdCollection baseOids = new ObjectIdCollection { pl.ObjectId };
                    baseHatch.AppendLoop(HatchLoopTypes.Outermost, baseOids);
                    baseHatch.EvaluateHatch(true);
                    
                    // Helper function for walls
                    void DrawWall(Point3d pWallBase, double thickness)
                    {
                        // The height is a fixed 1.5 units times GlobalScale, and the thickness
                        // comes from the caller.
                        var plW = CreateRect(thickness * GlobalScale, 1.5 * GlobalScale, 0, pWallBase);
                        // GetLayer is called on every wall draw, so both walls resolve the same
                        // layer by name.
                        plW.LayerId = GetLayer(db, tr, "Elralia_Ramp_Walls", 3, LineWeight.LineWeight030, true);
                        plW.ColorIndex = 3;
                        btr.AppendEntity(plW);
                        tr.AddNewlyCreatedDBObject(plW, true);
                        
                        // Hatch Wall
                        Hatch hatchW = new Hatch();
                        hatchW.SetDatabaseDefaults();
                        hatchW.ColorIndex = 3;
                        btr.AppendEntity(hatchW);
                        tr.AddNewlyCreatedDBObject(hatchW, true);
                        hatchW.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                        ObjectIdCollection oids = new ObjectIdCollection { plW.ObjectId };
                        hatchW.AppendLoop(HatchLoopTypes.Outermost, oids);
                        hatchW.EvaluateHatch(true);
                    }
                    
                    // Helper function for curbs
                    void DrawCurb(Point3d pCurbBase, double width, string layerName)
                    {
                        // The curb height is a fixed 0.15 times GlobalScale, and the width comes
                        // from the caller.
                        var plC = CreateRect(width * GlobalScale, 0.15 * GlobalScale, 0, pCurbBase);
                        plC.LayerId = GetLayer(db, tr, layerName, System.Convert.ToInt16(7), LineWeight.LineWeight005, true);
                        btr.AppendEntity(plC);
                        tr.AddNewlyCreatedDBObject(plC, true);
                        
                        // Hatch Curb
                        Hatch hatch = new Hatch();
                        hatch.SetDatabaseDefaults();
                        btr.AppendEntity(hatch);
                        tr.AddNewlyCreatedDBObject(hatch, true);
                        hatch.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31");
                        // This pattern scale and the π/4 angle are not multiplied by GlobalScale.
                        hatch.PatternScale = 0.5;
                        hatch.PatternAngle = System.Math.PI / 4;
                        ObjectIdCollection oids = new ObjectIdCollection { plC.ObjectId };
                        hatch.AppendLoop(HatchLoopTypes.Outermost, oids);
                        hatch.EvaluateHatch(true);
                    }
                    
                    // The second curb starts at curbW + rampWidth = 5.8 units, so the two curbs
                    // occupy 0–0.3 and 5.8–6.1 before scaling.
                    DrawCurb(basePt, curbW, "Elralia_Ramp_CurbEdge");
                    DrawCurb(basePt + new Vector3d((curbW + rampWidth) * GlobalScale, 0, 0), curbW, "Elralia_Ramp_CurbEdge");
                    // The left wall is offset left by 0.2, the same as its thickness. The right
                    // wall starts at the section's right edge, 6.1.
                    DrawWall(basePt + new Vector3d(-0.2 * GlobalScale, 0, 0), 0.2);
                    DrawWall(basePt + new Vector3d((curbW*2 + rampWidth) * GlobalScale, 0, 0), 0.2);
                    
                    // Labels
                    Point3d labelPt = basePt + new Vector3d((curbW + rampWidth*0.25) * GlobalScale, -0.6 * GlobalScale, 0);
                    // The two arrows sit at a quarter and three quarters of the carriageway: 0.3 +
                    // 1.375 = 1.675 and 0.3 + 4.125 = 4.425 units. They are rotated +π/2 and −π/2,
                    // so they point in opposite directions.
                    var br = new BlockReference(labelPt, arrowId) { Rotation = Math.PI/2, LayerId = secLayer };
                    br.ScaleFactors = new Scale3d(GlobalScale);
                    btr.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
                    
                    // MiddleCenter justification places the text by AlignmentPoint rather than
                    // Position. The 0.4 downward offset is not multiplied by GlobalScale.
                    var txt = new DBText { TextString = Lang.T("מיסעה", "Carriageway"), Height = 0.4 * GlobalScale, Rotation = 0, Justify = AttachmentPoint.MiddleCenter,
                        AlignmentPoint = labelPt - Y*0.4, ColorIndex = 7, LayerId = secLayer };
                    btr.AppendEntity(txt); tr.AddNewlyCreatedDBObject(txt, true);
                    
                    // This mirrors the first label at three quarters of the carriageway width,
                    // using the opposite rotation.
                    Point3d labelPt2 = basePt + new Vector3d((curbW + rampWidth*0.75) * GlobalScale, -0.6 * GlobalScale, 0);
                    var br2 = new BlockReference(labelPt2, arrowId) { Rotation = -Math.PI/2, LayerId = secLayer };
                    br2.ScaleFactors = new Scale3d(GlobalScale);
                    btr.AppendEntity(br2); tr.AddNewlyCreatedDBObject(br2, true);
                    
                    var txt2 = new DBText { TextString = Lang.T("מיסעה", "Carriageway"), Height = 0.4 * GlobalScale, Rotation = 0, Justify = AttachmentPoint.MiddleCenter,
                        AlignmentPoint = labelPt2 - Y*0.4, ColorIndex = 7, LayerId = secLayer };
                    btr.AppendEntity(txt2); tr.AddNewlyCreatedDBObject(txt2, true);

                    // Title
                    var title = new MText { Contents = Lang.T("חתך טיפוסי לרוחב רמפה\nקנה מידה 1:25", "Typical ramp cross section\nScale 1:25"), 
                        Location = basePt + new Vector3d((curbW + rampWidth/2)*GlobalScale, 2 * GlobalScale, 0),
                        Height = 0.4 * GlobalScale, Attachment = AttachmentPoint.MiddleCenter, ColorIndex = 7, LayerId = secLayer };
                    // The title's centre is at curbW + rampWidth/2 = 3.05 units across and 2 units
                    // above the base point, both scaled.
                    btr.AppendEntity(title); tr.AddNewlyCreatedDBObject(title, true);
                    
                    // Dimensions (Aligned) - Multi-stage dimensioning
                    double p1 = curbW*GlobalScale;
                    // p1 and p2 are the scaled curb and carriageway widths that the dimension
                    // chain below is measured from.
                    double p2 = rampWidth*GlobalScale;
                    
                    // Each AlignedDimension takes two measured points and a third point that
                    // places the dimension line. All five use the 0.3 lift above the section top,
                    // which is not scaled. The "<>" text keeps the measured value.
                    var d1 = new AlignedDimension(basePt + Y * 0.3, basePt + X * p1 + Y * 0.3, basePt + X * (p1/2) + Y * 0.3, "<>", db.Dimstyle);
                    d1.LayerId = dimLayer;
                    // Dimscale follows GlobalScale and scales the arrow size with it, so that the
                    // annotation matches the scaled geometry.
                    d1.Dimscale = GlobalScale;
                    // Dimasz is multiplied by Dimscale, so for example a GlobalScale of 25 gives
                    // arrows 2.5 units long.
                    d1.Dimasz = 0.1;
                    btr.AppendEntity(d1); tr.AddNewlyCreatedDBObject(d1, true);
                    
                    // The carriageway is split into two half-width dimensions, d2 and d3, so each
                    // one reads rampWidth/2 scaled.
                    var d2 = new AlignedDimension(basePt + X * p1 + Y * 0.3, basePt + X * (p1 + p2/2) + Y * 0.3, basePt + X * (p1 + p2/4) + Y * 0.3, "<>", db.Dimstyle);
                    d2.LayerId = dimLayer;
                    d2.Dimscale = GlobalScale;
                    d2.Dimasz = 0.1;
                    btr.AppendEntity(d2); tr.AddNewlyCreatedDBObject(d2, true);
                    
                    var d3 = new AlignedDimension(basePt + X * (p1 + p2/2) + Y * 0.3, basePt + X * (p1 + p2) + Y * 0.3, basePt + X * (p1 + p2*3/4) + Y * 0.3, "<>", db.Dimstyle);
                    d3.LayerId = dimLayer;
                    d3.Dimscale = GlobalScale;
                    d3.Dimasz = 0.1;
                    btr.AppendEntity(d3); tr.AddNewlyCreatedDBObject(d3, true);
                    
                    // This last curb dimension ends at p1 + p2 + p1, the same right edge that d5
                    // measures to.
                    var d4 = new AlignedDimension(basePt + X * (p1 + p2) + Y * 0.3, basePt + X * (p1 + p2 + p1) + Y * 0.3, basePt + X * (p1 + p2 + p1/2) + Y * 0.3, "<>", db.Dimstyle);
                    d4.LayerId = dimLayer;
                    d4.Dimscale = GlobalScale;
                    d4.Dimasz = 0.1;
                    btr.AppendEntity(d4); tr.AddNewlyCreatedDBObject(d4, true);
                    
                    // The chain above is curb, lane, lane, curb; this one spans the whole section,
                    // a row above it.
                    var d5 = new AlignedDimension(basePt + Y * 0.3, basePt + X * (p1*2 + p2) + Y * 0.3, basePt + X * (p1 + p2/2) + Y * (0.3 + GlobalScale), "<>", db.Dimstyle);
                    d5.LayerId = dimLayer;
                    d5.Dimscale = GlobalScale;
                    d5.Dimasz = 0.1;
                    btr.AppendEntity(d5); tr.AddNewlyCreatedDBObject(d5, true);

                    // Until this commit all the entities are provisional; an exception thrown
                    // earlier disposes the transaction without committing it.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged rather than rethrown, so the command ends quietly and
                // leaves the drawing unchanged.
                Log.Write(ex, null);
            }
        }
    }
}
