/*
 * Two AutoCAD commands draw road markings into the current space: a striped crosswalk, and an
 * accessible bus stop with tactile pads and a cross-hatched stop box. Each checks the licence,
 * collects points and values from the editor, then builds every entity inside one transaction that
 * is committed only at the end. If an exception is thrown, it is logged and the uncommitted
 * transaction is discarded, so nothing partial is kept. DrawPad and DrawWarning are helpers for
 * the bus stop; they take the open space and transaction from their caller.
 */
using Autodesk.AutoCAD.Runtime; using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.Colors;
using System; using System.Collections.Generic; using System.Linq;
namespace SelteRio {
    public partial class MainApp : IExtensionApplication {
        [CommandMethod("DDP_CROSSWALK")]
        public void DrawCrosswalkOnly() {
            // If the licence check fails, the command returns before any prompt is shown.
            if (!Licensing.Check()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument; Editor ed = doc.Editor; Database db = doc.Database;
            try {
                var ptOpts = new PromptPointOptions(Lang.T("\nבחר קצה ימני של מעבר החצייה בכביש: ", "\nRight edge of the crosswalk: "));
                var ptRes = Prompts.Pt(ed, ptOpts); if (ptRes.Status != PromptStatus.OK) return;
                // The base point shows a rubber band from the right edge, and the distance to this
                // point becomes the crossing width.
                var ptOpts2 = new PromptPointOptions(Lang.T("\nבחר קצה שמאלי של המעבר (רוחב החצייה): ", "\nLeft edge of the crosswalk (crossing width): ")) { UseBasePoint = true, BasePoint = ptRes.Value };
                var ptRes2 = Prompts.Pt(ed, ptOpts2); if (ptRes2.Status != PromptStatus.OK) return;
                // Only the side of the edge line this point lies on is used; its distance from the
                // edge is ignored.
                var ptOpts3 = new PromptPointOptions(Lang.T("\nבחר כיוון חצייה (לקביעת אורך הזברות): ", "\nCrossing direction (sets stripe length): ")) { UseBasePoint = true, BasePoint = ptRes.Value };
                var ptRes3 = Prompts.Pt(ed, ptOpts3); if (ptRes3.Status != PromptStatus.OK) return;
                var dblOpts = new PromptDoubleOptions(Lang.T("\nהזן אורך פסי הזברה (מטרים): ", "\nStripe length in meters: ")) { AllowNegative = false, AllowZero = false, DefaultValue = 3.0 };
                var dblRes = Prompts.Dbl(ed, dblOpts); if (dblRes.Status != PromptStatus.OK) return;
                // dir is the unit vector from the right edge to the left edge, and the stripes are
                // stepped along it.
                double width = ptRes.Value.DistanceTo(ptRes2.Value); Vector3d dir = (ptRes2.Value - ptRes.Value).GetNormal();
                Vector3d normal = new Vector3d(-dir.Y, dir.X, 0);
                // normal starts as dir turned 90° counter-clockwise and is flipped when the third
                // point lies on the other side, so it points toward the chosen crossing side.
                if ((ptRes3.Value - ptRes.Value).DotProduct(normal) < 0) normal = -normal;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The group dictionary is opened for write because a new group is added to it
                    // for this crosswalk.
                    var cm = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite); var gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                    var grp = new Group("*", true); gd.SetAt("*", grp); tr.AddNewlyCreatedDBObject(grp, true);
                    var ly = GetLayer(db, tr, "Elralia_Crosswalk", 7, LineWeight.LineWeight030, true, "Continuous");

                    // Using ZAxis as the reference gives a signed counter-clockwise angle from the
                    // X axis to dir, which is used to rotate each stripe.
                    double ang = Vector3d.XAxis.GetAngleTo(dir, Vector3d.ZAxis);
                    
                    // A negative length builds the stripe on the right of the edge, where normal
                    // was flipped.
                    double stripeLen = dblRes.Value * normal.DotProduct(new Vector3d(-dir.Y, dir.X, 0));
                    // Stripes start 0.5 in and step by 1.0. For a width of 5.0, x takes 0.5, 1.5,
                    // 2.5 and 3.5, which gives four stripes. A width of 1.0 or less draws none.
                    for (double x = 0.5; x < width - 0.5; x++)
                    {
                        // Each stripe is built at the origin with no rotation, so it can be turned
                        // about the origin first.
                        var r = CreateRect(0.5, stripeLen, 0, Point3d.Origin, 0);
                        r.LayerId = ly; r.ColorIndex = 7;
                        r.TransformBy(Matrix3d.Rotation(ang, Vector3d.ZAxis, Point3d.Origin));
                        // The move comes after the rotation, so the rotation pivots about the
                        // origin and not about the placed stripe.
                        r.TransformBy(Matrix3d.Displacement((ptRes.Value + dir * x).GetAsVector()));
                        cm.AppendEntity(r); tr.AddNewlyCreatedDBObject(r, true); grp.Append(r.ObjectId);
                        
                        // One solid hatch is made per stripe and added to the space and
                        // transaction before its boundary is attached.
                        var h_s = new Hatch(); h_s.SetDatabaseDefaults(); h_s.ColorIndex = 7; h_s.LayerId = ly; cm.AppendEntity(h_s); tr.AddNewlyCreatedDBObject(h_s, true);
                        // The hatch's outer loop refers to the stripe rectangle by ObjectId. Both
                        // the rectangle and the hatch join the group.
                        h_s.SetHatchPattern(HatchPatternType.PreDefined, "SOLID"); var hoid_s = new ObjectIdCollection(); hoid_s.Add(r.ObjectId); h_s.AppendLoop(HatchLoopTypes.Outermost, hoid_s); h_s.EvaluateHatch(true); grp.Append(h_s.ObjectId);
                    }
                    tr.Commit(); ed.WriteMessage(Lang.T("\n[OK] מעבר חצייה (זברות) שורטט בהצלחה.", "\n[OK] Crosswalk created."));
                }
            }
            catch (System.Exception ex) { Log.Write(ex); }
        }

