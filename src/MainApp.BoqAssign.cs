/*
 * Assigns existing model-space entities to rows of the loaded bill of quantities by storing an
 * assignment record as XData under the BoqApp application name, then reads those records back to
 * measure and total quantities. HR3_BOQSET picks entities by selection or by a layer, block or
 * hatch pattern, and writes or clears their records; pattern picks are also kept as rules in
 * Bill.Rules. HR3_BOQTPL saves those rules to JSON, loads them back, or applies them to entities
 * that have no record yet. Collect is the shared reader behind AssignedTotals and HR3_BOQHL: it
 * keeps only entities that carry a record and measures each one. Every command that writes XData
 * first calls EnsureRegApp in the same transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using SelteRio.V3;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace SelteRio;

// ===========================================================================
//  SelteRio — מדידות (BOQ)
//
//  שיוך ישויות *קיימות* לסעיף מתוך כתב-הכמויות. השיוך נישא בתוך
//  ה-DWG (XData תחת רשם-היישום HR3_BOQ). מקדם = מכפיל (שלילי = הפחתה).
// ===========================================================================

public partial class MainApp : IExtensionApplication
{
    /// <summary>
    /// Adds the BoqApp record to the RegAppTable only when it is missing, upgrading the table to
    /// write just for that case. AutoCAD refuses XData whose application name is not registered, so
    /// WriteAsg depends on this running first in the same transaction.
    /// </summary>
    static void EnsureRegApp(Database db, Transaction tr)
    {
        var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (!rat.Has(BoqApp)) { rat.UpgradeOpen(); var r = new RegAppTableRecord { Name = BoqApp }; rat.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
    }

    /// <summary>
    /// One assignment held in memory: the bill row code, a multiplier, a thickness, a density and
    /// an optional section, mirroring the XData fields.
    /// </summary>
    class Asg { public string Code; public double Factor, Thick, Dens; public string Sec; }

    /// <summary>
    /// Returns null when the entity has no record for BoqApp or fewer than five values. Index 0
    /// holds the application name, then code, factor, thickness and density. A sixth value is read
    /// as the section only when its type code is 1000 (string); otherwise the section is "".
    /// </summary>
    static Asg ReadAsg(Entity e)
    {
        var xd = e.GetXDataForApplication(BoqApp);
        if (xd is null) return null;
        var v = xd.AsArray();
        if (v.Length < 5) return null;
        // שדה 6 (אופציונלי) = מקטע.
        return new Asg
        {
            Code = (string)v[1].Value,
            Factor = (double)v[2].Value,
            Thick = (double)v[3].Value,
            Dens = (double)v[4].Value,
            Sec = v.Length > 5 && v[5].TypeCode == 1000 ? (string)v[5].Value : "",
        };
    }

    /// <summary>
    /// A buffer holding only the 1001 application name, with no data after it, clears this
    /// application's XData from the entity; Remove works this way. Otherwise the six values are
    /// written in the exact order ReadAsg reads them, and a null section is stored as "".
    /// </summary>
    static void WriteAsg(Entity e, Asg a)
    {
        e.XData = a is null
            ? new ResultBuffer(new TypedValue(1001, BoqApp))
            : new ResultBuffer(new TypedValue(1001, BoqApp),
                               new TypedValue(1000, a.Code),
                               new TypedValue(1040, a.Factor),
                               new TypedValue(1040, a.Thick),
                               new TypedValue(1040, a.Dens),
                               new TypedValue(1000, a.Sec ?? ""));
    }

    /// <summary>
    /// Dynamic blocks take their name from DynamicBlockTableRecord, so the definition's own name is
    /// matched rather than that of an anonymous variant. Any non-block entity gives "".
    /// </summary>
    static string BlockName(Entity e, Transaction tr)
    {
        if (e is not BlockReference br) return "";
        var id = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
        return ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
    }

    static string HatchName(Entity e) => e is Hatch h ? h.PatternName : "";

    // ------------------------------------------------------------ HR3_BOQSET
    [CommandMethod("HR3_BOQSET", CommandFlags.UsePickSet)]
    public void Hr3BoqSet()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor; var db = doc.Database;
        // Stops early when no bill can be made available, since Bill is used for every row lookup
        // and rule below.
        if (!EnsureBill(ed, db)) { return; }

        var pr = ed.GetString(new PromptStringOptions("\nמספר סעיף: ") { AllowSpaces = false });
        if (pr.Status != PromptStatus.OK) { return; }
        // The code is trimmed before lookup. An unknown code ends the command before anything is
        // selected or written.
        var row = Bill.Find(pr.StringResult.Trim());
        if (row is null) { ed.WriteMessage("\nסעיף לא קיים בכתב: " + pr.StringResult); return; }

        var kw = new PromptKeywordOptions("\nשיוך לפי [Select/Layer/Block/Hatch/Remove]", "Select Layer Block Hatch Remove")
        { Keywords = { Default = "Select" } };
        var k = Prompts.Kw(ed, kw);
        if (k.Status != PromptStatus.OK) { return; }

        string mode = k.StringResult, pattern = "";
        // Only the three pattern modes ask for a pattern. Select and Remove leave it empty and
        // work on a selection instead.
        if (mode is "Layer" or "Block" or "Hatch")
        {
            var ps = ed.GetString(new PromptStringOptions($"\nתבנית {mode} (תומך * ?): ") { AllowSpaces = true });
            if (ps.Status != PromptStatus.OK) { return; }
            pattern = ps.StringResult;
        }

        // For Remove only the code is filled in. WriteAsg later receives null, so factor,
        // thickness and density are never stored.
        var asg = new Asg { Code = row.Code };
        if (mode != "Remove")
        {
            // Pressing Enter takes the default of 1.0. A negative factor makes the entity's
            // quantity subtract from its row's total.
            var fac = Prompts.Dbl(ed, new PromptDoubleOptions("\nמקדם (1=ללא, שלילי=הפחתה): ") { AllowNone = true, DefaultValue = 1.0, UseDefaultValue = true });
            if (fac.Status != PromptStatus.OK) { return; }
            asg.Factor = fac.Value;
            // Thickness is asked for volume and weight rows, and density only for weight rows.
            // Other kinds keep 0 in those fields.
            if (row.Kind is QtyKind.Volume or QtyKind.Weight)
            {
                var th = Prompts.Dbl(ed, new PromptDoubleOptions("\nעובי [מ']: ") { AllowZero = false, AllowNegative = false });
                if (th.Status != PromptStatus.OK) { return; }
                asg.Thick = th.Value;
            }
            if (row.Kind is QtyKind.Weight)
            {   // ברירת-מחדל אסורה — הצפיפות חייבת לבוא מהמשתמש.
                var de = Prompts.Dbl(ed, new PromptDoubleOptions("\nצפיפות [טון/מ\"ק] (ערך לאישור המשתמש): ") { AllowZero = false, AllowNegative = false });
                if (de.Status != PromptStatus.OK) { return; }
                asg.Dens = de.Value;
            }
        }

        var ids = new List<ObjectId>();
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            EnsureRegApp(db, tr);
            if (mode is "Select" or "Remove")
            {
                // Uses the pickfirst set allowed by CommandFlags.UsePickSet, and falls back to a
                // selection prompt. A cancel returns inside the using block, so the transaction is
                // disposed uncommitted and nothing is written.
                var psr = ed.SelectImplied();
                if (psr.Status != PromptStatus.OK) { psr = ed.GetSelection(); }
                if (psr.Status != PromptStatus.OK) { return; }
                ids.AddRange(psr.Value.GetObjectIds());
            }
            else
            {
                // The rule copies the values just entered. Kind is lower-cased ("layer", "block"
                // or "hatch") before it is matched and stored.
                var rule = new BoqRule { Kind = mode.ToLowerInvariant(), Pattern = pattern, Code = row.Code, Factor = asg.Factor, Thickness = asg.Thick, Density = asg.Dens };
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Only top-level model-space entities are tested. Entities nested in blocks or in
                // paper space are never assigned.
                foreach (ObjectId id in ms)
                {
                    var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    // התאמה לפי layer/block/hatch.
                    if (BoqTemplates.Match(rule, ent.Layer, BlockName(ent, tr), HatchName(ent)))
                        ids.Add(id);
                }
                // שמור גם את הכלל בתבנית (מצב "ידע") — להחלה אוטומטית בעתיד
                Bill.Rules.RemoveAll(r => r.Kind == rule.Kind && r.Pattern == rule.Pattern);
                // With the RemoveAll above, this keeps one rule per kind and pattern, so repeating
                // a pattern replaces its code and values instead of adding a duplicate.
                Bill.Rules.Add(rule);
            }
            // cnt counts every id written. For Remove it includes selected entities that had no
            // record.
            int cnt = 0;
            foreach (ObjectId id in ids)
            {
                var ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                WriteAsg(ent, mode == "Remove" ? null : asg);
                cnt++;
            }
            // SaveState receives this transaction, so it runs before the commit that also commits
            // the XData.
            SaveState(db, tr);
            tr.Commit();
            ed.WriteMessage($"\n[HR3-BOQ] {(mode == "Remove" ? "הוסר שיוך מ" : "שויכו ")}{cnt} אובייקטים לסעיף {row.Code} ({row.Kind})");
        }
        // Listeners are notified only after the transaction has committed and the document lock
        // has been released.
        BillChanged?.Invoke();
    }

    // ---------------------------------------------------------------- מדידה
    public static void Measure(Entity e, out double len, out double area)
    {
        // Xline/Ray מוחרגים — אורכם ושטחם אינסופיים.
        len = 0; area = 0;
        // GetDistanceAtParameter at EndParam gives the full curve length. Area is kept only for
        // closed curves, polylines and circles, so an open line reports its length with zero area.
        try
        {
            if (e is Curve c && e is not Xline && e is not Ray)
            {
                len = c.GetDistanceAtParameter(c.EndParam);
                if (c.Closed || (c is Polyline pl && pl.Closed) || c is Circle) area = Math.Abs(c.Area);
            }
            else if (e is Hatch h) area = h.Area;
            else if (e is Region r) area = r.Area;
        }
        catch (Exception) { /* שטח לא מוגדר */ }
    }

    /// <summary>
    /// Entity E was opened by the caller's transaction and is meant to be used only while that
    /// transaction is open.
    /// </summary>
    class Meas { public ObjectId Id; public Entity E; public Asg A; public double Len, Area; }

    /// <summary>
    /// Walks model space read-only and skips every entity without a readable assignment. Each kept
    /// entity is measured once here.
    /// </summary>
    static List<Meas> Collect(Database db, Transaction tr)
    {
        var list = new List<Meas>();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
            var a = ReadAsg(ent);
            if (a is null) continue;
            Measure(ent, out double len, out double area);
            list.Add(new Meas { Id = id, E = ent, A = a, Len = len, Area = area });
        }
        return list;
    }

    // ------------------------------------------------------------ סיכום שיוך
    /// <summary>סך-כמויות לפי סעיף מכל הישויות המשויכות בגיליון.</summary>
    public static Dictionary<string, double> AssignedTotals(Database db)
    {
        // Uses an open-close transaction and only reads. Records whose code is not in the bill, or
        // any record when Bill is null, are skipped. Example: two entities on row "01.01" giving
        // 3.0 and -1.0 total 2.0.
        var res = new Dictionary<string, double>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (var m in Collect(db, tr))
        {
            var row = Bill?.Find(m.A.Code);
            if (row is null) { continue; }
            double q = BoqMeasure.Qty(row.Kind, m.Len, m.Area, m.A.Factor, m.A.Thick, m.A.Dens, out _, out _);
            res[m.A.Code] = (res.TryGetValue(m.A.Code, out double s) ? s : 0) + q;
        }
        return res;
    }

    // ------------------------------------------------------------ HR3_BOQHL
    /// <summary>The transient highlight clones HR3_BOQHL shows, kept so the next run can erase them.</summary>
    static readonly List<Entity> _hl = new();

    [CommandMethod("HR3_BOQHL")]
    public void Hr3BoqHighlight()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor; var db = doc.Database;
        var tm = TransientManager.CurrentTransientManager;
        // The command works as a toggle. If clones are still shown, it erases and disposes them,
        // clears the list and stops without prompting.
        if (_hl.Count > 0)
        {
            foreach (var t in _hl) { tm.EraseTransient(t, new IntegerCollection()); t.Dispose(); }
            _hl.Clear();
            ed.WriteMessage("\nההדגשה נוקתה."); return;
        }
        var pr = ed.GetString(new PromptStringOptions("\nסעיף להדגשה (Enter = כל המשויכים): ") { AllowSpaces = false });
        // Both a cancel and an empty answer leave code as "", which highlights every assigned
        // entity.
        string code = pr.Status == PromptStatus.OK ? pr.StringResult.Trim() : "";
        int n = 0;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            // The sorted, distinct code list gives each code a stable index, and the index picks
            // its colour from a palette of ten. For example, the eleventh code has index 10, 10 %
            // 10 = 0, so it gets colour 3 like the first.
            var codes = Collect(db, tr).Select(m => m.A.Code).Distinct().OrderBy(s => s).ToList();
            foreach (var m in Collect(db, tr))
            {
                if (code != "" && m.A.Code != code) continue;
                // The clones never enter the database. They are owned by _hl until the next run
                // erases and disposes them.
                var clone = (Entity)m.E.Clone();
                int ci = codes.IndexOf(m.A.Code);
                clone.ColorIndex = (new[] { 3, 4, 6, 2, 5, 1, 30, 140, 210, 50 })[ci % 10];
                clone.LineWeight = LineWeight.LineWeight060;
                tm.AddTransient(clone, TransientDrawingMode.Highlight, 128, new IntegerCollection());
                _hl.Add(clone); n++;
            }
        }
        ed.WriteMessage($"\n[HR3-BOQ] הודגשו {n} אובייקטים (הרץ שוב לניקוי).");
    }

    // ----------------------------------------------------------- HR3_BOQTPL
    [CommandMethod("HR3_BOQTPL")]
    public void Hr3BoqTemplate()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        if (!EnsureBill(ed, doc.Database)) { return; }
        var kw = new PromptKeywordOptions("\nתבנית שיוך [Save/Load/Apply]", "Save Load Apply") { Keywords = { Default = "Save" } };
        var k = Prompts.Kw(ed, kw);
        if (k.Status != PromptStatus.OK) { return; }
        // The template file path is derived from the bill's source by TplPath.
        string path = TplPath(Bill.Src);

        if (k.StringResult == "Save")
        {
            // An existing template is first copied to a timestamped .bak file next to it, so every
            // save keeps the previous version.
            if (File.Exists(path)) { File.Copy(path, path + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak"); }
            File.WriteAllText(path, BoqTemplates.ToJson(Bill.Rules), new UTF8Encoding(false));
            ed.WriteMessage($"\nנשמרה תבנית ({Bill.Rules.Count} כללים): {path}");
            return;
        }
        if (k.StringResult == "Load")
        {
            var pr = ed.GetString(new PromptStringOptions("\nקובץ JSON <" + path + ">: ") { AllowSpaces = true });
            // An empty answer or a cancel uses the default path. Surrounding quotes are stripped
            // from a typed path.
            string p2 = pr.Status == PromptStatus.OK && pr.StringResult.Trim() != "" ? pr.StringResult.Trim('"') : path;
            if (!File.Exists(p2)) { ed.WriteMessage("\nלא נמצא: " + p2); return; }
            // Loading replaces the in-memory rule list as a whole. The JSON is not merged with the
            // existing rules.
            Bill.Rules = BoqTemplates.FromJson(File.ReadAllText(p2));
            ed.WriteMessage($"\nנטענו {Bill.Rules.Count} כללים.");
            return;
        }
        // Apply: שיוך אוטומטי של ישויות *שטרם שויכו* לפי הכללים
        int add = 0;
        var db = doc.Database;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            EnsureRegApp(db, tr);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                // Entities that already carry a record are skipped, so existing assignments are
                // never overwritten by Apply.
                if (ReadAsg(ent) != null) continue;
                // The first rule in list order whose code still exists in the bill and which
                // matches the entity wins. Rules pointing to removed rows are ignored.
                var rule = Bill.Rules.FirstOrDefault(x => Bill.Find(x.Code) != null && BoqTemplates.Match(x, ent.Layer, BlockName(ent, tr), HatchName(ent)));
                if (rule is null) continue;
                // The entity was opened for read during matching and is upgraded to write only
                // when a rule applies.
                ent.UpgradeOpen();
                WriteAsg(ent, new Asg { Code = rule.Code, Factor = rule.Factor, Thick = rule.Thickness, Dens = rule.Density });
                add++;
            }
            SaveState(db, tr);
            tr.Commit();
        }
        ed.WriteMessage($"\n[HR3-BOQ] התבנית הוחלה: {add} אובייקטים חדשים שויכו.");
        BillChanged?.Invoke();
    }

    // ------------------------------------------------------------ HR3_BOQOUT
    [CommandMethod("HR3_BOQOUT")]
    public void Hr3BoqOut()
    {
        // Any exception from the export is shown on the command line rather than passed on to
        // AutoCAD.
        try { BoqOutCore(); }
        catch (System.Exception ex)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            ed.WriteMessage("\n[HR3-BOQ] שגיאה בייצוא: " + ex.Message);
        }
    }
}
