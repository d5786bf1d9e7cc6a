/*
 * Implements two AutoCAD commands that read polylines tagged with XData whose first two values are
 * AppName and V3Category and whose third is a pipe-separated descriptor. HR3_PARKCHK loads a lot
 * boundary, optional obstacles and every tagged stall in the current space, and rebuilds each
 * stall's vertex order from its stored points. It then validates only the user-picked stalls with
 * ParkOptimizer.Validate and draws their envelopes and failure flags. HR3_BOQPARK turns tagged
 * stalls, aisles and arrows into BOQ line items, counts shared painted edges once, and exports
 * report files. Both commands check the license first, log any exception and end with a Geo
 * summary line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
 
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
// Fully qualified to avoid ambiguity (AutoCAD & WinForms)
using AcApp=Autodesk.AutoCAD.ApplicationServices.Application;
using SelteRio.V3;

namespace SelteRio
{
    public partial class MainApp : IExtensionApplication
    {
        // HR3_PARKCHK — בודק תאים שנבחרו מפריסה v2/v3: מתאים אותם למכשולים+גבול, מתקן או מסמן אדום.
        [CommandMethod("HR3_PARKCHK")]
        public void V3ParkCheck()
        {
            if(!Licensing.Check())return;
            Document doc=AcApp.DocumentManager.MdiActiveDocument;
            Editor ed=doc.Editor;Database db=doc.Database;
            try{
                var pre=new PromptEntityOptions(Lang.T("\nבחר גבול חניון: ","\nSelect lot boundary: "));
                pre.SetRejectMessage("\nCurve only.");pre.AddAllowedClass(typeof(Curve),false);
                var res=Prompts.Ent(ed,pre);if(res.Status!=PromptStatus.OK)return;
                var psr=ed.GetSelection(new PromptSelectionOptions{MessageForAdding=Lang.T("\nבחר תאי חניה לבדיקה (שכבת HR3_STALL*): ","\nSelect stalls to check: ")});
                if(psr.Status!=PromptStatus.OK)return;
                var pso=ed.GetSelection(new PromptSelectionOptions{MessageForAdding=Lang.T("\nבחר עמודים/מכשולים (Enter = ללא): ","\nSelect columns/obstacles (Enter = none): ")});
                // Only Cancel aborts here; if the selection ends with any other non-OK status, the
                // check runs with no obstacles, because obstacles are read only when the status is
                // OK.
                if(pso.Status==PromptStatus.Cancel)return;
                var veh=PickVehicle(ed);if(veh==null)return;
                var lay=new V3.Layout{Spec=new AngleSpec{Angle=90}};
                var obs=new List<Obstacle>();var chosen=new List<(Stall,ObjectId)>();
                List<V2> lot;
                using(var tr=db.TransactionManager.StartOpenCloseTransaction()){
                    lot=ClosedPoly((Curve)tr.GetObject(res.ObjectId,OpenMode.ForRead));
                    // מכשולים שנבחרו (לא בהכרח נעולים)
                    if(pso.Status==PromptStatus.OK)foreach(var id in pso.Value.GetObjectIds()){
                        var op=EntityOutline((Entity)tr.GetObject(id,OpenMode.ForRead));
                        // A closing vertex that repeats the first one within 1e-6 is dropped, so
                        // the outline is not closed twice.
                        var dd=op[0]-op[op.Count-1];if(dd.Len<1e-6)op.RemoveAt(op.Count-1);
                        // An outline with absolute area up to 2.0 square units counts as a column:
                        // a 0.6 x 0.6 post (0.36) qualifies, a 2 x 2 block (4.0) does not.
                        obs.Add(new Obstacle{Poly=op,IsColumn=Math.Abs(Geom.Area(op))<=2.0});
                    }
                    var ms=(BlockTableRecord)tr.GetObject(db.CurrentSpaceId,OpenMode.ForRead);
                    // Every tagged stall in the current space goes into the layout, so the picked
                    // stalls are checked against their neighbours. Only stalls whose ids are in
                    // this set are validated.
                    var picked=new HashSet<ObjectId>(psr.Value.GetObjectIds());
                    foreach(ObjectId id in ms){
                        var o=tr.GetObject(id,OpenMode.ForRead);var pl=o as Polyline;
                        if(pl==null||pl.XData==null)continue;
                        // Only polylines whose first two XData values are AppName and V3Category are v3
                        // objects; anything shorter or tagged otherwise is skipped.
                        var x=pl.XData.AsArray();if(x.Length<3||(string)x[0].Value!=AppName||(string)x[1].Value!=V3Category)continue;
                        // The descriptor needs at least five fields: type STALL, kind, number, and
                        // two "x,y" points that anchor the orientation.
                        var t=((string)x[2].Value).Split('|');if(t.Length<5||t[0]!="STALL")continue;
                        // ORIENTATION REBUILD: even if XData roles are wrong, rebuild poly as
                        // [0]=front-left,[1]=front-right,[2]=back-right,[3]=back-left with near side = aisle.
                        var raw=Enumerable.Range(0,pl.NumberOfVertices).Select(i=>{var q=pl.GetPoint2dAt(i);return new V2(q.X,q.Y);}).ToList();
                        var ntrue=P(t[3]);var atrue=P(t[4]);
                        // The vertex nearest the stored near point becomes the start. For raw
                        // [A,B,C,D] with C nearest, i0=2 and the rotation gives [C,D,A,B].
                        int i0=raw.Select((q,i)=>new{q,i}).OrderBy(x=>(x.q-ntrue).Len).First().i;
                        var poly=Enumerable.Concat(raw.Skip(i0),raw.Take(i0)).ToList();
                        // [0]-[1] edge is a width edge; if far from atrue, fix orientation
                        var dA0=(poly[1]-atrue).Len;var dB0=(poly[poly.Count-1]-atrue).Len;
                        // Reversing and then moving the last element to the front keeps the start
                        // vertex first while flipping direction. [C,D,A,B] reverses to [B,A,D,C]
                        // and rotates to [C,B,A,D], so B, the vertex closer to atrue, becomes
                        // index 1.
                        if(dA0>dB0){poly.Reverse();poly=Enumerable.Concat(poly.Skip(poly.Count-1),poly.Take(poly.Count-1)).ToList();}
                        V2 axUnit=(poly[1]-poly[0]).Unit;
                        // The cross product of the unit edge direction with poly[0] is the signed
                        // perpendicular offset of the front line from the origin.
                        double normalP=V2.Cross(axUnit,poly[0]);
                        // Row packs the front-edge angle in hundredths of a radian times 100000
                        // plus the offset in tenths. For axis (1,0) and poly[0]=(5,12.34), the
                        // angle term is 0 and the offset is round(123.4)=123, so Row=123. Stalls
                        // on the same front line share a Row, and U orders them along it.
                        var st=new Stall{Poly=poly,Kind=t[1],No=int.Parse(t[2]),
                            FrontMid=(poly[0]+poly[1])*0.5,
                            Axis=(poly[3]-poly[0]).Unit,
                            Row=(int)Math.Round(Math.Atan2(axUnit.Y,axUnit.X)*100.0)*100000+(int)Math.Round(normalP*10.0),
                            U=V2.Dot(poly[0],axUnit)};
                        lay.Stalls.Add(st);
                        if(picked.Contains(id))chosen.Add((st,id));
                    }
                }
                if(chosen.Count==0){ed.WriteMessage(Lang.T("\n[!] לא נבחרו תאי HR3 (נוצרים ע\"י HR3_PARKOPT).","\n[!] No HR3 stalls selected."));return;}
                // fix:true asks the validator to work out repairs; only the chosen stalls are
                // checked, with maxStalls passed as 1000.
                var results=ParkOptimizer.Validate(lot,obs,lay,veh,maxStalls:1000,tryFix:true,only:chosen.Select(x=>x.Item1).ToList());
                using(var tr=db.TransactionManager.StartTransaction()){
                    var ms=(BlockTableRecord)tr.GetObject(db.CurrentSpaceId,OpenMode.ForWrite);
                    var lswept=GetLayer(db,tr,"HR3_SWEPT_ENVELOPE",1,LineWeight.LineWeight035,true);
                    var lflag=GetLayer(db,tr,"HR3_FLAG",1,LineWeight.ByLineWeightDefault,true);
                    foreach(var cres in results){
                        // Each envelope is drawn green (ACI 3) when the stall passed and red (ACI
                        // 1) when it failed.
                        foreach(var env in cres.Res.Envelope){var pl=PL(env,true,lswept);pl.ColorIndex=cres.Ok?3:1;Add(ms,tr,pl);}
                        // The flag position comes from the first picked stall with the result's
                        // number, so repeated numbers all land on that first stall.
                        var cp=Geom.Centroid(chosen.First(x=>x.Item1.No==cres.No).Item1.Poly);
                        if(!cres.Ok){
                            // The flag shows the required widening formatted to two decimals, for
                            // example "+0.25", or "2M" when no positive widening was computed. It
                            // sits one unit above the centroid.
                            Add(ms,tr,new MText{Contents=cres.FixWiden>0?"+"+D(cres.FixWiden,"0.00"):"2M",Location=new Point3d(cp.X,cp.Y+1.0,0),TextHeight=0.4,ColorIndex=1,LayerId=lflag});
                        }
                        ed.WriteMessage($"\n   #{cres.No}: "+(cres.Ok?Lang.T("תקין","OK"):cres.Why+" -> "+cres.Fix));
                    }
                    tr.Commit();
                }
                // "fixable" counts failed stalls that came with a positive widening value.
                Geo(ed,$"cmd=PARKCHK veh={veh.Code} n={results.Count} ok_n={results.Count(v=>v.Ok)} fixable={results.Count(v=>!v.Ok&&v.FixWiden>0)} ok=1");
            }catch(Exception ex){Log.Write(ex,"HR3_PARKCHK");ed.WriteMessage("\n[!] HR3_PARKCHK error: "+ex.Message);}
            // Parses an "x,y" pair with the invariant culture. A malformed value throws, and the
            // command's catch block reports it.
            V2 P(string q){var s=q.Split(',');return new V2(double.Parse(s[0],IC),double.Parse(s[1],IC));}
        }

        // HR3_BOQPARK — BOQ/כמויות של פריסת HR3 (אשכולות XData שיצרה v3)
        [CommandMethod("HR3_BOQPARK")]
        public void V3BoqPark()
        {
            if(!Licensing.Check())return;
            Document doc=AcApp.DocumentManager.MdiActiveDocument;
            Editor ed=doc.Editor;Database db=doc.Database;
            try{
                var psr=ed.GetSelection(new PromptSelectionOptions{MessageForAdding=Lang.T("\nבחר את הפריסה (Enter = כל אובייקטי HR3 בשרטוט): ","\nSelect the layout (Enter = all HR3 objects): ")});
                // Cancel stops the command; any other non-OK status falls back to scanning the
                // whole current space.
                if(psr.Status==PromptStatus.Cancel)return;
                var items=new Dictionary<string,Boq.BoqItemResult>();
                // Gets or creates an item by code. The first call for a code fixes its
                // description, unit and calculation type.
                Boq.BoqItemResult It(string code,string he,string unit,string calc){
                    if(!items.TryGetValue(code,out Boq.BoqItemResult r))items[code]=r=new Boq.BoqItemResult{Item=new Boq.BoqItem{Code=code,Description=he,Unit=unit,Calc=calc,Layer="HR3_*",PriceSource="לאישור"}};
                    return r;
                }
                // Appends a measurement with a 1-based running index, storing the same value as
                // raw and final quantity.
                void M(Boq.BoqItemResult r,Entity o,double q,string f,V2 loc)
                {
                    r.Measurements.Add(new Boq.BoqMeasurement{Index=r.Measurements.Count+1,
                        Handle=o.Handle.ToString(),EntityType=o.GetType().Name,
                        Raw=q,Final=q,Formula=f,X=loc.X,Y=loc.Y});
                }
                // Holds painted edges keyed by their rounded endpoints, each with its length,
                // source polyline and midpoint.
                var outlines=new Dictionary<string,(double,Entity,V2)>();
                using(var tr=db.TransactionManager.StartOpenCloseTransaction()){
                    var cands=psr.Status!=PromptStatus.OK?((BlockTableRecord)tr.GetObject(db.CurrentSpaceId,OpenMode.ForRead)).Cast<ObjectId>():psr.Value.GetObjectIds();
                    foreach(ObjectId id in cands){
                        var o=tr.GetObject(id,OpenMode.ForRead);
                        var pl=o as Polyline;if(pl==null||pl.XData==null)continue;
                        var x=pl.XData.AsArray();if(x.Length<3||(string)x[0].Value!=AppName||(string)x[1].Value!=V3Category)continue;
                        // Unlike the stall check, the field count is not tested here, and STALL
                        // entries read t[1] directly.
                        var t=((string)x[2].Value).Split('|');
                        var pts=Enumerable.Range(0,pl.NumberOfVertices).Select(i=>{var q=pl.GetPoint2dAt(i);return new V2(q.X,q.Y);}).ToList();
                        V2 cc=Geom.Centroid(pts);
                        if(t[0]=="STALL"){
                            string kind=t[1];
                            // REG maps to V3-01, ACC to V3-02, and every other kind to V3-03.
                            M(It(kind=="REG"?"V3-01":kind=="ACC"?"V3-02":"V3-03",kind=="REG"?"מקום חניה רגיל (סימון וצביעה)":kind=="ACC"?"מקום חניה נגיש לרכב רגיל (כולל מעבר)":"מקום חניה נגיש לרכב גבוה (כולל מעבר)","יח'","COUNT"),pl,1,"1",cc);
                            M(It("V3-04","שטח תאי חניה","מ\"ר","AREA"),pl,Math.Round(pl.Area,3),D(pl.Area,"0.000")??"",cc);
                            // Each non-REG stall also adds one sign to V3-06.
                            if(kind!="REG")M(It("V3-06","תמרור 437 + סמל נגישות צבוע (לכל חניה נגישה)","יח'","COUNT"),pl,1,"1",cc);
                            // painted boundary = the odd edges (i=1,3) — length for BOQ
                            for(int i=0;i<pts.Count;i++){
                                var p1=pts[i];var p2=pts[(i+1)%pts.Count];
                                // Only edges starting at odd vertex indexes count; for a
                                // four-vertex stall these are 1→2 and 3→0.
                                bool frame=i%2==1;
                                if(!frame)continue; // only count the FAR edge (painted)
                                // Endpoints are rounded to one decimal and sorted, so an edge
                                // shared by two stalls yields one key whichever way it is
                                // traversed. For example, (1.04,2) and (1.0,2.0) both become
                                // "1.0,2.0".
                                var key=string.Join(";",new[]{p1,p2}.Select(p=>D(p.X,"0.0")+","+D(p.Y,"0.0")).OrderBy(x=>x,StringComparer.Ordinal));
                                if(!outlines.ContainsKey(key))outlines[key]=((p2-p1).Len,pl,(p1+p2)*0.5);
                            }
                        }else if(t[0]=="AISLE"||t[0]=="XAISLE"){
                            M(It("V3-05","שטח מעברי נסיעה (כולל מעברים רוחביים)","מ\"ר","AREA"),pl,Math.Round(pl.Area,3),D(pl.Area,"0.000"),cc);
                        }else if(t[0]=="ARROW"){
                            M(It("V3-08","חץ כיוון צבוע","יח'","COUNT"),pl,1,"1",cc);
                        }
                    }
                }
                // Each unique painted edge becomes one V3-07 length measurement, credited to the
                // first stall that contributed it.
                foreach(var (len,poly,cc) in outlines.Values){
                    M(It("V3-07","קווי סימון תאים (רוחב 10-12 ס\"מ - לאישור)","מ'","LENGTH"),poly,Math.Round(len,3),D(len,"0.000"),cc);
                }
                var items2=items.Values.OrderBy(r=>r.Item.Code).ToList();
                // Codes that never appeared total 0 in the summary.
                double TQ(string c)=>items.TryGetValue(c,out var r)?r.Total:0;
                if(items2.Count==0){ed.WriteMessage(Lang.T("\n[!] לא נמצאו אובייקטי HR3 (צור פריסה ב-HR3_PARKOPT).","\n[!] No HR3 objects."));Geo(ed,"cmd=BOQPARK n=0 ok=0");return;}
                string outDir=System.IO.Path.Combine(DwgInfo.BaseDir(db),BoqApp);
                string stamp=DwgInfo.Name(db)+"_"+System.DateTime.Now.ToString("yyyyMMdd_HHmmss",IC);
                var envDir=Environment.GetEnvironmentVariable("HR3_BOQ_DIR");
                // A non-empty HR3_BOQ_DIR environment variable replaces the default folder beside
                // the drawing.
                if(!string.IsNullOrEmpty(envDir))outDir=envDir;
                var info=new Boq.BoqReportInfo{DrawingName=DwgInfo.FileName(db),Project=DwgInfo.Name(db),
                    Note="כמויות מפריסת HRAM Pro 3.0. מחירים: לאישור."};
                var files=Boq.BoqExport.ExportAll(outDir,stamp,info,items2);
                foreach(var r in items2)ed.WriteMessage($"\n   {r.Item.Code}  {r.Item.Description}: {D(r.Total,"0.##")} {r.Item.Unit} ({r.Measurements.Count})");
                foreach(var f in files)ed.WriteMessage("\n   -> "+f);
                // The summary marks ok=1 only when the export produced at least three files.
                Geo(ed,$"cmd=BOQPARK reg={TQ("V3-01")} acc={TQ("V3-02")} van={TQ("V3-03")} stallArea={D(TQ("V3-04"),"0.0")} aisleArea={D(TQ("V3-05"),"0.0")} lines={D(TQ("V3-07"),"0.0")} signs={TQ("V3-06")} files={files.Count} ok={(files.Count>=3?1:0)}");
            }catch(Exception ex){Log.Write(ex,"HR3_BOQPARK");ed.WriteMessage("\n[!] HR3_BOQPARK error: "+ex.Message);}
        }
    }
}
#pragma warning restore CS8632