        [CommandMethod("DDP_BUS_ACC")]
        public void DrawAccessibleBusStop() {
            if (!Licensing.Check()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument; Editor ed = doc.Editor; Database db = doc.Database;
            try {
                var ptOpts = new PromptPointOptions(Lang.T("\nבחר נקודה על המדרכה (מרכז תחנת האוטובוס): ", "\nPoint on the sidewalk (bus stop center): ")); var ptRes = Prompts.Pt(ed, ptOpts); if (ptRes.Status != PromptStatus.OK) return;
                var angOpts = new PromptAngleOptions(Lang.T("\nכיוון זרימת התנועה (לאורך המדרכה): ", "\nTraffic direction (along the sidewalk): ")) { BasePoint = ptRes.Value, UseBasePoint = true }; var angRes = Prompts.Ang(ed, angOpts); if (angRes.Status != PromptStatus.OK) return;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var cm = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite); var gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                    var grp = new Group("*", true); gd.SetAt("*", grp); tr.AddNewlyCreatedDBObject(grp, true);
                    // d is the unit traffic direction from the entered angle, and p is d turned
                    // 90° counter-clockwise, across the sidewalk.
                    Vector3d d = new Vector3d(Math.Cos(angRes.Value), Math.Sin(angRes.Value), 0); Vector3d p = new Vector3d(-d.Y, d.X, 0);
                    var ly = GetLayer(db, tr, "Elralia_Tactile_Yellow", 2, LineWeight.ByLineWeightDefault, true, "Continuous");

                    // Tactile Dots
                    Point3d loc = ptRes.Value;
                    // The two pads sit 5.5 ahead of and 2.5 behind the picked point along d.
                    Point3d pad1 = loc + d * 5.5; Point3d pad2 = loc - d * 2.5;
                    // Each pad is placed 1.0 back along d and 0.4 across along p from its pad
                    // point. For angle 0 and a pick at the origin, the points passed are (4.5,
                    // 0.4) and (-3.5, 0.4).
                    DrawPad(cm, tr, pad1 - d * 1.0 + p * 0.4, angRes.Value, ly, 253); DrawPad(cm, tr, pad2 - d * 1.0 + p * 0.4, angRes.Value, ly, 253);
                    // Each warning strip is passed a point 0.55 back along d, with the same 0.4
                    // offset across as its pad.
                    DrawWarning(cm, tr, pad1 - d * 0.55 + p * 0.4, angRes.Value, ly); DrawWarning(cm, tr, pad2 - d * 0.55 + p * 0.4, angRes.Value, ly);

                    // Road Markings
                    var marksLayer = GetLayer(db, tr, "Elralia_RoadMarks", 2, LineWeight.ByLineWeightDefault, true, "Continuous");
                    // The stop box point is set 7.5 back along d, half the 15.0 size passed, and
                    // 2.5 across on the -p side.
                    var stopBox = CreateRect(15.0, 2.5, angRes.Value, loc - d * 7.5 - p * 2.5, 0);
                    stopBox.LayerId = marksLayer; stopBox.ColorIndex = 2; stopBox.ConstantWidth = 0.1; cm.AppendEntity(stopBox); tr.AddNewlyCreatedDBObject(stopBox, true); grp.Append(stopBox.ObjectId);
                    // This and the next hatch both fill the stop box with user-defined lines
                    // spaced 1.0 apart, at +45° and −45° from the traffic angle, so together they
                    // form a diagonal cross-hatch.
                    var h1 = new Hatch(); h1.SetDatabaseDefaults(); h1.ColorIndex = 2; h1.LayerId = stopBox.LayerId; cm.AppendEntity(h1); tr.AddNewlyCreatedDBObject(h1, true); h1.SetHatchPattern(HatchPatternType.UserDefined, "_USER"); h1.PatternAngle = angRes.Value + Math.PI / 4; h1.PatternSpace = 1.0; var hoid1 = new ObjectIdCollection(); hoid1.Add(stopBox.ObjectId); h1.AppendLoop(HatchLoopTypes.Outermost, hoid1); h1.EvaluateHatch(true); grp.Append(h1.ObjectId);
                    var h2 = new Hatch(); h2.SetDatabaseDefaults(); h2.ColorIndex = 2; h2.LayerId = stopBox.LayerId; cm.AppendEntity(h2); tr.AddNewlyCreatedDBObject(h2, true); h2.SetHatchPattern(HatchPatternType.UserDefined, "_USER"); h2.PatternAngle = angRes.Value - Math.PI / 4; h2.PatternSpace = 1.0; var hoid2 = new ObjectIdCollection(); hoid2.Add(stopBox.ObjectId); h2.AppendLoop(HatchLoopTypes.Outermost, hoid2); h2.EvaluateHatch(true); grp.Append(h2.ObjectId);

                    tr.Commit(); ed.WriteMessage(Lang.T("\n[OK] תחנת אוטובוס נגישה (20ג) שורטטה בהצלחה.", "\n[OK] Accessible bus stop created."));
                }
            }
            catch (System.Exception ex) { Log.Write(ex); }
        }
        /// <summary>
        /// DrawPad adds a 2.0 by 2.0 rectangle at pt, rotated by ang, with the given layer and
        /// colour index. It adds no hatch and does not put the rectangle in a group.
        /// </summary>
        private void DrawPad(BlockTableRecord btr, Transaction tr, Point3d pt, double ang, ObjectId layer, int color) { var r = CreateRect(2.0, 2.0, ang, pt, 0); r.LayerId = layer; r.ColorIndex = color; btr.AppendEntity(r); tr.AddNewlyCreatedDBObject(r, true); }
        private void DrawWarning(BlockTableRecord btr, Transaction tr, Point3d pt, double ang, ObjectId layer) {
            // The warning strip's outline uses colour index 2 regardless of the layer passed in.
            var r = CreateRect(1.1, 0.6, ang, pt, 0); r.LayerId = layer; r.ColorIndex = 2; btr.AppendEntity(r); tr.AddNewlyCreatedDBObject(r, true);
            var h = new Hatch(); h.SetDatabaseDefaults(); h.ColorIndex=2; h.LayerId=layer;
            btr.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);
            // The dot pattern scale follows GlobalScale, so the dot density changes with that
            // setting, while the strip size stays fixed at 1.1 by 0.6. The scale is set before the
            // pattern, which takes it up when it is set.
            h.PatternScale = 0.05 * GlobalScale; h.SetHatchPattern(HatchPatternType.PreDefined, "DOTS");
            // The DOTS hatch is bounded by the strip rectangle through its ObjectId, so the
            // rectangle has to be appended before this loop is built.
            var oids = new ObjectIdCollection(); oids.Add(r.ObjectId);
            h.AppendLoop(HatchLoopTypes.Outermost, oids); h.EvaluateHatch(true);
        }
    }
}
