/*
 * AutoCAD commands that draw parking layouts: a row of mechanical parking platforms, a row of
 * bicycle or motorcycle stalls, and accessible stalls whose drawing is handed to DrawAccBase. Each
 * command first checks the licence and then prompts for its inputs, returning quietly on any
 * cancelled prompt. The drawing commands create all their entities in one transaction and collect
 * them into a new anonymous group, so the whole layout selects as one unit. They share LastAngle,
 * GlobalScale and the GetLayer and CreateRect helpers, and any exception is passed to Log.Write
 * rather than shown to the user.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;

namespace SelteRio
{
    // המחלקה חייבת להיות public כדי ש-AutoCAD יזהה אותה
    public partial class MainApp : IExtensionApplication
    {
        /// <summary>
        /// Draws one or more adjacent 2.40x5.00 platforms, each with a diagonal user hatch, inside
        /// a dashed outline that is 0.10 larger on every side, and places a requirements label
        /// beyond the far edge.
        /// </summary>
        [CommandMethod("DDP_MECH_PARK")]
        public void DrawMechanicalPark()
        {
            // The licence check runs before the active document is read, so an unlicensed run does
            // nothing.
            if (!Licensing.Check()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                PromptPointOptions pOpt = new PromptPointOptions(Lang.T("\nבחר נקודת התחלה למתקן המכני: ", "\nStart point of the mechanical unit: "));
                PromptPointResult ppr = Prompts.Pt(ed, pOpt);
                if (ppr.Status != PromptStatus.OK) return;

                // The angle prompt defaults to LastAngle and writes the accepted value back, so
                // repeated runs keep the last orientation.
                PromptAngleOptions pAngOpt = new PromptAngleOptions(Lang.T("\nזווית המתקן: ", "\nUnit angle: ")) { BasePoint = ppr.Value, UseBasePoint = true, DefaultValue = LastAngle, UseDefaultValue = true };
                PromptDoubleResult pdAng = Prompts.Ang(ed, pAngOpt);
                if (pdAng.Status != PromptStatus.OK) return;
                LastAngle = pdAng.Value;

                PromptIntegerOptions pIntOpt = new PromptIntegerOptions(Lang.T("\nכמה פלטות/מכפילים צמודים?: ", "\nNumber of adjacent platforms: ")) { AllowNegative = false, AllowZero = false, LowerLimit = 1, UpperLimit = 500, DefaultValue = 1 };
                PromptIntegerResult pirPlates = Prompts.Int(ed, pIntOpt);
                if (pirPlates.Status != PromptStatus.OK) return;

                double unitW = 2.40, unitL = 5.00;
                // dirX runs along the row of platforms and dirY is dirX turned 90°
                // counter-clockwise; both are unit vectors, so multiplying by a length gives a
                // drawing offset.
                Vector3d dirX = new Vector3d(Math.Cos(LastAngle), Math.Sin(LastAngle), 0);
                Vector3d dirY = new Vector3d(-Math.Sin(LastAngle), Math.Cos(LastAngle), 0);

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    DBDictionary gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                    // The "*" name asks for an anonymous group, so each run gets its own group and
                    // no name clash can occur.
                    Group mainGrp = new Group("*", true); gd.SetAt("*", mainGrp); tr.AddNewlyCreatedDBObject(mainGrp, true);

                    ObjectId pitLayer = GetLayer(db, tr, "Elralia_MechPark", 32, LineWeight.ByLineWeightDefault, true, "Continuous");
                    ObjectId outlineLayer = GetLayer(db, tr, "Elralia_MechPit_Dashed", 1, LineWeight.ByLineWeightDefault, true, "DASHED");

                    // Worked example for 3 platforms: fullW = 2.40·3 + 0.20 = 7.40, and the
                    // outline is 7.40 by 5.20.
                    double fullW = (unitW * pirPlates.Value) + 0.20;
                    // Moving the outline's origin back 0.1 along both axes splits the 0.20 margin
                    // evenly around the platforms.
                    Polyline boundRect = CreateRect(fullW, unitL + 0.20, LastAngle, ppr.Value - (dirX * 0.1) - (dirY * 0.1), 0);
                    boundRect.LayerId = outlineLayer; boundRect.ColorIndex = 1;
                    space.AppendEntity(boundRect); tr.AddNewlyCreatedDBObject(boundRect, true); mainGrp.Append(boundRect.ObjectId);

                    Point3d currentPos = ppr.Value;
                    for (int i = 0; i < pirPlates.Value; i++)
                    {
                        Polyline rect = CreateRect(unitW, unitL, LastAngle, currentPos, 0);
                        // Line width and hatch spacing are multiplied by GlobalScale, while the
                        // platform sizes themselves are not.
                        rect.LayerId = pitLayer; rect.ColorIndex = 32; rect.ConstantWidth = 0.05 * GlobalScale;
                        space.AppendEntity(rect); tr.AddNewlyCreatedDBObject(rect, true); mainGrp.Append(rect.ObjectId);

                        Hatch h = new Hatch();
                        // The hatch is added to the space and the transaction before its loop is
                        // appended, because the loop refers to the rectangle by its ObjectId.
                        h.SetDatabaseDefaults(); h.ColorIndex = 32; h.LayerId = pitLayer; space.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);
                        h.SetHatchPattern(HatchPatternType.UserDefined, "_USER");
                        // Offsetting by π/4 keeps the hatch lines at 45° to the platform whatever
                        // the unit angle.
                        h.PatternAngle = LastAngle + (Math.PI / 4.0);
                        h.PatternSpace = 0.2 * GlobalScale;
                        ObjectIdCollection idCol = new ObjectIdCollection(); idCol.Add(rect.ObjectId);
                        h.AppendLoop(HatchLoopTypes.Outermost, idCol); h.EvaluateHatch(true);
                        mainGrp.Append(h.ObjectId);

                        // Each step moves exactly one platform width, so neighbouring platforms
                        // share an edge with no gap.
                        currentPos = currentPos + (dirX * unitW);
                    }

                    // The label is centred on the row and placed 1.0 beyond its far side; for 2
                    // platforms that point is 2.40 along dirX and 6.00 along dirY, and
                    // BottomCenter makes the text rise above it.
                    MText txt = new MText { Contents = Lang.T("מתקן חניה מכני\nפלטה 2.40x5.00\nנדרש בור 1.90- / גובה 3.60", "Mechanical parking unit\nPlatform 2.40x5.00\nPit -1.90 / height 3.60 required"), Location = ppr.Value + (dirX * (unitW * pirPlates.Value / 2.0)) + (dirY * (unitL + 1.0)), Height = 0.4 * GlobalScale, LayerId = pitLayer, Attachment = AttachmentPoint.BottomCenter };
                    space.AppendEntity(txt); tr.AddNewlyCreatedDBObject(txt, true); mainGrp.Append(txt.ObjectId);

                    // Commit happens only after every entity is built; if anything throws earlier,
                    // the transaction is disposed uncommitted and nothing is kept.
                    tr.Commit();
                    ed.WriteMessage(Lang.T("\n[OK] מכפילי החניה שורטטו בהצלחה.", "\n[OK] Mechanical parking units created."));
                }
            }
            catch (Exception ex) { Log.Write(ex, null); }
        }

        [CommandMethod("DDP_BIKE")]
        public void DrawParkBike()
        {
            if (!Licensing.Check()) return;
            DrawParkBikeMoto(true);
        }

        [CommandMethod("DDP_MOTO")]
        public void DrawParkMoto()
        {
            if (!Licensing.Check()) return;
            DrawParkBikeMoto(false);
        }

        /// <summary>
        /// Bicycles use 0.8x2.0 stalls and motorcycles 1.0x2.4. The whole row is drawn as one
        /// outline with a solid fill, and thin dividers mark the boundaries between stalls. The
        /// stall count is asked for before the point, and the angle has no default and does not
        /// update LastAngle.
        /// </summary>
        private void DrawParkBikeMoto(bool isBike)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            try
            {
                double w = isBike ? 0.8 : 1.0;
                double l = isBike ? 2.0 : 2.4;

                PromptIntegerOptions pIntOpt = new PromptIntegerOptions(Lang.T("\nכמה חניות לפרוס ברצף?: ", "\nNumber of stalls in the row: ")) { AllowNegative = false, AllowZero = false, LowerLimit = 1, UpperLimit = 500, DefaultValue = 5 };
                PromptIntegerResult pirCount = Prompts.Int(ed, pIntOpt);
                if (pirCount.Status != PromptStatus.OK) return;
                int chunkCount = pirCount.Value;

                PromptPointResult ppr = Prompts.Pt(ed, Lang.T("\nבחר נקודת התחלה: ", "\nStart point: "));
                if (ppr.Status != PromptStatus.OK) return;

                PromptAngleOptions pAngOpt = new PromptAngleOptions(Lang.T("\nבחר זווית: ", "\nAngle: ")) { BasePoint = ppr.Value, UseBasePoint = true };
                PromptDoubleResult pdAng = Prompts.Ang(ed, pAngOpt);
                if (pdAng.Status != PromptStatus.OK) return;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    DBDictionary gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                    Group mainGrp = new Group("*", true); gd.SetAt("*", mainGrp); tr.AddNewlyCreatedDBObject(mainGrp, true);

                    ObjectId layerNum = GetLayer(db, tr, isBike ? "Elralia_Bike" : "Elralia_Moto", 7, LineWeight.LineWeight030, true, "Continuous");

                    // The outline spans every stall at once; for example, 5 bicycle stalls give a
                    // 4.0 by 2.0 rectangle.
                    Polyline rect = CreateRect(w * chunkCount, l, pdAng.Value, ppr.Value, 0);
                    rect.ConstantWidth = 0.1 * GlobalScale; rect.LayerId = layerNum; rect.ColorIndex = 7;
                    space.AppendEntity(rect); tr.AddNewlyCreatedDBObject(rect, true); mainGrp.Append(rect.ObjectId);
                    // MarkData receives the outline together with the stall type and count as
                    // text.
                    MarkData(db, tr, rect, isBike ? "Bike" : "Moto", chunkCount.ToString());

                    Hatch hOpt = new Hatch();
                    hOpt.SetDatabaseDefaults(); hOpt.ColorIndex = 251; hOpt.LayerId = layerNum; space.AppendEntity(hOpt); tr.AddNewlyCreatedDBObject(hOpt, true);
                    hOpt.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    ObjectIdCollection iCol = new ObjectIdCollection(); iCol.Add(rect.ObjectId);
                    hOpt.AppendLoop(HatchLoopTypes.Outermost, iCol); hOpt.EvaluateHatch(true);
                    mainGrp.Append(hOpt.ObjectId);

                    Vector3d dirV = new Vector3d(Math.Cos(pdAng.Value), Math.Sin(pdAng.Value), 0);
                    // Dividers go only at interior boundaries, so there are count−1 of them and a
                    // single stall gets none; for 5 motorcycle stalls they fall at 1.0, 2.0, 3.0
                    // and 4.0.
                    for (int i = 1; i < chunkCount; i++)
                    {
                        Polyline line = new Polyline { LayerId = layerNum, ColorIndex = 7 };
                        // The divider is built at the origin along local Y, the stall depth, so
                        // that the rotation below turns it perpendicular to the row direction.
                        line.AddVertexAt(0, new Point2d(0, 0), 0, 0.02 * GlobalScale, 0.02 * GlobalScale);
                        line.AddVertexAt(1, new Point2d(0, l), 0, 0.02 * GlobalScale, 0.02 * GlobalScale);

                        // Rotating about the origin before displacing keeps the offset itself
                        // unrotated; reversing the two transforms would swing the divider around
                        // the world origin.
                        line.TransformBy(Matrix3d.Rotation(pdAng.Value, Vector3d.ZAxis, Point3d.Origin));
                        line.TransformBy(Matrix3d.Displacement((ppr.Value + (dirV * (i * w))).GetAsVector()));

                        space.AppendEntity(line); tr.AddNewlyCreatedDBObject(line, true); mainGrp.Append(line.ObjectId);
                    }

                    tr.Commit();
                    ed.WriteMessage(Lang.T($"\n[OK] שורטטו {chunkCount} חניות דו-גלגלי בהצלחה.", $"\n[OK] {chunkCount} two-wheeler stalls created."));
                }
            }
            catch (Exception ex) { Log.Write(ex, null); }
        }

        /// <summary>
        /// Single stalls pass false and an aisle width equal to the single-bay width less the stall
        /// width, while the combined commands below pass true and their own aisle constants.
        /// </summary>
        [CommandMethod("DDP_ACC_REG")]
        public void DrawAccReg()
        {
            if (!Licensing.Check()) return;
            DrawAccBase(ParkRegs.AccW, ParkRegs.AccLenCar, ParkRegs.AccSingleCar - ParkRegs.AccW, ParkRegs.AccLenCar, false);
        }

        [CommandMethod("DDP_ACC_VAN")]
        public void DrawAccVan()
        {
            if (!Licensing.Check()) return;
            // A single bay's aisle is the single width less the stall: 4.60 - 2.50.
            DrawAccBase(ParkRegs.AccW, ParkRegs.AccLenVan, ParkRegs.AccSingleVan - ParkRegs.AccW, ParkRegs.AccLenVan, false);
        }

        /// <summary>
        /// The combined variants take their aisle widths directly from ParkRegs instead of deriving
        /// them.
        /// </summary>
        [CommandMethod("DDP_ACC_COMB_REG")]
        public void DrawAccCombReg()
        {
            if (!Licensing.Check()) return;
            DrawAccBase(ParkRegs.AccW, ParkRegs.AccLenCar, ParkRegs.AccAisleCar, ParkRegs.AccLenCar, true);
        }

        [CommandMethod("DDP_ACC_COMB_VAN")]
        public void DrawAccCombVan()
        {
            if (!Licensing.Check()) return;
            DrawAccBase(ParkRegs.AccW, ParkRegs.AccLenVan, ParkRegs.AccAisleVan, ParkRegs.AccLenVan, true);
        }
    }
}
