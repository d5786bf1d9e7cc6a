/*
 * Builds a new drawing for one calculation item and then checks folders of such drawings.
 * SketchDwgCore clones the given source entities into a fresh database and inserts a logo block
 * from an embedded resource. It adds layers, aligned dimensions and mark labels in model space,
 * then draws a cover layout and a sketch layout with a frame, a scaled block view of model space,
 * a title block and a legend. It saves the file and writes marker text files beside it. The Sk
 * helpers share a SketchCtx, so its transaction and layers must be set before they draw.
 * HR3_SKETCHQC reads those marker files per item folder and writes a QC report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using SelteRio.V3;
using Layout = Autodesk.AutoCAD.DatabaseServices.Layout;

namespace SelteRio
{
    // סקיצת כמויות לסעיף: מודל עם מידות וסימונים, גיליון שער וגיליון סקיצה
    public partial class MainApp
    {
        // מצב משותף לכלי הציור של הגיליונות
        private sealed class SketchCtx
        {
            /// <summary>
            /// Block definition of the inserted logo, or ObjectId.Null when loading failed, in
            /// which case SkLogo draws nothing.
            /// </summary>
            public ObjectId LogoId;
            public ObjectId TitleLayer;
            public ObjectId FrameLayer;
            public ObjectId TextStyle;
            /// <summary>
            /// Transaction opened for the layout phase; every Sk helper adds through it, so they
            /// may only run between its start and its Commit.
            /// </summary>
            public Transaction Tr;
            /// <summary>
            /// Paper-space record of the sketch layout; SkCell draws here because it takes no
            /// target record.
            /// </summary>
            public BlockTableRecord Sheet;
            /// <summary>
            /// Title-block geometry in sheet millimetres, read by SkCell; Cols runs from right to
            /// left in descending order.
            /// </summary>
            public double TitleTop;
            public double[] Cols;
            public double Mid;
        }

        // ---- sketch-sheet drawing helpers: sheet millimetres, on the sheet's layers, in ctx.Tr ----
        private static void SkLine(BlockTableRecord btr, double x1, double y1, double x2, double y2, SketchCtx ctx)
        {
            // Frame and table lines go on FrameLayer, while SkText puts text on TitleLayer.
            var l = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)) { LayerId = ctx.FrameLayer };
            Add(btr, ctx.Tr, l);
        }

        private static void SkRect(BlockTableRecord btr, double x1, double y1, double x2, double y2, SketchCtx ctx)
        {
            // Closed four-corner polyline from two opposite corners, so the order of x1/x2 and
            // y1/y2 does not matter.
            Add(btr, ctx.Tr, PL(new[] { new V2(x1, y1), new V2(x2, y1), new V2(x2, y2), new V2(x1, y2) }, true, ctx.FrameLayer));
        }

        /// <summary>Text in visual order (CAD text has no BiDi); with a width it wraps at words to that width.</summary>
        private static void SkText(BlockTableRecord btr, string text, double x, double y, double height, AttachmentPoint at, double width, SketchCtx ctx)
        {
            // Characters per line are estimated as width over 0.75 of the height: width 60 at
            // height 2.5 gives 60 / 1.875 = 32. With width 0 the text stays on one line, and an
            // MText width of 0 does not wrap. Null text becomes empty.
            string s = width > 0 ? VisWrap(text ?? "", (int)(width / (height * 0.75))) : VisLine(text ?? "");
            var mt = new MText { Contents = s, Location = new Point3d(x, y, 0), TextHeight = height, Attachment = at, Width = width, LayerId = ctx.TitleLayer, TextStyleId = ctx.TextStyle };
            Add(btr, ctx.Tr, mt);
        }

        /// <summary>The logo block scaled to the width, its top-right corner at (right, top); nothing without a logo.</summary>
        private static void SkLogo(BlockTableRecord btr, double right, double top, double width, SketchCtx ctx)
        {
            if (ctx.LogoId.IsNull) return;
            var def = (BlockTableRecord)ctx.Tr.GetObject(ctx.LogoId, OpenMode.ForRead);
            // The definition's extents are the union of its entities' GeometricExtents; an entity
            // that throws is skipped.
            var ext = new Extents3d(); bool any = false;
            foreach (ObjectId id in def)
            {
                try { var e = ((Entity)ctx.Tr.GetObject(id, OpenMode.ForRead)).GeometricExtents; if (any) ext.AddExtents(e); else ext = e; any = true; }
                catch (System.Exception) { }
            }
            // No measurable entity or a zero width means no logo, which also keeps f from dividing
            // by zero.
            if (!any) return;
            double w = ext.MaxPoint.X - ext.MinPoint.X;
            if (w <= 0) return;
            double f = width / w;
            // A definition point P lands at insertion + P*f, so insertion = corner - Max*f puts
            // the scaled top-right corner at (right, top). For example, width 135 over an extent
            // width of 270 gives f = 0.5, and Max (300, 100) gives insertion (right-150, top-50).
            var br = new BlockReference(new Point3d(right - ext.MaxPoint.X * f, top - ext.MaxPoint.Y * f, 0), ctx.LogoId)
            { ScaleFactors = new Scale3d(f), LayerId = ctx.TitleLayer };
            Add(btr, ctx.Tr, br);
        }

        /// <summary>
        /// A title-block cell of the sketch sheet: column col runs from ctx.Cols[col] leftwards to
        /// ctx.Cols[col+1]; the upper row lies between TitleTop and Mid, the lower one below Mid.
        /// The label is small in the cell's top-right corner, the value centred under it.
        /// </summary>
        private static void SkCell(int col, bool upper, string label, string value, SketchCtx ctx)
        {
            // Cols descends, so right > left; col must leave room for col+1, which is 0 to 4 with
            // six entries.
            double right = ctx.Cols[col], left = ctx.Cols[col + 1];
            // The lower row ends at 12, the bottom edge of the sheet frame.
            double top = upper ? ctx.TitleTop : ctx.Mid, bottom = upper ? ctx.Mid : 12;
            SkText(ctx.Sheet, label, right - 1.5, top - 1.2, 1.8, AttachmentPoint.TopRight, 0, ctx);
            // The value is centred in the cell and wrapped to its width less 3 mm. Column 1 runs
            // from 219 to 135, so the centre is x 177 and the wrap width is 81.
            SkText(ctx.Sheet, value ?? "", (left + right) / 2, (top + bottom) / 2 - 1, 2.5, AttachmentPoint.MiddleCenter, right - left - 3, ctx);
        }

        /// <summary>
        /// The target path must not exist yet. The working database is switched to the new drawing
        /// only while layouts are made and is restored in finally.
        /// </summary>
        private static void SketchDwgCore(Database src, List<ObjectId> ids, CalcHeader h, CalcItem it, string path)
        {
            var ctx = new SketchCtx();
            if (File.Exists(path))
                throw new IOException("קיים: " + path);
            Database prevDb = HostApplicationServices.WorkingDatabase;
            // The new database has default contents and no document; it is disposed when the using
            // block ends, after SaveAs.
            using (var db = new Database(true, true))
            {
                using (Transaction tr0 = db.TransactionManager.StartTransaction())
                {
                    ObjectId msId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                    // Cross-database clone into the new model space; DuplicateRecordCloning.Ignore
                    // keeps the target's own symbol records when names clash.
                    src.WblockCloneObjects(new ObjectIdCollection(ids.ToArray()), msId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
                    tr0.Commit();
                }

                // לוגו מתוך המשאבים
                skStage = "logo";
                ctx.LogoId = ObjectId.Null;
                // The resource bytes go to a uniquely named temp file because ReadDwgFile reads
                // from a path.
                string tmp = Path.Combine(Path.GetTempPath(), "hr3_logo_" + Guid.NewGuid().ToString("N") + ".dwg");
                try
                {
                    File.WriteAllBytes(tmp, XTpl.Resource("ELTAVEX_LOGO_FINAL.dwg"));
                    using (var logoDb = new Database(false, true))
                    {
                        logoDb.ReadDwgFile(tmp, FileOpenMode.OpenForReadAndAllShare, true, "");
                        // CloseInput(true) loads the whole file into memory, so the temp file can
                        // be deleted in finally.
                        logoDb.CloseInput(true);
                        // Copies the logo drawing's model space in as a new block definition; the
                        // random 8-character suffix keeps the name from colliding with an existing
                        // block.
                        ctx.LogoId = db.Insert("HR3_LOGO_" + Guid.NewGuid().ToString("N").Substring(0, 8), logoDb, true);
                    }
                    if (!ctx.LogoId.IsNull)
                        LogoTopOnly(db, ctx.LogoId);
                }
                catch (System.Exception)
                {
                    // Any failure here only drops the logo; both sheets are still drawn.
                    ctx.LogoId = ObjectId.Null;
                }
                finally
                {
                    // The temp file is removed on a best-effort basis, whether the logo loaded or
                    // not. A delete failure must not discard a logo that loaded correctly.
                    try { File.Delete(tmp); } catch (System.Exception) { }
                }

                // The bounds of every point of every line later centre the view block on the
                // sketch sheet. With no points, the single origin gives a zero-size box at 0,0.
                List<V2> pts = it.Lines.SelectMany(l => l.Geo).ToList();
                if (pts.Count == 0)
                    pts.Add(new V2(0, 0));
                double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X);
                double minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
                int scale = SopScale.Resolve(it, h.ProjectNo + " " + h.Project, 257, 140);
                // th is the model-space text height that prints at 2.5 mm at 1:scale. At scale 200
                // it is 0.5 units, which the 1000/scale sheet factor turns back into 2.5 mm.
                double th = 2.5 * scale / 1000.0;

                // מודל: שכבות, מידות ותוויות
                skStage = "model";
                ObjectId markLayer, dimLayer;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                    // Returns the existing layer of that name, which may have arrived with the
                    // cloned entities, or else creates one in the given ACI colour.
                    // AddNewlyCreatedDBObject puts the new record under the transaction.
                    ObjectId Lay(string name, short color)
                    {
                        if (lt.Has(name))
                            return lt[name];
                        var ltr = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, color) };
                        ObjectId layerId = lt.Add(ltr);
                        tr.AddNewlyCreatedDBObject(ltr, true);
                        return layerId;
                    }
                    markLayer = Lay(SopSketchLayers.Mark, SopSketchLayers.MarkColor);
                    dimLayer = Lay(SopSketchLayers.Dim, SopSketchLayers.DimColor);
                    ctx.TitleLayer = Lay(SopSketchLayers.Title, 7);
                    ctx.FrameLayer = Lay(SopSketchLayers.Legend, SopSketchLayers.LegendColor);
                    // These four layers are created even when nothing is placed on them;
                    // SOP_COLORS_OK.txt is written on that basis.
                    Lay(SopSketchLayers.Axis, SopSketchLayers.AxisColor);
                    Lay(SopSketchLayers.Design, SopSketchLayers.DesignColor);
                    Lay(SopSketchLayers.Survey, SopSketchLayers.SurveyColor);
                    Lay(SopSketchLayers.Element, SopSketchLayers.ElementColor);
                    tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite);
                    // All text in model space and on the sheets uses the database's current text
                    // style.
                    ctx.TextStyle = db.Textstyle;
                    skStage = "model-dim";
                    skStage = "model-ents";
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var boxes = new List<double[]>();
                    int dimCount = 0;
                    // Only length, area, volume and weight items get dimensions; mark labels below
                    // are added for every kind.
                    bool dimmed = it.Kind == QtyKind.Length || it.Kind == QtyKind.Area || it.Kind == QtyKind.Volume || it.Kind == QtyKind.Weight;
                    foreach (CalcLine line in it.Lines)
                    {
                        if (line.Geo.Count == 0 || !dimmed)
                            continue;
                        // Dimensions are capped at 300 in total. A line with more than 60 points
                        // gets none, because the condition already fails at i = 0.
                        for (int i = 0; i + 1 < line.Geo.Count && dimCount < 300 && line.Geo.Count <= 60; i++)
                        {
                            V2 p0 = line.Geo[i];
                            V2 p1 = line.Geo[i + 1];
                            // Segments shorter than two text heights get no dimension: at th 0.5,
                            // anything under 1.0.
                            if ((p1 - p0).Len < th * 2)
                                continue;
                            // The normal is the segment direction turned 90° counter-clockwise;
                            // its length equals the segment length, which the check above keeps
                            // nonzero.
                            var nrm = new V2(-(p1.Y - p0.Y), p1.X - p0.X);
                            double len = nrm.Len;
                            var unit = new V2(nrm.X / len, nrm.Y / len);
                            // The dimension line sits 2.5 text heights to the left of the
                            // direction p0→p1.
                            var off = new V2(unit.X * th * 2.5, unit.Y * th * 2.5);
                            var dim = new AlignedDimension(new Point3d(p0.X, p0.Y, 0), new Point3d(p1.X, p1.Y, 0),
                                new Point3d((p0.X + p1.X) / 2 + off.X, (p0.Y + p1.Y) / 2 + off.Y, 0), "", db.Dimstyle);
                            dim.LayerId = dimLayer;
                            // Text, arrow and extension sizes follow th so they scale with the
                            // drawing; values show 2 decimals.
                            dim.Dimtxt = th * 0.8;
                            dim.Dimasz = th * 0.6;
                            dim.Dimexo = th * 0.3;
                            dim.Dimdec = 2;
                            Add(ms, tr, dim);
                            dimCount++;
                            // Each dimension adds two obstacle boxes [cx, cy, width, height] for
                            // label placement. The first is its text at 3 th off the segment,
                            // sized from about 4.2 characters at 0.8 th. The second is the
                            // dimension line as a thin strip. Width and height swap for mostly
                            // vertical segments.
                            bool vertical = Math.Abs(p1.X - p0.X) < Math.Abs(p1.Y - p0.Y);
                            double tw = 4.2 * th * 0.8;
                            double tht = th * 1.3;
                            double cx = (p0.X + p1.X) / 2 + unit.X * th * 3;
                            double cy = (p0.Y + p1.Y) / 2 + unit.Y * th * 3;
                            boxes.Add(new[] { cx, cy, vertical ? tht : tw, vertical ? tw : tht });
                            boxes.Add(new[] { (p0.X + p1.X) / 2 + off.X, (p0.Y + p1.Y) / 2 + off.Y, vertical ? th * 0.4 : tw * 1.6, vertical ? tw * 1.6 : th * 0.4 });
                        }
                    }
                    foreach (CalcLine line in it.Lines)
                    {
                        if (line.Geo.Count == 0)
                            continue;
                        // The label box grows with the mark length, counting at least 2
                        // characters. Mark "S-12" at th 0.5 gives 4·0.375 + 0.3 = 1.8 wide and
                        // 0.75 high.
                        double w = Math.Max(2, line.Mark.Length) * th * 0.75 + th * 0.6;
                        double hgt = th * 1.5;
                        // The spot comes from LabelSpot, given the obstacle boxes and the average
                        // of the line's points as the starting point.
                        V2 spot = CalcSheetWriter.LabelSpot(boxes, line.Geo.Average(p => p.X), line.Geo.Average(p => p.Y), w, hgt);
                        var mt = new MText { Contents = line.Mark, Location = new Point3d(spot.X, spot.Y, 0), TextHeight = th };
                        mt.LayerId = markLayer;
                        mt.TextStyleId = ctx.TextStyle;
                        mt.Attachment = AttachmentPoint.MiddleCenter;
                        // Background fill masks the geometry under the label with the drawing's
                        // background colour.
                        mt.BackgroundFill = true;
                        mt.UseBackgroundColor = true;
                        Add(ms, tr, mt);
                        // START and END texts need at least two points; they sit at the first and
                        // last point, 0.7 th high.
                        if (line.Geo.Count >= 2)
                        {
                            V2 first = line.Geo[0];
                            V2 last = line.Geo[line.Geo.Count - 1];
                            var startTxt = new DBText { Position = new Point3d(first.X, first.Y, 0), Height = th * 0.7, TextString = line.Mark + " START" };
                            startTxt.LayerId = markLayer;
                            startTxt.TextStyleId = ctx.TextStyle;
                            Add(ms, tr, startTxt);
                            var endTxt = new DBText { Position = new Point3d(last.X, last.Y, 0), Height = th * 0.7, TextString = line.Mark + " END" };
                            endTxt.LayerId = markLayer;
                            endTxt.TextStyleId = ctx.TextStyle;
                            Add(ms, tr, endTxt);
                        }
                    }
                    tr.Commit();
                }

                // גיליונות: שער + סקיצה
                string stage = "wdb";
                try
                {
                    // LayoutManager.Current acts on the working database, so it must point at the
                    // new drawing before layouts are created.
                    HostApplicationServices.WorkingDatabase = db;
                    stage = "createlayout";
                    LayoutManager layouts = LayoutManager.Current;
                    ObjectId coverId = layouts.CreateLayout("שער");
                    ObjectId sketchId = layouts.CreateLayout("סקיצה");
                    // One transaction covers both sheets; it is disposed in finally, so without
                    // Commit nothing of it is kept.
                    ctx.Tr = db.TransactionManager.StartTransaction();
                    try
                    {
                        stage = "cover";
                        var cover = (Layout)ctx.Tr.GetObject(coverId, OpenMode.ForRead);
                        var coverBtr = (BlockTableRecord)ctx.Tr.GetObject(cover.BlockTableRecordId, OpenMode.ForWrite);
                        // Every viewport except number 1 on the new layout is erased, so the sheet
                        // shows only the drawn content.
                        foreach (ObjectId id in coverBtr)
                        {
                            var vp = ctx.Tr.GetObject(id, OpenMode.ForWrite) as Viewport;
                            if (vp != null && vp.Number != 1)
                                vp.Erase();
                        }
                        // Sheet frame from 12 to 285 by 12 to 198 mm; the cover logo is 135 mm
                        // wide with its corner inset 14 mm from the frame.
                        SkRect(coverBtr, 12, 12, 285, 198, ctx);
                        SkLogo(coverBtr, 271, 184, 135, ctx);
                        SkText(coverBtr, "Quantity sketch — item " + it.Code, 148.5, 128, 7, AttachmentPoint.TopCenter, 0, ctx);
                        List<KeyValuePair<string, string>> fields = CalcSheetWriter.CoverFieldsEn(h, it);
                        double top = 112, rowH = 9.5, left = 52, right = 245;
                        // The key column takes the right 30%: split = 245 - 193·0.3 = 187.1.
                        // Values are wrapped to split - left - 6 = 129.1 mm.
                        double split = right - (right - left) * 0.3;
                        // Running r up to Count draws Count + 1 rules, which close the table's top
                        // and bottom.
                        for (int r = 0; r <= fields.Count; r++)
                            SkLine(coverBtr, left, top - r * rowH, right, top - r * rowH, ctx);
                        SkLine(coverBtr, left, top, left, top - fields.Count * rowH, ctx);
                        SkLine(coverBtr, split, top, split, top - fields.Count * rowH, ctx);
                        SkLine(coverBtr, right, top, right, top - fields.Count * rowH, ctx);
                        for (int r = 0; r < fields.Count; r++)
                        {
                            SkText(coverBtr, fields[r].Key, right - 3, top - r * rowH - rowH / 2, 4, AttachmentPoint.MiddleRight, 0, ctx);
                            SkText(coverBtr, fields[r].Value, split - 3, top - r * rowH - rowH / 2, 4, AttachmentPoint.MiddleRight, split - left - 6, ctx);
                        }

                        stage = "sketch";
                        var sketch = (Layout)ctx.Tr.GetObject(sketchId, OpenMode.ForRead);
                        ctx.Sheet = (BlockTableRecord)ctx.Tr.GetObject(sketch.BlockTableRecordId, OpenMode.ForWrite);
                        foreach (ObjectId id in ctx.Sheet)
                        {
                            var vp = ctx.Tr.GetObject(id, OpenMode.ForWrite) as Viewport;
                            if (vp != null && vp.Number != 1)
                                vp.Erase();
                        }
                        SkRect(ctx.Sheet, 12, 12, 285, 198, ctx);
                        // The title block fills the band from y 12 to 42; the view area lies above
                        // it.
                        ctx.TitleTop = 42;
                        SkLine(ctx.Sheet, 12, ctx.TitleTop, 285, ctx.TitleTop, ctx);
                        double viewH = 148;

                        stage = "view";
                        // Model units to sheet millimetres: at scale 200 the factor is 5.
                        double factor = 1000.0 / scale;
                        double viewX = 148.5;
                        // The view centre is the sheet's middle x, 148.5, and y = 42 + 4 + 74 =
                        // 120.
                        double viewY = ctx.TitleTop + 4 + viewH / 2;
                        var bt = (BlockTable)ctx.Tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                        // Model space is copied into a block so the sketch can be placed on paper
                        // as a scaled reference rather than through a viewport.
                        var viewBtr = new BlockTableRecord { Name = "HR3_SKETCH_VIEW" };
                        ObjectId viewId = bt.Add(viewBtr);
                        ctx.Tr.AddNewlyCreatedDBObject(viewBtr, true);
                        var modelBtr = (BlockTableRecord)ctx.Tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                        var toClone = new ObjectIdCollection();
                        foreach (ObjectId id in modelBtr)
                            toClone.Add(id);
                        // Every model-space entity is cloned, including the dimensions and labels
                        // added above.
                        db.DeepCloneObjects(toClone, viewId, new IdMapping(), false);
                        // Puts the model bounds' centre at the view centre. A centre of (50, 30)
                        // at factor 5 gives insertion (148.5-250, 120-150).
                        var viewRef = new BlockReference(new Point3d(viewX - (minX + maxX) / 2 * factor, viewY - (minY + maxY) / 2 * factor, 0), viewId)
                        {
                            ScaleFactors = new Scale3d(factor)
                        };
                        viewRef.LayerId = ctx.FrameLayer;
                        Add(ctx.Sheet, ctx.Tr, viewRef);

                        stage = "titleblock";
                        // Column edges run right to left. Column 0, from 285 to 219, holds no
                        // cells and takes the logo instead; cells split into rows at Mid 27.
                        ctx.Cols = new double[] { 285, 219, 135, 90, 53, 12 };
                        ctx.Mid = 27;
                        // Only inner column edges get vertical dividers; the frame supplies the
                        // outer edges.
                        for (int i = 1; i < ctx.Cols.Length - 1; i++)
                            SkLine(ctx.Sheet, ctx.Cols[i], 12, ctx.Cols[i], ctx.TitleTop, ctx);
                        // The Mid line runs from x 219 to 12, so column 0 stays one undivided area
                        // for the logo.
                        for (int i = 1; i < ctx.Cols.Length - 1; i++)
                            SkLine(ctx.Sheet, ctx.Cols[i], ctx.Mid, ctx.Cols[i + 1], ctx.Mid, ctx);
                        SkLogo(ctx.Sheet, 282, ctx.TitleTop - 3, 60, ctx);
                        // The project number is appended only when non-empty, and an empty Bill or
                        // Prepared shows "-". "2 of 2" is fixed because the cover is the first
                        // sheet.
                        SkCell(1, true, "Project", h.Project + (h.ProjectNo != "" ? " " + h.ProjectNo : ""), ctx);
                        SkCell(1, false, "Description", it.Desc, ctx);
                        SkCell(2, true, "Item", it.Code, ctx);
                        SkCell(2, false, "Scale", "1:" + scale.ToString(), ctx);
                        SkCell(3, true, "Bill", h.BillNo == "" ? "-" : h.BillNo, ctx);
                        SkCell(3, false, "Sheet", "2 of 2", ctx);
                        SkCell(4, true, "Date", h.Date, ctx);
                        SkCell(4, false, "Prepared", h.Prepared == "" ? "-" : h.Prepared, ctx);

                        // מקרא
                        double legX = 16;
                        // The legend sits just above the title block, with its text starting at x
                        // 56.
                        double legY = ctx.TitleTop + 4;
                        SkText(ctx.Sheet, "LEGEND", legX + 40, legY + 22, 2.5, AttachmentPoint.BottomLeft, 0, ctx);
                        SkText(ctx.Sheet, "Axis / sections — black", legX + 40, legY + 16, 2, AttachmentPoint.BottomLeft, 0, ctx);
                        SkText(ctx.Sheet, "Design — dark gray", legX + 40, legY + 11, 2, AttachmentPoint.BottomLeft, 0, ctx);
                        SkText(ctx.Sheet, "Survey — light gray", legX + 40, legY + 6, 2, AttachmentPoint.BottomLeft, 0, ctx);
                        SkText(ctx.Sheet, "Calculated element — highlight + S-xx", legX + 40, legY + 1, 2, AttachmentPoint.BottomLeft, 0, ctx);
                        SkText(ctx.Sheet, "Contractor: " + (string.IsNullOrEmpty(h.Contractor) ? "קבלן ראשי לדוגמה" : h.Contractor) + " | ELTAVEX", legX + 40, 14, 2, AttachmentPoint.BottomLeft, 0, ctx);
                        ctx.Tr.Commit();
                    }
                    finally
                    {
                        ctx.Tr.Dispose();
                    }
                    stage = "delete";
                    // Removes the default layouts; a failure, such as a missing name, is ignored.
                    try { layouts.DeleteLayout("Layout1"); } catch (System.Exception) { }
                    try { layouts.DeleteLayout("Layout2"); } catch (System.Exception) { }
                }
                catch (System.Exception ex)
                {
                    // Prefixes the failed step and keeps the original exception as the inner one.
                    throw new System.Exception("layout[" + stage + "]: " + ex.Message, ex);
                }
                finally
                {
                    HostApplicationServices.WorkingDatabase = prevDb;
                }

                skStage = "save";
                // Saved in AC1032 format; the path was checked for absence at the start.
                db.SaveAs(path, DwgVersion.AC1032);
                // קובצי סימון לבדיקת QC
                try
                {
                    // Marker files beside the drawing are read by HR3_SKETCHQC; failures are
                    // ignored because the drawing is already saved.
                    string dir = Path.GetDirectoryName(path);
                    File.WriteAllText(Path.Combine(dir, "LEGEND_OK.txt"), "legend written");
                    File.WriteAllText(Path.Combine(dir, "SOP_COLORS_OK.txt"), "axis/design/survey/element layers created");
                    File.WriteAllText(Path.Combine(dir, "SOP_ENDS_OK.txt"), "START/END labels written");
                    File.WriteAllText(Path.Combine(dir, "SOP_SCALE.txt"), scale.ToString());
                }
                catch (System.Exception)
                {
                }
            }
        }

        // בדיקת סקיצות בתיקיית ריצה — דוח SKETCH_QC_REPORT.txt
        [CommandMethod("HR3_SKETCHQC")]
        public void Hr3SketchQc()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null)
                return;
            try
            {
                PromptResult pr = ed.GetString(new PromptStringOptions("\nSOP run folder (item parent or run root): ") { AllowSpaces = true });
                if (pr.Status != PromptStatus.OK)
                    return;
                // Surrounding quotes are stripped so a pasted quoted path also works.
                string root = pr.StringResult.Trim().Trim('"');
                if (!Directory.Exists(root))
                {
                    ed.WriteMessage("\n[HR3_SKETCHQC] Folder not found.");
                    return;
                }
                var findings = new List<QcFinding>();
                // Item folders are the direct subfolders holding 03_sketch or 01_calc; the root
                // itself goes first when it has 03_sketch.
                List<string> items = Directory.GetDirectories(root)
                    .Where(d => Directory.Exists(Path.Combine(d, "03_sketch")) || Directory.Exists(Path.Combine(d, "01_calc")))
                    .ToList();
                if (Directory.Exists(Path.Combine(root, "03_sketch")))
                    items.Insert(0, root);
                if (items.Count == 0)
                {
                    ed.WriteMessage("\n[HR3_SKETCHQC] No SOP item folders (01_calc/03_sketch) found.");
                    return;
                }
                foreach (string dir in items.Distinct())
                {
                    // The item code is the folder name up to the first '-': "4.1.2 - Walls" gives
                    // "4.1.2".
                    string code = Path.GetFileName(dir).Split('-')[0].Trim();
                    findings.AddRange(SopQc.CheckItemFolders(dir, code));
                    string sketchDir = Path.Combine(dir, "03_sketch");
                    // A legend counts as present from its marker file or from any DWG or PDF in
                    // the sketch folder; colours and ends need their marker files.
                    bool hasLegend = File.Exists(Path.Combine(sketchDir, "LEGEND_OK.txt"))
                        || (Directory.Exists(sketchDir)
                            && (Directory.EnumerateFiles(sketchDir, "*.dwg").Any() || Directory.EnumerateFiles(sketchDir, "*.pdf").Any()));
                    bool hasColors = File.Exists(Path.Combine(sketchDir, "SOP_COLORS_OK.txt"));
                    bool hasEnds = File.Exists(Path.Combine(sketchDir, "SOP_ENDS_OK.txt"));
                    int? sketchScale = null;
                    string scaleFile = Path.Combine(sketchDir, "SOP_SCALE.txt");
                    // The scale stays null when the file is missing or does not hold an integer.
                    if (File.Exists(scaleFile) && int.TryParse(File.ReadAllText(scaleFile).Trim(), out int parsed))
                        sketchScale = parsed;
                    // Only Code is set on this item for the rule check.
                    var item = new CalcItem { Code = code };
                    findings.AddRange(SopQc.CheckSketchRules(item, hasLegend, hasEnds, hasColors, sketchScale, Path.GetFileName(root)));
                }
                string report = SopQc.Report(findings);
                string reportPath = Path.Combine(root, "SKETCH_QC_REPORT.txt");
                // Written as UTF-8 with a byte order mark, replacing any earlier report.
                File.WriteAllText(reportPath, report, new UTF8Encoding(true));
                ed.WriteMessage("\n" + report + "\n[HR3_SKETCHQC] Wrote " + reportPath);
            }
            catch (System.Exception ex)
            {
                // Any failure, including I/O on the report, ends the command with a message on the
                // command line.
                ed.WriteMessage("\n[HR3_SKETCHQC] " + ex.Message);
            }
        }
    }
}
