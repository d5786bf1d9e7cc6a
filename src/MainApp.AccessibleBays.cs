/*
 * Draws an accessible parking stall in the active AutoCAD drawing. It asks for the aisle side, a
 * base point and an angle, then builds the stall-and-aisle layout with AccMark.Build and draws it
 * inside one transaction. On top of that layout it adds a yellow dotted strip and a white hatched
 * strip at the far end, a red marker, a red outline and aligned dimensions, then moves them all
 * into the group that owns the marking. LastAngle is shared session state: it is read for the
 * default prompt value and for every rectangle's orientation. The two helpers each draw one
 * hatched rectangle in its own anonymous group, shifted when the width direction runs against
 * LastAngle.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using SelteRio.V3;

namespace SelteRio
{
    public partial class MainApp : IExtensionApplication
    {
        /// <summary>
        /// Usage in the body: cw fills the stall entries of widths, zw the aisle entry, and cl is
        /// the depth along dirL; isComb selects the stall–aisle–stall layout.
        /// </summary>
        private void DrawAccBase(double cw, double cl, double zw, double zl, bool isComb)
        {
            Document doc = Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                // 1. Ask which side the access aisle is on
                PromptKeywordOptions pkoSide = new PromptKeywordOptions(Lang.T("\nבחר את מיקום אזור המעבר (ימין/שמאל): ", "\nAccess aisle side: "));
                pkoSide.Keywords.Add("Right");
                pkoSide.Keywords.Add("Left");
                pkoSide.Keywords.Default = "Right";
                KwRes resSide = Prompts.Kw(ed, pkoSide);
                // Cancelling here returns before any transaction starts, so nothing is drawn.
                if (resSide.Status != PromptStatus.OK) return;
                bool isRight = resSide.StringResult == "Right";

                // 2. Get Base Insertion Point
                PromptPointResult pprBase = Prompts.Pt(ed, Lang.T("\nבחר נקודת התחלה לחניית נגישות (פינת חזית התא בצד הכביש; אבן השפה בקצה העומק): ", "\nStart point of the accessible stall (front corner on the road side; curb at the far end): "));
                if (pprBase.Status != PromptStatus.OK) return;

                // 3. Angle Input (Session Memory)
                PromptAngleOptions pao = new PromptAngleOptions(Lang.T("\nזווית החניה (קו המקביל לאבן השפה): ", "\nStall angle (parallel to the curb): "));
                pao.BasePoint = pprBase.Value;
                pao.UseBasePoint = true;
                pao.DefaultValue = LastAngle;
                pao.UseDefaultValue = true;
                PromptDoubleResult pdrAngle = Prompts.Ang(ed, pao);
                // Unlike the side and point prompts, a non-OK angle result does not abort; the
                // previous LastAngle is reused.
                if (pdrAngle.Status == PromptStatus.OK) LastAngle = pdrAngle.Value;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    DBDictionary groupDict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);

                    ObjectId layerAcc = GetLayer(db, tr, "Elralia_Accessible", 5, LineWeight.LineWeight030);

                    // Directions
                    Vector3d dirW = new Vector3d(Math.Cos(LastAngle), Math.Sin(LastAngle), 0);
                    Vector3d dirL = new Vector3d(-Math.Sin(LastAngle), Math.Cos(LastAngle), 0);
                    // For a left-side aisle the layout grows along −dirW, so every later offset
                    // across the width uses dirWTa.
                    Vector3d dirWTa = isRight ? dirW : -dirW;

                    // Marking parts along the width (stalls and access aisle), with the open strip at the far end
                    Point3d basePt = pprBase.Value;
                    // Parts across the width from the base point; with cw = 2.5 and zw = 1.5,
                    // combined gives {2.5, 1.5, 2.5}, right gives {2.5, 1.5} and left gives {1.5,
                    // 2.5}, which puts the aisle at the base.
                    double[] widths = isComb ? new double[] { cw, zw, cw } : (isRight ? new double[] { cw, zw } : new double[] { zw, cw });
                    // Flags which entries of widths get zebra striping. They must stay
                    // index-aligned with widths; here only the access aisle is true.
                    bool[] zebraAt = isComb ? new bool[] { false, true, false } : (isRight ? new bool[] { false, true } : new bool[] { true, false });
                    // The open strip is 2.0 deep for stalls of depth 6 or more and 1.5 otherwise;
                    // for cl = 5.0 the marking stops at 3.5, and for cl = 6.0 at 4.0.
                    double openEnd = (cl >= 6.0) ? 2.0 : 1.5; // open strip at the far end
                    AccMarking marking = AccMark.Build(
                        new V2(basePt.X, basePt.Y), new V2(dirWTa.X, dirWTa.Y), new V2(dirL.X, dirL.Y),
                        widths, zebraAt, cl, cl >= 5.999999, cl - openEnd, false, 0.5);
                    List<ObjectId> markIds = DrawAccMarking(db, tr, btr, marking, true);
                    // The bays follow the outline in the marking; each counts as an accessible stall in DDP_TABLE_PRO.
                    for (int i = 1; i <= marking.Bays.Count; i++) MarkData(db, tr, (Entity)tr.GetObject(markIds[i], OpenMode.ForWrite), "Accessible");
                    // zebra run anchor = start of the access aisle
                    Point3d zebraRun = (isComb || isRight) ? basePt + dirWTa * cw : basePt;

                    // Accessible access side = at the FAR END (L end), fixed
                    double openSize = (cl >= 6.0) ? 2.0 : 1.5;

                    // 7. Group & draw yellow width marking (anchored at the start of the access aisle)
                    Group gr = new Group("*", true);
                    groupDict.SetAt("*", gr);
                    tr.AddNewlyCreatedDBObject(gr, true);

                    // Yellow width marking at the open end
                    Point3d markStart = zebraRun + dirL * (cl - openSize);
                    Polyline pYellowFront = CreateRect(zw, openSize, LastAngle, markStart);
                    // The rectangle is oriented by LastAngle, which fixes +dirW; for the left side
                    // it is moved back by zw so it covers the aisle span that runs along −dirW.
                    if (!isRight) pYellowFront.TransformBy(Matrix3d.Displacement(-dirW * zw));

                    pYellowFront.LayerId = layerAcc; pYellowFront.ColorIndex = 2; btr.AppendEntity(pYellowFront); tr.AddNewlyCreatedDBObject(pYellowFront, true);
                    gr.Append(pYellowFront.ObjectId);

                    Hatch yellowHatch = new Hatch(); yellowHatch.SetDatabaseDefaults(); yellowHatch.ColorIndex = 2; btr.AppendEntity(yellowHatch); tr.AddNewlyCreatedDBObject(yellowHatch, true);
                    // Pattern scales follow GlobalScale so the dots keep the same on-screen
                    // density at any drawing scale.
                    yellowHatch.SetHatchPattern(HatchPatternType.PreDefined, "DOTS"); yellowHatch.PatternScale = 0.05 * GlobalScale;
                    ObjectIdCollection yellowBoundary = new ObjectIdCollection(); yellowBoundary.Add(pYellowFront.ObjectId);
                    // The boundary is passed by object id, so the polyline and hatch are already
                    // appended and registered with the transaction before the loop is added.
                    yellowHatch.AppendLoop(HatchLoopTypes.External, yellowBoundary); yellowHatch.EvaluateHatch(true);
                    gr.Append(yellowHatch.ObjectId);

                    // It starts where the yellow strip ends, at depth cl from the aisle start;
                    // with cl = 5.0 the strip runs from 5.0 to 5.3.
                    Polyline pWhite = CreateRect(zw, 0.3, LastAngle, markStart + dirL * openSize);
                    if (!isRight) pWhite.TransformBy(Matrix3d.Displacement(-dirW * zw));

                    pWhite.LayerId = layerAcc; pWhite.ColorIndex = 7; btr.AppendEntity(pWhite); tr.AddNewlyCreatedDBObject(pWhite, true);
                    gr.Append(pWhite.ObjectId);

                    Hatch whiteHatch = new Hatch(); whiteHatch.SetDatabaseDefaults(); whiteHatch.ColorIndex = 7; btr.AppendEntity(whiteHatch); tr.AddNewlyCreatedDBObject(whiteHatch, true);
                    whiteHatch.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31"); whiteHatch.PatternScale = 0.5 * GlobalScale;
                    ObjectIdCollection whiteBoundary = new ObjectIdCollection(); whiteBoundary.Add(pWhite.ObjectId);
                    whiteHatch.AppendLoop(HatchLoopTypes.External, whiteBoundary); whiteHatch.EvaluateHatch(true);
                    gr.Append(whiteHatch.ObjectId);

                    // Small red marker circle near the start of the access aisle
                    Point3d wheelCenter = zebraRun + dirWTa * (zw / 2.0) + dirL * 0.25;
                    Circle marker = new Circle { Center = wheelCenter, Radius = 0.1 };
                    marker.ColorIndex = 1; marker.LayerId = layerAcc;
                    btr.AppendEntity(marker); tr.AddNewlyCreatedDBObject(marker, true);
                    gr.Append(marker.ObjectId);

                    // Red outline of the whole composite
                    double overallW = isComb ? 2.0 * cw + zw : cw + zw;
                    // c0 to c3 go base, across the full width, out to depth cl, then back, forming
                    // a closed rectangle.
                    Point3d c0 = pprBase.Value;
                    Point3d c1 = c0 + dirWTa * overallW;
                    Point3d c2 = c1 + dirL * cl;
                    Point3d c3 = c0 + dirL * cl;
                    Polyline outline = new Polyline();
                    outline.AddVertexAt(0, new Point2d(c0.X, c0.Y), 0, 0, 0);
                    outline.AddVertexAt(1, new Point2d(c1.X, c1.Y), 0, 0, 0);
                    outline.AddVertexAt(2, new Point2d(c2.X, c2.Y), 0, 0, 0);
                    outline.AddVertexAt(3, new Point2d(c3.X, c3.Y), 0, 0, 0);
                    outline.Closed = true;
                    outline.LayerId = layerAcc; outline.ColorIndex = 1; outline.ConstantWidth = 0.05 * GlobalScale;
                    btr.AppendEntity(outline); tr.AddNewlyCreatedDBObject(outline, true);

                    {
                        // Dimensions: each part along the width, the overall width and the depth
                        ObjectId layDim = GetLayer(db, tr, "Elralia_Dims", 3, LineWeight.ByLineWeightDefault);
                        List<ObjectId> dimIds = new List<ObjectId>();
                        // The local function captures btr, tr, layDim and dimIds, so each
                        // dimension is appended, tracked and later regrouped in one place.
                        void Dim(Point3d from, Point3d to, Point3d linePt)
                        {
                            AlignedDimension dim = new AlignedDimension(from, to, linePt, "", db.Dimstyle);
                            dim.LayerId = layDim;
                            dim.Dimscale = GlobalScale;
                            btr.AppendEntity(dim); tr.AddNewlyCreatedDBObject(dim, true);
                            dimIds.Add(dim.ObjectId);
                        }

                        List<double> parts = new List<double>();
                        // This order must stay identical to widths so the part dimensions line
                        // up with the drawn marking.
                        if (isComb) { parts.Add(cw); parts.Add(zw); parts.Add(cw); }
                        else if (isRight) { parts.Add(cw); parts.Add(zw); }
                        else { parts.Add(zw); parts.Add(cw); }

                        // Running offset: for parts {2.5, 1.5} it dimensions 0–2.5 and 2.5–4.0,
                        // each placed 1 × GlobalScale behind the base line.
                        double offset = 0.0;
                        foreach (double part in parts)
                        {
                            Point3d p0 = c0 + dirWTa * offset;
                            Point3d p1 = c0 + dirWTa * (offset + part);
                            Dim(p0, p1, p0 - dirL * (1.0 * GlobalScale));
                            offset += part;
                        }
                        // The overall width sits one step further out (2 × GlobalScale) so it does
                        // not overlap the part dimensions, and the depth is dimensioned on the
                        // c1–c2 side.
                        Dim(c0, c1, c0 - dirL * (2.0 * GlobalScale));
                        Dim(c1, c2, c1 + dirWTa * (1.0 * GlobalScale));

                        // one-line debug: the overall composite size and its parts
                        ed.WriteMessage($"\n[HRAM-ACC] overall={overallW:F2}x{cl:F2} parts={string.Join("+", parts.ConvertAll(v => v.ToString("F2")))}");

                        // Merge everything into the group that owns the marking, if there is one
                        Group markGroup = null;
                        // A group is registered as a persistent reactor on each of its entities,
                        // so the first reactor that casts to Group identifies the marking's owner.
                        // A null reactor collection is treated as empty.
                        if (markIds.Count > 0)
                        {
                            Entity firstMark = (Entity)tr.GetObject(markIds[0], OpenMode.ForRead);
                            foreach (ObjectId reactorId in firstMark.GetPersistentReactorIds() ?? new ObjectIdCollection())
                            {
                                Group owner = tr.GetObject(reactorId, OpenMode.ForRead) as Group;
                                if (owner != null) { markGroup = owner; break; }
                            }
                        }
                        if (markGroup != null)
                        {
                            // The owner was opened for read while searching, so it is upgraded
                            // before appending.
                            if (!markGroup.IsWriteEnabled) markGroup.UpgradeOpen();
                            foreach (ObjectId id in gr.GetAllEntityIds()) markGroup.Append(id);
                            markGroup.Append(outline.ObjectId);
                            foreach (ObjectId id in dimIds) markGroup.Append(id);
                            // Once its ids are moved, the temporary group is erased. If no owner
                            // group is found, the extras stay in gr, and the outline and
                            // dimensions stay ungrouped.
                            gr.Erase();
                        }
                    }

                    // An exception before this line leaves the transaction uncommitted, and
                    // disposing it discards everything drawn.
                    tr.Commit();

                    ed.WriteMessage(Lang.T("\n[OK] חניית נכים נגישה ומשופרת הונחה בהצלחה.", "\n[OK] Accessible stall placed."));
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged and reported but not rethrown, so the command ends quietly.
                Log.Write(ex);
                ed.WriteMessage(Lang.T("\n[!] שגיאה בשרטוט חניית נגישות.", "\n[!] Error creating accessible stall."));
            }
        }




        /// <summary>
        /// Draws one stall as a white outlined rectangle with a solid blue hatch and a wheelchair
        /// symbol at its centre, in its own anonymous group, then tags the rectangle as accessible.
        /// </summary>
        private void DrawCarSpot(Database db, BlockTableRecord btr, Transaction tr, DBDictionary groupDict, Point3d pBase, double cw, double cl, ObjectId layer, Vector3d dirW, Vector3d dirL)
        {
            Group gr = new Group("*", true); groupDict.SetAt("*", gr); tr.AddNewlyCreatedDBObject(gr, true);

            Polyline pRect = CreateRect(cw, cl, LastAngle, pBase);

            // When dirW points against the LastAngle direction (dot product < 0), the rectangle is
            // moved back by cw; at angle 0 with dirW = (−1,0,0) it shifts by cw along −x.
            if (dirW.DotProduct(new Vector3d(Math.Cos(LastAngle), Math.Sin(LastAngle), 0)) < 0) pRect.TransformBy(Matrix3d.Displacement(-new Vector3d(Math.Cos(LastAngle), Math.Sin(LastAngle), 0) * cw));
            pRect.LayerId = layer; pRect.ColorIndex = 7; pRect.ConstantWidth = 0.1 * GlobalScale;

            btr.AppendEntity(pRect); tr.AddNewlyCreatedDBObject(pRect, true); gr.Append(pRect.ObjectId);

            Hatch hatch = new Hatch(); hatch.SetDatabaseDefaults(); hatch.ColorIndex = 5; btr.AppendEntity(hatch); tr.AddNewlyCreatedDBObject(hatch, true);
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            ObjectIdCollection hBound = new ObjectIdCollection(); hBound.Add(pRect.ObjectId);
            hatch.AppendLoop(HatchLoopTypes.External, hBound); hatch.EvaluateHatch(true);
            gr.Append(hatch.ObjectId);

            // Wheelchair symbol at the centre of the stall
            Point3d symCenter = pBase + dirW * (cw / 2) + dirL * (cl / 2);
            DrawWheelchairBackground(btr, tr, symCenter, LastAngle, 1.5 * GlobalScale);
            MarkData(db, tr, pRect, "Accessible", "");
        }

        /// <summary>
        /// Draws one aisle rectangle of width fw and length fl with a 45° ANSI31 hatch on the given
        /// layer, in its own anonymous group, using the same flip rule as DrawCarSpot.
        /// </summary>
        private void DrawZebraArea(BlockTableRecord btr, Transaction tr, DBDictionary groupDict, Point3d pBase, double fw, double fl, ObjectId layer, Vector3d dirW)
        {
            Group gr = new Group("*", true); groupDict.SetAt("*", gr); tr.AddNewlyCreatedDBObject(gr, true);

            Polyline pRect = CreateRect(fw, fl, LastAngle, pBase);

            if (dirW.DotProduct(new Vector3d(Math.Cos(LastAngle), Math.Sin(LastAngle), 0)) < 0) pRect.TransformBy(Matrix3d.Displacement(-new Vector3d(Math.Cos(LastAngle), Math.Sin(LastAngle), 0) * fw));
            pRect.LayerId = layer; pRect.ColorIndex = 7; pRect.ConstantWidth = 0.1 * GlobalScale;

            btr.AppendEntity(pRect); tr.AddNewlyCreatedDBObject(pRect, true); gr.Append(pRect.ObjectId);

            Hatch hatch = new Hatch(); hatch.SetDatabaseDefaults(); hatch.ColorIndex = 7; hatch.LayerId = layer; btr.AppendEntity(hatch); tr.AddNewlyCreatedDBObject(hatch, true);
            // The pattern angle is a fixed π/4 and is not added to LastAngle.
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31"); hatch.PatternScale = 0.5 * GlobalScale; hatch.PatternAngle = Math.PI / 4;
            ObjectIdCollection hBound = new ObjectIdCollection(); hBound.Add(pRect.ObjectId);
            hatch.AppendLoop(HatchLoopTypes.External, hBound); hatch.EvaluateHatch(true);
            gr.Append(hatch.ObjectId);
        }
    }
}
