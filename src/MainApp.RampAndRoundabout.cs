/*
 * Adds two drawing commands to the MainApp partial class. Each returns at once unless
 * Licensing.Check passes, then gathers its input through the Prompts helpers and opens one
 * transaction on the current space. DDP_RAMP takes a picked curve and a traffic keyword and turns
 * the curve into a polyline. It picks a road width from the path length and traffic type, then
 * draws the centerline with parallel curbs, walls and, for long two-way ramps, a median pair.
 * DDP_ROUNDABOUT takes a center point and two radii and draws concentric circles with a hatched
 * apron ring.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System;

namespace SelteRio
{
    public partial class MainApp : IExtensionApplication
    {
        [CommandMethod("DDP_RAMP")]
        public void DrawSmartRamp()
        {
            // The command stops silently when the check fails, before any prompt or document
            // access.
            if (!Licensing.Check()) return;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            try
            {
                // 1. Select Centerline
                var peo = new PromptEntityOptions(Lang.T("\nבחר קו מרכז לרמפה: ", "\nSelect the ramp centerline: "));
                peo.SetRejectMessage(Lang.T("\nסוג ישות לא מתאים.", "\nWrong object type."));
                // Passing false for exact match lets any Curve subclass through, such as lines,
                // arcs and polylines, and rejects everything else with the message above.
                peo.AddAllowedClass(typeof(Curve), false);
                var per = Prompts.Ent(ed, peo);
                // Cancel or any other non-OK status ends the command with nothing drawn.
                if (per.Status != PromptStatus.OK) return;

                // 2. Select Type
                var pko = new PromptKeywordOptions(Lang.T("\nתנועה: ", "\nTraffic: "));
                pko.Keywords.Add("OneWay");
                pko.Keywords.Add("TwoWay");
                // TwoWay is set as the default keyword, and only the exact string TwoWay later
                // counts as two-way traffic.
                pko.Keywords.Default = "TwoWay";
                var pkr = Prompts.Kw(ed, pko);
                if (pkr.Status != PromptStatus.OK) return;

                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Database db = doc.Database;
                    // The current space is opened for write so every new entity goes into
                    // whichever space is active, model or a layout.
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                    Entity selectedEnt = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;

                    // 3. Convert to LightweightPolyline and Fillet it
                    var poly = GetLightweightPolyline(selectedEnt, tr);
                    // A null result means the selected curve could not be turned into a polyline.
                    // Returning inside the using block disposes the transaction without commit, so
                    // nothing is added.
                    if (poly == null)
                    {
                        ed.WriteMessage(Lang.T("\n[!] שגיאה בהמרת הקו.", "\n[!] Could not convert the curve."));
                        return;
                    }

                    double len = poly.Length;
                    // The 25 threshold is compared with the polyline length in drawing units, not
                    // scaled by GlobalScale, and it also decides whether a median is drawn.
                    bool isShort = len < 25.0;
                    bool isTwo = pkr.StringResult == "TwoWay";

                    // Width table: two-way is 6.0 when short and 6.4 otherwise, and one-way is 3.5
                    // or 4.0. Example: a 30-unit two-way path gives 6.4 and halfW 3.2, while a
                    // 20-unit one-way path gives 3.5 and halfW 1.75.
                    double totalW = isTwo
                        ? (isShort ? 6.0 : 6.4)
                        : (isShort ? 3.5 : 4.0);
                    double halfW = totalW / 2.0;

                    // Apply slight fillet to the path to avoid abrupt 90-degree drawing turns
                    var filletedCenter = MathAutoFillet(poly, 4.0);
                    // The filleted copy, not the selected entity, is added as the centerline and
                    // is the base for every offset below. The selected entity itself is left
                    // unchanged.
                    filletedCenter.SetDatabaseDefaults();
                    filletedCenter.LayerId = GetLayer(db, tr, "Elralia_Ramp_Center", 1, LineWeight.ByLineWeightDefault, true, "Continuous");
                    btr.AppendEntity(filletedCenter);
                    tr.AddNewlyCreatedDBObject(filletedCenter, true);

                    // 4. Offset (Parallel outline)
                    try
                    {
                        // GetOffsetCurves can return several curves for one distance, so each
                        // result is cast and added separately, and any result that is not a Curve
                        // is skipped.
                        var leftOffsets = filletedCenter.GetOffsetCurves(halfW);
                        foreach (var o in leftOffsets)
                        {
                            var oCurve = o as Curve;
                            if (oCurve != null)
                            {
                                oCurve.SetDatabaseDefaults();
                                oCurve.LayerId = GetLayer(db, tr, "Elralia_Ramp_Curbs", 7, LineWeight.ByLineWeightDefault, true, "Continuous");
                                btr.AppendEntity(oCurve);
                                tr.AddNewlyCreatedDBObject(oCurve, true);
                            }
                        }

                        // The negated distance puts this set on the opposite side of the
                        // centerline from the previous one.
                        var rightOffsets = filletedCenter.GetOffsetCurves(-halfW);
                        foreach (var o in rightOffsets)
                        {
                            var oCurve = o as Curve;
                            if (oCurve != null)
                            {
                                oCurve.SetDatabaseDefaults();
                                oCurve.LayerId = GetLayer(db, tr, "Elralia_Ramp_Curbs", 7, LineWeight.ByLineWeightDefault, true, "Continuous");
                                btr.AppendEntity(oCurve);
                                tr.AddNewlyCreatedDBObject(oCurve, true);
                            }
                        }

                        // 5. Walls (Offset half apron from curb)
                        var leftWalls = filletedCenter.GetOffsetCurves(halfW + 0.3);
                        // Walls sit 0.3 beyond each curb. With halfW 3.2 that is 3.5 on each side,
                        // and with halfW 1.75 it is 2.05.
                        foreach (var o in leftWalls)
                        {
                            var oCurve = o as Curve;
                            if (oCurve != null)
                            {
                                oCurve.SetDatabaseDefaults();
                                oCurve.LayerId = GetLayer(db, tr, "Elralia_Ramp_Walls", 3, LineWeight.ByLineWeightDefault, true, "Continuous");
                                // Only polyline results get a drawn width of 0.05 times
                                // GlobalScale; other curve types are added without one.
                                if (oCurve is Polyline pLink) pLink.ConstantWidth = 0.05 * GlobalScale;
                                btr.AppendEntity(oCurve);
                                tr.AddNewlyCreatedDBObject(oCurve, true);
                            }
                        }

                        var rightWalls = filletedCenter.GetOffsetCurves(-(halfW + 0.3));
                        foreach (var o in rightWalls)
                        {
                            var oCurve = o as Curve;
                            if (oCurve != null)
                            {
                                oCurve.SetDatabaseDefaults();
                                oCurve.LayerId = GetLayer(db, tr, "Elralia_Ramp_Walls", 3, LineWeight.ByLineWeightDefault, true, "Continuous");
                                if (oCurve is Polyline pLink) pLink.ConstantWidth = 0.05 * GlobalScale;
                                btr.AppendEntity(oCurve);
                                tr.AddNewlyCreatedDBObject(oCurve, true);
                            }
                        }

                        // 6. Islands (if TwoWay and length >= 25m)
                        if (isTwo && !isShort)
                        {
                            // Median lines sit 0.25 to each side of the centerline, leaving a 0.5
                            // gap. They appear only for two-way traffic on a path at least 25
                            // long.
                            var islands1 = filletedCenter.GetOffsetCurves(0.25);
                            foreach (var o in islands1)
                            {
                                var oCurve = o as Curve;
                                if (oCurve != null)
                                {
                                    oCurve.SetDatabaseDefaults();
                                    oCurve.LayerId = GetLayer(db, tr, "Elralia_Ramp_Median", 2, LineWeight.ByLineWeightDefault, true, "Continuous");
                                    btr.AppendEntity(oCurve);
                                    tr.AddNewlyCreatedDBObject(oCurve, true);
                                }
                            }

                            var islands2 = filletedCenter.GetOffsetCurves(-0.25);
                            foreach (var o in islands2)
                            {
                                var oCurve = o as Curve;
                                if (oCurve != null)
                                {
                                    oCurve.SetDatabaseDefaults();
                                    oCurve.LayerId = GetLayer(db, tr, "Elralia_Ramp_Median", 2, LineWeight.ByLineWeightDefault, true, "Continuous");
                                    btr.AppendEntity(oCurve);
                                    tr.AddNewlyCreatedDBObject(oCurve, true);
                                }
                            }
                        }
                    }
                    catch (System.Exception ex1) { Log.Write(ex1); ed.WriteMessage(Lang.T("\n[!] שגיאה מערכתית בפקודת רמפה.", "\n[!] Ramp command error.")); return; }

                    // An error in the offset block returns before this commit, so no partial ramp
                    // is kept.
                    tr.Commit();
                    // Reached only after a successful commit.
                    ed.WriteMessage(Lang.T("\n[OK] רמפה משורטטת בהצלחה.", "\n[OK] Ramp created."));
                }
            }
            catch (System.Exception ex)
            {
                // Errors from the prompts, the conversion or the transaction land here. The using
                // block has already disposed any uncommitted transaction by then, so it adds
                // nothing.
                Log.Write(ex);
                ed.WriteMessage(Lang.T("\n[!] שגיאה מערכתית בפקודת רמפה.", "\n[!] Ramp command error."));
            }
        }

        [CommandMethod("DDP_ROUNDABOUT")]
        public void DrawRoundabout()
        {
            if (!Licensing.Check()) return;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                var pPt = new PromptPointOptions(Lang.T("\nבחר מרכז מעגל תנועה: ", "\nRoundabout center: "));
                var rPt = Prompts.Pt(ed, pPt);
                if (rPt.Status != PromptStatus.OK) return;
                // The picked point is in the current UCS; the circles are built in WCS.
                Point3d centre = ToWcs(ed, rPt.Value);

                // AllowNegative and AllowZero set to false keep both radii above zero, so the
                // comparison and the later subtraction work on positive values.
                var pRadOut = new PromptDoubleOptions(Lang.T("\nרדיוס חיצוני: ", "\nOuter radius: ")) { AllowNegative = false, AllowZero = false, DefaultValue = 15.0 };
                var rRadOut = Prompts.Dbl(ed, pRadOut);
                if (rRadOut.Status != PromptStatus.OK) return;

                var pRadIn = new PromptDoubleOptions(Lang.T("\nרדיוס אי תנועה: ", "\nCentral island radius: ")) { AllowNegative = false, AllowZero = false, DefaultValue = 8.0 };
                var rRadIn = Prompts.Dbl(ed, pRadIn);
                if (rRadIn.Status != PromptStatus.OK) return;

                // Equal radii are rejected too. For example, outer 15 with island 8 passes, while
                // 8 with 8 stops here before any transaction opens.
                if (rRadIn.Value >= rRadOut.Value)
                {
                    ed.WriteMessage(Lang.T(
                        "\n[!] רדיוס האי חייב להיות קטן מהרדיוס החיצוני.",
                        "\n[!] Island radius must be smaller than the outer radius."));
                    return;
                }

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                    // Both layer ids are fetched once and shared by the rings and the hatch below.
                    ObjectId layCurb = GetLayer(db, tr, "Elralia_Curb", 7, LineWeight.LineWeight030, true, "Continuous");
                    ObjectId layApron = GetLayer(db, tr, "Elralia_Apron", 14, LineWeight.ByLineWeightDefault, true, "Continuous");

                    // Centerlines (reference only)
                    Circle cCtr = new Circle
                    {
                        Center = centre,
                        Radius = rRadOut.Value * GlobalScale,
                        LayerId = GetLayer(db, tr, "Elralia_CenterLine", 1, LineWeight.ByLineWeightDefault, true, "Continuous"),
                        ColorIndex = 1
                    };
                    // This reference circle uses the outer radius times GlobalScale, so the
                    // defaults of 15 with a scale of 1 give a radius of 15.
                    btr.AppendEntity(cCtr);
                    tr.AddNewlyCreatedDBObject(cCtr, true);

                    // Island curb ring
                    Circle cExt = new Circle
                    {
                        Center = centre,
                        Radius = rRadIn.Value * GlobalScale,
                        LayerId = layCurb,
                        ColorIndex = 7,
                        Thickness = 0.15 * GlobalScale
                    };
                    // The circle at the island radius carries a thickness of 0.15 scaled units and
                    // later serves as the hatch's outer boundary.
                    btr.AppendEntity(cExt);
                    tr.AddNewlyCreatedDBObject(cExt, true);

                    // Inner island ring
                    if (rRadIn.Value > 2.0)
                    {
                        // The test keeps the inner radius, island minus 2, above zero. An island
                        // of 8 gives an inner ring of 6 and an apron band 2 wide, both times
                        // GlobalScale.
                        try
                        {
                            Circle cInt = new Circle
                            {
                                Center = centre,
                                Radius = (rRadIn.Value - 2.0) * GlobalScale,
                                LayerId = layCurb,
                                ColorIndex = 7
                            };
                            btr.AppendEntity(cInt);
                            tr.AddNewlyCreatedDBObject(cInt, true);

                            // Apron hatch between the two rings
                            Hatch apron = new Hatch();
                            apron.SetDatabaseDefaults();
                            apron.ColorIndex = 14;
                            apron.LayerId = layApron;
                            // The hatch is appended and registered before its loops are added,
                            // because AppendLoop with object ids needs the hatch and the boundary
                            // circles to be in the database already.
                            btr.AppendEntity(apron);
                            tr.AddNewlyCreatedDBObject(apron, true);

                            apron.SetHatchPattern(HatchPatternType.PreDefined, "AR-B816");
                            apron.PatternScale = 0.1 * GlobalScale;

                            // Each loop holds a single circle id. The island circle becomes the
                            // outermost loop and the inner ring a default loop, so the pattern
                            // fills only the band between them.
                            var outerLoop = new ObjectIdCollection();
                            outerLoop.Add(cExt.ObjectId);
                            var innerLoop = new ObjectIdCollection();
                            innerLoop.Add(cInt.ObjectId);

                            apron.AppendLoop(HatchLoopTypes.Outermost, outerLoop);
                            apron.AppendLoop(HatchLoopTypes.Default, innerLoop);
                            // EvaluateHatch runs after both loops exist, so the computed fill
                            // accounts for the inner boundary as well as the outer one.
                            apron.EvaluateHatch(true);
                        }
                        catch (System.Exception ex1) { Log.Write(ex1); }
                    }

                    // An error inside the inner-ring block is only logged, so this commit still
                    // keeps the two circles drawn first, plus anything the block added before the
                    // error.
                    tr.Commit();
                    ed.WriteMessage(Lang.T("\n[OK] כיכר שורטטה בהצלחה.", "\n[OK] Roundabout created."));
                }
            }
            catch (System.Exception ex)
            {
                // Unlike the ramp command, a failure here is only logged, with no message on the
                // command line.
                Log.Write(ex);
            }
        }
    }
}
