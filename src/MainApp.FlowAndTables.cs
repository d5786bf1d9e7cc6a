/*
 * Adds three drawing commands that share one pattern: each stops unless Licensing.Check passes,
 * takes the active document, asks for input through the Prompts helpers with bilingual text from
 * Lang.T, and scales what it draws by MainApp.GlobalScale. DDP_FLOW places arrow block references
 * at fixed steps along a picked curve and gathers them into one new group. DDP_TABLE_PRO works out
 * parking requirements from counts and areas the user types in. It then tallies the designed items
 * from entities tagged with xdata under AppName and draws a colour-coded balance table.
 * DDP_SIGN_TABLE counts tagged sign entities by sign number and lists them in a quantity table.
 * Both table commands read the tags in a read-only OpenCloseTransaction first and then write the
 * table in a separate transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcRx = Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace SelteRio
{
    public partial class MainApp : IExtensionApplication
    {
        /// <summary>
        /// Asks for one-way or two-way flow and a centerline curve, then draws all arrows in one
        /// transaction. An exception leaves that transaction uncommitted, so it is disposed without
        /// changes, and the error is logged with a short message.
        /// </summary>
        [CommandMethod("DDP_FLOW")]
        public void DrawTrafficFlow()
        {
            if (!Licensing.Check()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                PromptKeywordOptions pOpts = new PromptKeywordOptions(Lang.T("\nבחר זרימת תנועה: ", "\nTraffic flow: "));
                // Only the exact string "2Way" sets the two-way branch below; any other accepted
                // keyword is treated as one-way.
                pOpts.Keywords.Add("1Way"); pOpts.Keywords.Add("2Way"); pOpts.Keywords.Default = "2Way";
                var res = Prompts.Kw(ed, pOpts);
                if (res.Status != PromptStatus.OK) return;
                bool is2Way = res.StringResult == "2Way";

                PromptEntityOptions eOpts = new PromptEntityOptions(Lang.T("\nבחר ציר מסלול מרכזי (אמצע הכביש): ", "\nSelect the road centerline: "));
                // Exact-match false accepts any Curve subclass, since later steps use only Curve's
                // distance, point and derivative methods.
                eOpts.SetRejectMessage(Lang.T("\nסוג ישות לא מתאים.", "\nWrong object type.")); eOpts.AddAllowedClass(typeof(Curve), false);
                var eRes = Prompts.Ent(ed, eOpts);
                if (eRes.Status != PromptStatus.OK) return;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    
                    DBDictionary groups = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                    // The group is selectable and keyed "*" rather than under a fixed name; it is
                    // put into the dictionary and the transaction before any entity is appended to
                    // it.
                    Group flowGrp = new Group("*", true);
                    groups.SetAt("*", flowGrp);
                    tr.AddNewlyCreatedDBObject(flowGrp, true);

                    Curve curve = tr.GetObject(eRes.ObjectId, OpenMode.ForRead) as Curve;
                    ObjectId layId = GetLayer(db, tr, "Elralia_RoadMarks", (short)7, LineWeight.ByLineWeightDefault, true, "Continuous"); ObjectId arrowBtrId = CreateArrowBlock(db, tr);
                    // Length is taken as the distance at EndParam, so the loops below step by
                    // distance along the curve, not by parameter.
                    double totalLength = curve.GetDistanceAtParameter(curve.EndParam);
                    // arrowCount is floor(length / 8), so a curve shorter than 8 gets no arrows; a
                    // length of 50 gives candidates at 8, 16, ..., 48.
                    double spacing = 8.0; int arrowCount = (int)Math.Floor(totalLength / spacing);

                    if (is2Way)
                    {
                        // Two-way flow also adds a polyline built from the picked curve by
                        // GetLightweightPolyline, on a dashed layer, with a linetype scale of 0.5
                        // × GlobalScale so the dash size follows the drawing scale.
                        using (Polyline offsetLine = GetLightweightPolyline(curve, tr))
                        {
                            offsetLine.LayerId = GetLayer(db, tr, "Elralia_RoadMarks_Dashed", (short)7, (LineWeight)30, true, "DASHED");
                            offsetLine.ColorIndex = 7;
                            offsetLine.LinetypeScale = 0.5 * MainApp.GlobalScale;
                            ms.AppendEntity(offsetLine); tr.AddNewlyCreatedDBObject(offsetLine, true);
                            flowGrp.Append(offsetLine.ObjectId);
                        }

                        // The lane offset is a fixed 1.25 units on each side of the centerline.
                        double laneOffset = 1.25;
                        for (int i = 1; i <= arrowCount; i++)
                        {
                            // Stations within 1 unit of the curve's end are skipped: a length of
                            // 48.5 gives a count of 6, but 48 ≥ 47.5, so only 5 stations get
                            // arrows.
                            double dist = i * spacing; if (dist >= totalLength - 1.0) continue;
                            // The direction is the unit tangent, found by mapping the point back
                            // to a parameter and normalising the first derivative there.
                            Point3d pt = curve.GetPointAtDist(dist); Vector3d dir = curve.GetFirstDerivative(curve.GetParameterAtPoint(pt)).GetNormal();
                            // Turning the tangent 90° counterclockwise in XY gives the left-hand
                            // normal. Adding it places an arrow left of the travel direction;
                            // subtracting places it right. Z is ignored, so this works in plan.
                            Vector3d perp = new Vector3d(-dir.Y, dir.X, 0.0);
                            // With Z as the reference, GetAngleTo gives the counterclockwise angle
                            // from the X axis in the range 0 to 2π, which serves as the block
                            // rotation; adding π turns the arrow for the opposite lane.
                            double angle = Vector3d.XAxis.GetAngleTo(dir, Vector3d.ZAxis); double angleBack = angle + Math.PI;

                            BlockReference arrow1 = new BlockReference(pt + (perp * laneOffset), arrowBtrId) { Rotation = angle, ScaleFactors = new Scale3d(MainApp.GlobalScale) };
                            arrow1.LayerId = layId;
                            ms.AppendEntity(arrow1); tr.AddNewlyCreatedDBObject(arrow1, true);
                            flowGrp.Append(arrow1.ObjectId);

                            // The second arrow mirrors the first across the centerline and points
                            // back, so each station gets one arrow per direction.
                            BlockReference arrow2 = new BlockReference(pt - (perp * laneOffset), arrowBtrId) { Rotation = angleBack, ScaleFactors = new Scale3d(MainApp.GlobalScale) };
                            arrow2.LayerId = layId;
                            ms.AppendEntity(arrow2); tr.AddNewlyCreatedDBObject(arrow2, true);
                            flowGrp.Append(arrow2.ObjectId);
                        }
                    }
                    else
                    {
                        // One-way places a single arrow on the centerline itself, pointing from
                        // the curve's start toward its end, with the same spacing and end rule.
                        for (int i = 1; i <= arrowCount; i++)
                        {
                            double dist = i * spacing; if (dist >= totalLength - 1.0) continue;
                            Point3d pt = curve.GetPointAtDist(dist); Vector3d dir = curve.GetFirstDerivative(curve.GetParameterAtPoint(pt)).GetNormal();
                            double angle = Vector3d.XAxis.GetAngleTo(dir, Vector3d.ZAxis);

                            BlockReference arrow = new BlockReference(pt, arrowBtrId) { Rotation = angle, ScaleFactors = new Scale3d(MainApp.GlobalScale) };
                            arrow.LayerId = layId;
                            ms.AppendEntity(arrow); tr.AddNewlyCreatedDBObject(arrow, true);
                            flowGrp.Append(arrow.ObjectId);
                        }
                    }

                    // Commit comes only after every arrow is appended, so an earlier failure
                    // leaves the drawing unchanged.
                    tr.Commit();
                    ed.WriteMessage(Lang.T("\n[OK] זרימת תנועה וחיצים פוזרו בהצלחה.", "\n[OK] Flow arrows placed."));
                }
            }
            catch (Exception ex) { Log.Write(ex); ed.WriteMessage(Lang.T("\n[!] שגיאה בפריסת תנועה.", "\n[!] Error placing flow arrows.")); }
        }

        /// <summary>
        /// Collects four non-negative values and an insertion point; cancelling any prompt returns
        /// before anything is read or drawn. It then computes requirements, counts designed items
        /// and writes a 7×5 table.
        /// </summary>
        [CommandMethod("DDP_TABLE_PRO")]
        public void CreateSmartComplianceTable()
        {
            if (!Licensing.Check()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                var intOpts = new PromptIntegerOptions(Lang.T("\nהזן כמות יחידות דיור עד 85 מ\"ר: ", "\nDwelling units up to 85 m²: ")) { DefaultValue = 0 }; intOpts.AllowNegative = false;
                var res85 = Prompts.Int(ed, intOpts); if (res85.Status != PromptStatus.OK) return;

                var intOpts2 = new PromptIntegerOptions(Lang.T("\nהזן כמות יחידות דיור מעל 85 מ\"ר: ", "\nDwelling units over 85 m²: ")) { DefaultValue = 0 }; intOpts2.AllowNegative = false;
                var resOver85 = Prompts.Int(ed, intOpts2); if (resOver85.Status != PromptStatus.OK) return;

                var dblOpts = new PromptDoubleOptions(Lang.T("\nהזן שטח מסחר במ\"ר: ", "\nRetail area in m²: ")) { DefaultValue = 0.0 }; dblOpts.AllowNegative = false;
                var resRetail = Prompts.Dbl(ed, dblOpts); if (resRetail.Status != PromptStatus.OK) return;

                var dblOpts2 = new PromptDoubleOptions(Lang.T("\nהזן שטח תעסוקה/משרדים במ\"ר: ", "\nOffice/employment area in m²: ")) { DefaultValue = 0.0 }; dblOpts2.AllowNegative = false;
                var resOffice = Prompts.Dbl(ed, dblOpts2); if (resOffice.Status != PromptStatus.OK) return;

                var ptRes = Prompts.Pt(ed, Lang.T("\nבחר נקודה להנחת טבלת מאזן חניה חכמה: ", "\nInsertion point for the parking balance table: ")); if (ptRes.Status != PromptStatus.OK) return;

                int v85 = res85.Value; int vOver85 = resOver85.Value; double retailArea = resRetail.Value; double officeArea = resOffice.Value;

                // Requirement calculation based on Israel Planning Law & SI 1918
                int reqStall = (int)Math.Ceiling(v85 * 1.0 + vOver85 * 1.5 + (retailArea / 30.0) + (officeArea / 40.0));
                
                // Accessible stalls are split into reqA1 and reqA2 by the band reqStall falls in;
                // below 6 both stay zero, and the 76–100 and 101–150 bands give the same pair.
                // Example: 10 small units, 4 large and 90 m² retail give 10 + 6 + 3 = 19, so reqA1
                // = 1 and reqA2 = 0. Above 300, each gains one per full 100: 450 gives
                // floor(150/100) = 1, so 4 and 3.
                int reqA1 = 0; int reqA2 = 0;
                int totalUnits = v85 + vOver85;
                if (reqStall >= 6 && reqStall <= 30) { reqA1 = 1; reqA2 = 0; }
                else if (reqStall >= 31 && reqStall <= 75) { reqA1 = 1; reqA2 = 1; }
                else if (reqStall >= 76 && reqStall <= 100) { reqA1 = 2; reqA2 = 1; }
                else if (reqStall >= 101 && reqStall <= 150) { reqA1 = 2; reqA2 = 1; }
                else if (reqStall >= 151 && reqStall <= 200) { reqA1 = 2; reqA2 = 2; }
                else if (reqStall >= 201 && reqStall <= 300) { reqA1 = 3; reqA2 = 2; }
                else if (reqStall > 300) { reqA1 = 3 + (int)Math.Floor((reqStall - 300) / 100.0); reqA2 = 2 + (int)Math.Floor((reqStall - 300) / 100.0); }

                int totalReqA = reqA1 + reqA2;
                // Bicycles are one per dwelling plus one per started 250 m² of retail and office
                // together; the example gives 14 + ceil(0.36) = 15.
                int reqBike = totalUnits + (int)Math.Ceiling((retailArea + officeArea) / 250.0);
                // Both motorcycle terms round up; the example gives ceil(1.4) + ceil(0.9) = 2 + 1
                // = 3.
                int reqMoto = (int)Math.Ceiling(totalUnits / 10.0) + (int)Math.Ceiling((retailArea + officeArea) / 100.0);
                // Service stalls are required only when there is retail: at least one, otherwise
                // one per started 400 m², so 90 m² gives 1 and 900 m² gives 3.
                int reqOper = retailArea > 0 ? Math.Max(1, (int)Math.Ceiling(retailArea / 400.0)) : 0;

                // The designed tallies stay zero when no tagged entity is found, so every status
                // cell still compares against its requirement.
                int desPrivate = 0; 
                int desOper = 0; 
                int desAccessible = 0;
                int desBike = 0; 
                int desMoto = 0;

                // Selects entities carrying xdata under AppName; the loop reads the type tag at
                // index 1 and the optional extra string at index 2.
                PromptSelectionResult psr = ed.SelectAll(new SelectionFilter(new[] { new TypedValue(1001, AppName) }));
                if (psr.Status == PromptStatus.OK && psr.Value != null)
                {
                    // Objects are only opened for reading here; the commit just closes them.
                    using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        foreach (SelectedObject so in psr.Value)
                        {
                            Entity ent = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Entity;
                            if (ent?.XData != null)
                            {
                                TypedValue[] xd = ent.XData.AsArray();
                                string type = xd.Length > 1 ? xd[1].Value.ToString() : "";
                                // A two-wheeler row carries its stall count as the extra string.
                                int rowStalls = int.TryParse(xd.Length > 2 ? xd[2].Value as string : null, out int n) ? n : 1;
                                // Stalls carry "V3" xdata followed by "STALL|..."; regular stalls count as private,
                                // all other stalls as accessible.
                                if (type == V3Category && xd.Length > 2)
                                {
                                    // The continue below stops a V3 stall from also being counted
                                    // by the named-type checks; a V3 entry whose string lacks the
                                    // "STALL|" prefix falls through to those checks.
                                    string v3 = xd[2].Value as string;
                                    if (v3 != null && v3.StartsWith("STALL|"))
                                    {
                                        if (v3.StartsWith("STALL|REG|")) desPrivate++; else desAccessible++;
                                        continue;
                                    }
                                }
                                // Private, Accessible and Oper add one per entity, while Bike and
                                // Moto add rowStalls, which is 1 when the extra string is missing
                                // or not an integer; other type tags are ignored.
                                if (type == "Private") desPrivate++;
                                else if (type == "Accessible") desAccessible++;
                                else if (type == "Bike") desBike += rowStalls;
                                else if (type == "Moto") desMoto += rowStalls;
                                else if (type == "Oper") desOper++;
                            }
                        }
                        tr.Commit();
                    }
                }

                // The table is written in its own transaction, after the read-only counting pass
                // has finished.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    Table table = new Table { Position = ptRes.Value };
                    table.SetDatabaseDefaults();
                    // The 7 rows are the title, the headers and five data rows. The 5 columns run
                    // right to left, from Use in column 4 to Status in column 0, and Status is
                    // designed minus required.
                    table.SetSize(7, 5);
                    table.SetRowHeight(3.5 * MainApp.GlobalScale);
                    table.Columns[0].Width = 15.0 * MainApp.GlobalScale; table.Columns[1].Width = 15.0 * MainApp.GlobalScale; table.Columns[2].Width = 15.0 * MainApp.GlobalScale; table.Columns[3].Width = 45.0 * MainApp.GlobalScale; table.Columns[4].Width = 25.0 * MainApp.GlobalScale;
                    // The title row is merged across all five columns.
                    table.Cells[0, 0].TextString = Lang.T("מאזן חניה אוטומטי - חוק תכנון ובניה ות\"י 1918", "Parking balance - Planning & Building regulations and SI 1918"); table.MergeCells(CellRange.Create(table, 0, 0, 0, 4));
                    table.Cells[1, 4].TextString = Lang.T("שימוש", "Use"); table.Cells[1, 3].TextString = Lang.T("תקן / בסיס חישוב", "Standard / basis"); table.Cells[1, 2].TextString = Lang.T("דרושים", "Required"); table.Cells[1, 1].TextString = Lang.T("מתוכננים", "Designed"); table.Cells[1, 0].TextString = Lang.T("סטטוס", "Status");
                    // Private cars are required as reqStall minus the accessible total; in the
                    // example this is 19 − 1 = 18.
                    table.Cells[2, 4].TextString = Lang.T("רכב פרטי", "Private cars"); table.Cells[2, 3].TextString = Lang.T($"מגורים: {v85}x1.0 + {vOver85}x1.5 | מסחר: {retailArea}/30 | משרדים: {officeArea}/40", $"Residential: {v85}x1.0 + {vOver85}x1.5 | Retail: {retailArea}/30 | Offices: {officeArea}/40"); table.Cells[2, 2].TextString = (reqStall - totalReqA).ToString(); table.Cells[2, 1].TextString = desPrivate.ToString(); table.Cells[2, 0].TextString = (desPrivate - (reqStall - totalReqA)).ToString();
                    // Accessible stalls are part of reqStall, not on top of it. Row 2 therefore asks
                    // for the rest, and row 6 compares private plus accessible against reqStall.
                    table.Cells[3, 4].TextString = Lang.T("חניית נכים (מתוך הסה\"כ)", "Accessible (of total)"); table.Cells[3, 3].TextString = Lang.T($"ת\"י 1918 (מתוך {reqStall} דרושים): {reqA1} רגיל, {reqA2} גבוה", $"SI 1918 (of {reqStall} required): {reqA1} car, {reqA2} van"); table.Cells[3, 2].TextString = totalReqA.ToString(); table.Cells[3, 1].TextString = desAccessible.ToString(); table.Cells[3, 0].TextString = (desAccessible - totalReqA).ToString();
                    // Bicycles and motorcycles are summed on both sides, so a surplus of one type
                    // hides a shortfall of the other; the example requires 15 + 3 = 18.
                    table.Cells[4, 4].TextString = Lang.T("דו גלגלי (אופניים/אופנועים)", "Two-wheelers (bicycles/motorcycles)"); table.Cells[4, 3].TextString = Lang.T("מגורים: 1 ליח\"ד (אופניים), 1 ל-10 (אופנועים)", "Residential: 1 per unit (bicycles), 1 per 10 (motorcycles)"); table.Cells[4, 2].TextString = (reqBike + reqMoto).ToString(); table.Cells[4, 1].TextString = (desBike + desMoto).ToString(); table.Cells[4, 0].TextString = ((desBike + desMoto) - (reqBike + reqMoto)).ToString();
                    table.Cells[5, 4].TextString = Lang.T("חניה תפעולית", "Service vehicles"); table.Cells[5, 3].TextString = Lang.T("1 לכל 400 מ\"ר מסחר", "1 per 400 m² retail"); table.Cells[5, 2].TextString = reqOper.ToString(); table.Cells[5, 1].TextString = desOper.ToString(); table.Cells[5, 0].TextString = (desOper - reqOper).ToString();
                    table.Cells[6, 4].TextString = Lang.T("סה\"כ חניות רכב במגרש", "Total car stalls on site"); table.Cells[6, 3].TextString = Lang.T("רכב פרטי + חניות נכים פיזיות במגרש", "Private + accessible stalls drawn"); table.Cells[6, 2].TextString = reqStall.ToString(); table.Cells[6, 1].TextString = (desPrivate + desAccessible).ToString(); table.Cells[6, 0].TextString = ((desPrivate + desAccessible) - reqStall).ToString();

                    // Each status cell holds an integer written by ToString, so TryParse succeeds
                    // for rows 2–6; the title and header rows are left out. The cast to CellRange
                    // is what allows the background to be set.
                    for (int r = 2; r <= 6; r++)
                    {
                        if (int.TryParse(table.Cells[r, 0].TextString, out int diff))
                        {
                            if (diff < 0) ((CellRange)table.Cells[r, 0]).BackgroundColor = Color.FromColorIndex(ColorMethod.ByAci, 1); // Red for deficits
                            else if (diff >= 0) ((CellRange)table.Cells[r, 0]).BackgroundColor = Color.FromColorIndex(ColorMethod.ByAci, 3); // Green for compliance
                        }
                    }

                    // The table is appended only after every cell is filled and coloured.
                    ms.AppendEntity(table); tr.AddNewlyCreatedDBObject(table, true);
                    tr.Commit();
                    ed.WriteMessage(Lang.T("\n[OK] טבלת מאזן חכמה שורטטה בהצלחה.", "\n[OK] Parking balance table created."));
                }
            }
            catch (Exception ex) { ed.WriteMessage(Lang.T("\n[!] שגיאה: " + ex.Message, "\n[!] Error: " + ex.Message)); }
        }

        /// <summary>
        /// Counts sign entities by sign number and writes a two-column quantity table; an exception
        /// is logged but no message is shown.
        /// </summary>
        [CommandMethod("DDP_SIGN_TABLE")]
        public void CreateSignTable()
        {
            if (!Licensing.Check()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            try
            {
                PromptPointResult ptRes = Prompts.Pt(ed, Lang.T("\nבחר נקודה להנחת טבלת תמרורים: ", "\nInsertion point for the sign table: "));
                if (ptRes.Status != PromptStatus.OK) return;

                // Keys are the raw index-2 strings under the default ordinal, case-sensitive
                // comparer, so numbers differing only in case get separate rows.
                Dictionary<string, int> signCounts = new Dictionary<string, int>();
                PromptSelectionResult psr = ed.SelectAll(new SelectionFilter(new[] { new TypedValue(1001, AppName) }));
                
                if (psr.Status == PromptStatus.OK && psr.Value != null)
                {
                    using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        foreach (SelectedObject so in psr.Value)
                        {
                            Entity ent = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Entity;
                            if (ent?.XData != null)
                            {
                                TypedValue[] xd = ent.XData.AsArray();
                                // Only entities tagged "TrafficSignBlock" that carry a third xdata
                                // item are counted.
                                if (xd.Length > 2 && xd[1].Value.ToString() == "TrafficSignBlock")
                                {
                                    string signNum = xd[2].Value.ToString();
                                    if (signCounts.ContainsKey(signNum)) signCounts[signNum]++;
                                    else signCounts[signNum] = 1;
                                }
                            }
                        }
                        tr.Commit();
                    }
                }

                // This returns before the write transaction, so a drawing without signs gets a
                // message instead of an empty table.
                if (signCounts.Count == 0) { ed.WriteMessage(Lang.T("\n[ELTAVEX] לא נמצאו תמרורים בשרטוט.", "\n[ELTAVEX] No signs found in the drawing.")); return; }

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    Table table = new Table { Position = ptRes.Value };
                    table.SetDatabaseDefaults();
                    // There is one row per distinct sign number plus the title and header rows, so
                    // three sign numbers give a 5×2 table.
                    table.SetSize(signCounts.Count + 2, 2);
                    table.SetRowHeight(2.5 * MainApp.GlobalScale);
                    table.Columns[0].Width = 10.0 * MainApp.GlobalScale; table.Columns[1].Width = 15.0 * MainApp.GlobalScale;
                    table.Cells[0, 0].TextString = Lang.T("טבלת כמויות תמרורים ושלטים", "Sign quantities"); table.MergeCells(CellRange.Create(table, 0, 0, 0, 1));
                    table.Cells[1, 0].TextString = Lang.T("כמות", "Qty"); table.Cells[1, 1].TextString = Lang.T("מספר תמרור", "Sign no.");

                    int row = 2;
                    // Rows follow the dictionary's enumeration; the sign numbers are not sorted.
                    foreach (KeyValuePair<string, int> kvp in signCounts)
                    {
                        table.Cells[row, 0].TextString = kvp.Value.ToString();
                        table.Cells[row, 1].TextString = kvp.Key;
                        row++;
                    }

                    ms.AppendEntity(table); tr.AddNewlyCreatedDBObject(table, true);
                    tr.Commit();
                }
            }
            catch (Exception ex) { Log.Write(ex); }
        }
    }
}
