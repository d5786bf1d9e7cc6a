/*
 * Builds AutoCAD geometry and block definitions for the drawing commands. It covers layers fetched
 * or created by name, rotated rectangles, extended data that tags an entity under the app's
 * registered name, curves flattened to lightweight polylines with filleted corners, and arrow and
 * sign blocks. Most helpers work inside a transaction the caller passes in, registering new
 * objects with AddNewlyCreatedDBObject, so nothing persists until the caller commits.
 * GetOrImportBlock instead opens its own short read transaction. CreateRect,
 * GetLightweightPolyline and MathAutoFillet return polylines that are not yet in any database, so
 * the caller must append them.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using Microsoft.Win32;

namespace SelteRio
{
    public partial class MainApp : IExtensionApplication
    {
        #region Geometry & Math Utilities

        /// <summary>
        /// Returns the layer's id when one with this name exists and leaves it unchanged, so the
        /// color, weight, plot flag and linetype arguments take effect only when the layer is
        /// created here; tr must belong to db.
        /// </summary>
        public static ObjectId GetLayer(Database db, Transaction tr, string name, int color,
            LineWeight weight = LineWeight.ByLineWeightDefault, bool isPlottable = true, string linetype = "Continuous")
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

            if (lt.Has(name))
            {
                ObjectId id = lt[name];
                LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                // The warning goes to the active document's editor and is silently skipped when no
                // document is active.
                if (ltr.IsLocked || ltr.IsFrozen || ltr.IsOff)
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                        .WriteMessage(Lang.T(
                            $"\n[ELTAVEX] שים לב: השכבה {name} נעולה/מוקפאת/כבויה.",
                            $"\n[ELTAVEX] Note: layer {name} is locked, frozen or off."));
                return id;
            }

            LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (!ltt.Has(linetype))
            {
                // A missing linetype is loaded from acadiso.lin for metric drawings and from
                // acad.lin otherwise; a load failure is logged and swallowed.
                try { db.LoadLineTypeFile(linetype, db.Measurement == MeasurementValue.Metric ? "acadiso.lin" : "acad.lin"); }
                catch (System.Exception ex) { Log.Write(ex, "Load linetype " + linetype); }
            }
            // Checked again after the load attempt, so an unknown or failed linetype falls back to
            // Continuous and the layer is still created.
            ObjectId ltId = ltt.Has(linetype) ? ltt[linetype] : db.ContinuousLinetype;

            // The table was opened ForRead for the lookup and must be upgraded to write before
            // Add.
            lt.UpgradeOpen();
            LayerTableRecord layer = new LayerTableRecord
            {
                Name = name,
                Color = Color.FromColorIndex(ColorMethod.ByAci, (short)color),
                LineWeight = weight,
                IsPlottable = isPlottable,
                LinetypeObjectId = ltId
            };
            ObjectId layerId = lt.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            return layerId;
        }

        /// <summary>
        /// Draws the rectangle with one corner at the local origin, rotates it about the world
        /// origin, then moves that corner to pt; reversing the two transforms would swing the moved
        /// rectangle around the origin. Example: w=2, l=1, angRad=π/2, pt=(10,0) sends vertex (2,0)
        /// to (0,2) and then to (10,2).
        /// </summary>
        public static Polyline CreateRect(double w, double l, double angRad, Point3d pt, double constantWidth = 0.0)
        {
            Polyline pl = new Polyline { Closed = true, ConstantWidth = constantWidth };
            pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(w, 0), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(w, l), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(0, l), 0, 0, 0);
            pl.TransformBy(Matrix3d.Rotation(angRad, Vector3d.ZAxis, Point3d.Origin));
            pl.TransformBy(Matrix3d.Displacement(pt.GetAsVector()));
            return pl;
        }

        /// <summary>
        /// Writes three values in fixed order (app name, category, extraData), so readers find
        /// category at index 1 and extraData at index 2; ent must be open for write.
        /// </summary>
        public static void MarkData(Database db, Transaction tr, Entity ent, string category, string extraData = "")
        {
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // The application name must be registered in the drawing before XData using it can be
            // attached, so it is added on first use.
            if (!rat.Has(AppName))
            {
                rat.UpgradeOpen();
                RegAppTableRecord ratr = new RegAppTableRecord { Name = AppName };
                rat.Add(ratr);
                tr.AddNewlyCreatedDBObject(ratr, true);
            }

            ResultBuffer rb = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, category),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, extraData)
            );
            ent.XData = rb;
        }

        /// <summary>
        /// Flattens supported curves to a 2D Polyline and returns null for null input or any other
        /// entity type. Z coordinates and segment widths are dropped. An existing Polyline is
        /// cloned, so callers can edit the result without touching the drawing.
        /// </summary>
        private Polyline GetLightweightPolyline(Entity ent, Transaction tr)
        {
            if (ent == null) return null;

            if (ent is Polyline pl) return (Polyline)pl.Clone();

            Polyline newPl = new Polyline();
            switch (ent)
            {
                case Polyline2d p2d:
                    int v2 = 0;
                    // Enumerating the polyline yields vertex ids; anything that is not a Vertex2d
                    // is skipped, so the vertex index only counts added points.
                    foreach (ObjectId id in p2d)
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is Vertex2d v)
                        {
                            newPl.AddVertexAt(v2++, new Point2d(v.Position.X, v.Position.Y), v.Bulge, 0, 0);
                        }
                    }
                    newPl.Closed = p2d.Closed;
                    return newPl;
                case Polyline3d p3d:
                    int v3 = 0;
                    foreach (ObjectId id in p3d)
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is PolylineVertex3d v3d)
                        {
                            // 3D vertices have no bulge, so each segment stays straight in plan.
                            newPl.AddVertexAt(v3++, new Point2d(v3d.Position.X, v3d.Position.Y), 0, 0, 0);
                        }
                    }
                    newPl.Closed = p3d.Closed;
                    return newPl;
                case Line ln:
                    newPl.AddVertexAt(0, new Point2d(ln.StartPoint.X, ln.StartPoint.Y), 0, 0, 0);
                    newPl.AddVertexAt(1, new Point2d(ln.EndPoint.X, ln.EndPoint.Y), 0, 0, 0);
                    return newPl;
                case Arc arc:
                    Point2d start = new Point2d(arc.StartPoint.X, arc.StartPoint.Y);
                    Point2d end = new Point2d(arc.EndPoint.X, arc.EndPoint.Y);
                    // Bulge is the tangent of a quarter of the included angle; a half circle gives
                    // tan(45°) = 1.
                    double bulge = Math.Tan(arc.TotalAngle / 4.0);
                    Vector3d chord = arc.EndPoint - arc.StartPoint;
                    Vector3d mid = arc.GetPointAtParameter((arc.StartParam + arc.EndParam) / 2) - arc.StartPoint;
                    // If the arc's midpoint lies left of the start-to-end chord, the path runs
                    // clockwise in plan (for example an arc with a -Z normal), so the bulge turns
                    // negative.
                    if (chord.CrossProduct(Vector3d.ZAxis).DotProduct(mid) < 0) bulge = -bulge;
                    newPl.AddVertexAt(0, start, bulge, 0, 0);
                    newPl.AddVertexAt(1, end, 0, 0, 0);
                    return newPl;
            }
            return null;
        }

        /// <summary>
        /// Replaces each interior corner with two tangent points joined by an arc of the given
        /// radius. The first and last points are kept as they are. Input bulges and the Closed flag
        /// are not copied, so the result is open and any input arcs become straight segments.
        /// Inputs with fewer than three vertices come back as an unchanged clone.
        /// </summary>
        private Polyline MathAutoFillet(Polyline pl, double radius)
        {
            Polyline newPl = new Polyline();
            if (pl.NumberOfVertices < 3) return (Polyline)pl.Clone();

            int vIdx = 0;
            newPl.AddVertexAt(vIdx++, pl.GetPoint2dAt(0), 0, 0, 0);

            for (int i = 1; i < pl.NumberOfVertices - 1; i++)
            {
                Point2d pCurr = pl.GetPoint2dAt(i);
                // The previous point is the nearest earlier vertex apart from this one, so the last
                // copy of a repeated corner still sees the segment that leads into it.
                int iPre = i - 1; while (iPre > 0 && pl.GetPoint2dAt(iPre).IsEqualTo(pCurr)) iPre--;
                Point2d pPre = pl.GetPoint2dAt(iPre);
                Point2d pNext = pl.GetPoint2dAt(i + 1);

                // A vertex that repeats its next neighbor, or the start point, is dropped, since no
                // direction can be taken from a zero-length segment; the copy after it stands for
                // the corner.
                if (pPre.IsEqualTo(pCurr) || pCurr.IsEqualTo(pNext)) continue;

                Vector2d v1 = (pPre - pCurr).GetNormal();
                Vector2d v2 = (pNext - pCurr).GetNormal();

                double angle = v1.GetAngleTo(v2);
                // GetAngleTo gives 0 to π; near 0 the path doubles back and near π it runs
                // straight, so within 0.01 rad the vertex is kept sharp.
                if (Math.Abs(angle) < 0.01 || Math.Abs(angle - Math.PI) < 0.01)
                {
                    newPl.AddVertexAt(vIdx++, pCurr, 0, 0, 0);
                    continue;
                }

                double halfAng = Math.Abs(angle) / 2.0;
                // Distance from the corner to each tangent point is r / tan(half angle): a 90°
                // corner with r=1 gives 1, and a 60° corner gives about 1.732.
                double offsetLen = Math.Abs(radius / Math.Tan(halfAng));

                // Limiting each fillet to half of either adjacent segment keeps fillets at
                // neighboring corners from overlapping; a corner that is too tight stays sharp.
                if (offsetLen > (pPre - pCurr).Length / 2.0 || offsetLen > (pNext - pCurr).Length / 2.0)
                {
                    newPl.AddVertexAt(vIdx++, pCurr, 0, 0, 0);
                    continue;
                }

                Point2d p1 = pCurr + v1 * offsetLen;
                Point2d p2 = pCurr + v2 * offsetLen;
                // v1 points back along the incoming segment and v2 forward. Heading +X then
                // turning to +Y gives v1=(-1,0), v2=(0,1) and cross=1, a left turn drawn with a
                // positive, counterclockwise bulge.
                double cross = -v1.X * v2.Y + v1.Y * v2.X;
                // The arc sweeps π minus the corner angle, so a 90° corner sweeps 90° with bulge
                // tan(22.5°) ≈ 0.414.
                double bulge = Math.Tan(((Math.PI - Math.Abs(angle)) / 4.0));
                if (cross < 0) bulge = -bulge;

                newPl.AddVertexAt(vIdx++, p1, bulge, 0, 0);
                newPl.AddVertexAt(vIdx++, p2, 0, 0, 0);
            }
            // Each filleted corner adds one vertex net, so vIdx is the final count before the end
            // point.
            newPl.AddVertexAt(vIdx, pl.GetPoint2dAt(pl.NumberOfVertices - 1), 0, 0, 0);
            return newPl;
        }

        #endregion

        #region Block Generation

        /// <summary>
        /// Defines the arrow block once and returns the existing definition on later calls. The
        /// shape is a half disc of diameter 1: a clockwise bulge -1 from (-0.5,0) to (0.5,0) rises
        /// through (0,0.5), and the closing segment is straight.
        /// </summary>
        private ObjectId CreateArrowBlock(Database db, Transaction tr)
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            const string name = "Elralia_StandardArrow";
            if (bt.Has(name)) return bt[name];

            BlockTableRecord btr = new BlockTableRecord { Name = name };
            ObjectId blockId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);

            Polyline pl = new Polyline { Closed = true };
            pl.ColorIndex = 7;
            pl.AddVertexAt(0, new Point2d(-0.5, 0), -1.0, 0, 0);
            pl.AddVertexAt(1, new Point2d(0.5, 0), 0.0, 0, 0);
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);

            Hatch hatch = new Hatch();
            // The outline must already be in the block and added to the transaction, because the
            // loop refers to it by ObjectId.
            hatch.SetDatabaseDefaults();
            hatch.ColorIndex = 7;
            btr.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            ObjectIdCollection ids = new ObjectIdCollection { pl.ObjectId };
            hatch.AppendLoop(HatchLoopTypes.Outermost, ids);
            hatch.EvaluateHatch(true);

            return blockId;
        }

        /// <summary>
        /// Builds the sign block once under the Sign437Native name. It is a 0.65 square centered on
        /// the origin, made of a color-5 border and solid fill, a centered glyph 0.455 high, and a
        /// color-7 square inset 0.02 per side.
        /// </summary>
        private ObjectId GetProgrammaticSign437(Database db, Transaction tr)
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            const string name = Sign437Native;

            if (bt.Has(name)) return bt[name];

            BlockTableRecord btr = new BlockTableRecord { Name = name };
            ObjectId blockId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);

            double side = 0.65;
            Polyline border = CreateRect(side, side, 0, new Point3d(-side / 2, -side / 2, 0), 0.0);
            border.ColorIndex = 5;
            btr.AppendEntity(border);
            tr.AddNewlyCreatedDBObject(border, true);

            Hatch bg = new Hatch();
            bg.SetDatabaseDefaults();
            bg.ColorIndex = 5;
            btr.AppendEntity(bg);
            tr.AddNewlyCreatedDBObject(bg, true);
            bg.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            Point2dCollection gPts = new Point2dCollection();
            gPts.Add(new Point2d(-side / 2, -side / 2));
            gPts.Add(new Point2d(side / 2, -side / 2));
            gPts.Add(new Point2d(side / 2, side / 2));
            gPts.Add(new Point2d(-side / 2, side / 2));
            gPts.Add(new Point2d(-side / 2, -side / 2));

            // The fill boundary is given as points rather than an entity, so the hatch is not
            // associative and does not follow the border; the fifth point repeats the first to
            // close the loop, with one zero bulge per point.
            bg.Associative = false;
            bg.AppendLoop(HatchLoopTypes.Outermost | HatchLoopTypes.Polyline, gPts, new DoubleCollection { 0, 0, 0, 0, 0 });
            bg.EvaluateHatch(true);

            // With MiddleCenter justification the text is placed by AlignmentPoint, so the glyph
            // is centered on the block origin.
            DBText txt = new DBText
            {
                TextString = "♿",
                Height = side * 0.7,
                Justify = AttachmentPoint.MiddleCenter,
                AlignmentPoint = Point3d.Origin
            };
            txt.ColorIndex = 7;
            btr.AppendEntity(txt);
            tr.AddNewlyCreatedDBObject(txt, true);

            // Inner side is 0.61, so its corner sits at -0.305 on both axes.
            Polyline innerBorder = CreateRect(side - 0.04, side - 0.04, 0, new Point3d(-(side - 0.04) / 2, -(side - 0.04) / 2, 0), 0.0);
            innerBorder.ColorIndex = 7;
            btr.AppendEntity(innerBorder);
            tr.AddNewlyCreatedDBObject(innerBorder, true);

            return blockId;
        }

        /// <summary>
        /// Returns the first definition found, checking the "tr-sign-" prefixed name before the
        /// plain one; for "437" it tries "tr-sign-437" and then "437". When neither exists, both
        /// names go to ImportFromSignLib.
        /// </summary>
        private ObjectId GetOrImportBlock(Database db, string baseInputName)
        {
            string prefixedName = "tr-sign-" + baseInputName;
            string[] names = new string[] { prefixedName, baseInputName };

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (string name in names)
                {
                    if (bt.Has(name)) return bt[name];
                }
                // The lookup only reads, so an early return that disposes the transaction
                // uncommitted loses nothing; the commit closes it before the import runs.
                tr.Commit();
            }

            return ImportFromSignLib(db, names, true);
        }

        /// <summary>
        /// Draws a pictogram into btr, which must be open for write. ux and uy are the local axes
        /// rotated by angle (radians), and every offset is scaled. Points are built in world
        /// coordinates but only X and Y are kept, so the pieces lie at elevation 0 whatever
        /// center.Z is.
        /// </summary>
        private void DrawWheelchairBackground(BlockTableRecord btr, Transaction tr, Point3d center, double angle, double scale)
        {
            Vector3d ux = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0);
            Vector3d uy = new Vector3d(-Math.Sin(angle), Math.Cos(angle), 0);
            double lineWidth = 0.04 * scale;

            Point3d wheelCenter = center - ux * (0.15 * scale) - uy * (0.15 * scale);
            Polyline wheel = new Polyline { Closed = true };
            wheel.ColorIndex = 7;
            Point3d wheelStart = wheelCenter - ux * 0.25 * scale;
            Point3d wheelEnd = wheelCenter + ux * 0.25 * scale;
            // Two bulge-1 segments are two half circles forming a full ring of diameter 0.5×scale;
            // the vertex widths give it a stroke of lineWidth.
            wheel.AddVertexAt(0, new Point2d(wheelStart.X, wheelStart.Y), 1.0, lineWidth, lineWidth);
            wheel.AddVertexAt(1, new Point2d(wheelEnd.X, wheelEnd.Y), 1.0, lineWidth, lineWidth);
            btr.AppendEntity(wheel);
            tr.AddNewlyCreatedDBObject(wheel, true);

            Point3d headCenter = center + ux * (0.15 * scale) + uy * (0.35 * scale);
            Polyline head = new Polyline { Closed = true };
            head.ColorIndex = 7;
            Point3d headStart = headCenter - ux * 0.08 * scale;
            Point3d headEnd = headCenter + ux * 0.08 * scale;
            head.AddVertexAt(0, new Point2d(headStart.X, headStart.Y), 1.0, 0, 0);
            head.AddVertexAt(1, new Point2d(headEnd.X, headEnd.Y), 1.0, 0, 0);
            btr.AppendEntity(head);
            tr.AddNewlyCreatedDBObject(head, true);

            Hatch headFill = new Hatch();
            headFill.SetDatabaseDefaults();
            headFill.ColorIndex = 7;
            btr.AppendEntity(headFill);
            tr.AddNewlyCreatedDBObject(headFill, true);
            headFill.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            // The head outline was appended first so the fill can reference its ObjectId.
            ObjectIdCollection headIds = new ObjectIdCollection { head.ObjectId };
            headFill.AppendLoop(HatchLoopTypes.Outermost, headIds);
            headFill.EvaluateHatch(true);

            Polyline body = new Polyline();
            body.ColorIndex = 7;
            // In local units the body runs (-0.1,0.2) → (-0.1,-0.1) → (0.2,-0.1) → (0.2,-0.4) →
            // (0.35,-0.4), then is scaled and rotated about center.
            Point3d b0 = center - ux * 0.1 * scale + uy * 0.2 * scale;
            Point3d b1 = center - ux * 0.1 * scale - uy * 0.1 * scale;
            Point3d b2 = center + ux * 0.2 * scale - uy * 0.1 * scale;
            Point3d b3 = center + ux * 0.2 * scale - uy * 0.4 * scale;
            Point3d b4 = center + ux * 0.35 * scale - uy * 0.4 * scale;
            body.AddVertexAt(0, new Point2d(b0.X, b0.Y), 0, lineWidth, lineWidth);
            body.AddVertexAt(1, new Point2d(b1.X, b1.Y), 0, lineWidth, lineWidth);
            body.AddVertexAt(2, new Point2d(b2.X, b2.Y), 0, lineWidth, lineWidth);
            body.AddVertexAt(3, new Point2d(b3.X, b3.Y), 0, lineWidth, lineWidth);
            body.AddVertexAt(4, new Point2d(b4.X, b4.Y), 0, lineWidth, lineWidth);
            btr.AppendEntity(body);
            tr.AddNewlyCreatedDBObject(body, true);
        }
        #endregion
    }
}
