/*
 * AutoCAD commands that build a bill of quantities and share its state through the static
 * BoqSession: the active template, the current item code, the project name, the Results list and
 * the Manual list. DDP_BOQ_RUN replaces Results with what BoqEngine.Run returns for the whole
 * drawing. The length, area and layer commands go through AskItem and AddManual, which add each
 * measurement to both Manual and Results and tag it in model space. The table and export commands
 * only read Results and refuse to run while it is empty, and DDP_BOQ_CLEAR erases the tags and
 * empties both lists. Every command first calls Licensing.Check.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace SelteRio.Boq;

// Bill-of-quantities commands. After each change the palette, if open, is refreshed.
public class BoqCommands
{
    // Marker text height: app text height * GlobalScale * 0.5, never below 0.1.
    private static double TagHeight => Math.Max(0.1, MainApp.LastTextHeight * MainApp.GlobalScale * 0.5);

    /// <summary>
    /// Null when no document is active, so PaletteCmd calls it with ?. while the other commands
    /// dereference the editor directly.
    /// </summary>
    private static Editor Ed => Application.DocumentManager.MdiActiveDocument?.Editor;

    /// <summary>
    /// Invariant culture with thousands separators and two decimals, so 1234.5 prints as "1,234.50"
    /// whatever the user's locale.
    /// </summary>
    private static string N(double v) => v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    private static void RefreshPalette()
    {
        // Nothing to refresh when running without the UI or before the palette was ever shown.
        if (MainApp.IsHeadless || !BoqPaletteHost.Created) return;
        // A palette failure is logged and swallowed, so the command's own changes and messages
        // still stand.
        try { BoqPaletteHost.Refresh(); } catch (Exception ex) { Log.Write(ex, "BOQ palette refresh"); }
    }

    private static void Summary(Editor ed)
    {
        // Lang.T receives the Hebrew and the English text of each message.
        ed.WriteMessage(Lang.T("\n--- כתב כמויות ---", "\n--- Bill of quantities ---"));
        foreach (var r in BoqSession.Results)
        {
            // Fixed-width columns: code padded to 14, total right-aligned in 12, unit in 4, then
            // the measurement count; an item with no Amount is shown as pending instead of a
            // price.
            ed.WriteMessage($"\n  {r.Item.Code,-14} {N(r.Total),12} {r.Item.UnitLatin,-4} x{r.Measurements.Count,-4} " +
                            (r.Amount == null ? "price: לאישור / pending" : "= " + N(r.Amount.Value)));
        }
        // Only priced items are summed; unpriced ones are counted separately on the next line, so
        // amounts 100, none and 50.5 give TOTAL 150.50 with 1 pending.
        double sum = BoqSession.Results.Where(r => r.Amount.HasValue).Sum(r => r.Amount!.Value);
        ed.WriteMessage($"\n  TOTAL (priced items, before VAT) = {N(sum)}  | pending items: {BoqSession.Results.Count(r => r.Amount == null)}\n");
    }

    [CommandMethod("DDP_BOQ_TEMPLATE")]
    public void TemplateCmd()
    {
        if (!Licensing.Check()) return;
        Editor ed = Ed;
        // Captured once, so the Item branch validates codes against this template.
        var active = BoqSession.EnsureTemplate();
        ed.WriteMessage(Lang.T($"\nתבנית פעילה: {active.Name} ({BoqSession.TemplatePath}), {active.Items.Count} סעיפים.",
                               $"\nActive template: {active.Name} ({BoqSession.TemplatePath}), {active.Items.Count} items."));

        // AllowNone with Done as the default lets Enter pick Done, which has no case below and
        // simply falls through to the palette refresh.
        var kw = new PromptKeywordOptions(Lang.T("\nפעולה [Load/Export/Item/Done]: ", "\nAction [Load/Export/Item/Done]: "), "Load Export Item Done")
        { AllowNone = true };
        kw.Keywords.Default = "Done";
        var res = Prompts.Kw(ed, kw);
        // A cancelled prompt returns before RefreshPalette.
        if (res.Status != PromptStatus.OK) return;

        try
        {
            switch (res.StringResult)
            {
                case "Load":
                    var pf = ed.GetFileNameForOpen(new PromptOpenFileOptions(
                        Lang.T("\nבחר קובץ תבנית JSON", "\nSelect a JSON template")) { Filter = "BOQ template (*.json)|*.json" });
                    if (pf.Status != PromptStatus.OK) return;
                    BoqSession.Template = BoqTemplate.Load(pf.StringResult);
                    BoqSession.TemplatePath = pf.StringResult;
                    // The current code is reset to the first item of the new template, or null if
                    // it has no items.
                    BoqSession.CurrentCode = BoqSession.Template.Items.FirstOrDefault()?.Code;
                    ed.WriteMessage($"\n[OK] {BoqSession.Template.Items.Count} items loaded.");
                    break;

                case "Export":
                    // Writes the built-in default template, not the active one, to the user
                    // template path.
                    BoqTemplate.Default().Save(BoqSession.UserTemplatePath);
                    ed.WriteMessage(Lang.T("\n[OK] תבנית לדוגמה נשמרה לעריכה: " + BoqSession.UserTemplatePath,
                                           "\n[OK] Sample template saved for editing: " + BoqSession.UserTemplatePath));
                    break;

                case "Item":
                    var pso = new PromptStringOptions(Lang.T("\nקוד סעיף פעיל: ", "\nActive item code: "))
                    { DefaultValue = BoqSession.CurrentCode ?? "", UseDefaultValue = true };
                    var sr = ed.GetString(pso);
                    if (sr.Status != PromptStatus.OK) return;
                    // The code must match an item code exactly, including case; an unknown code
                    // leaves CurrentCode unchanged.
                    if (active.Items.Any(i => i.Code == sr.StringResult))
                    {
                        BoqSession.CurrentCode = sr.StringResult;
                        ed.WriteMessage("\n[OK] " + sr.StringResult);
                    }
                    else ed.WriteMessage(Lang.T("\n[!] קוד סעיף לא קיים בתבנית.", "\n[!] Item code not in template."));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Errors from loading or saving are logged and shown, and the palette is still
            // refreshed afterwards.
            Log.Write(ex, "DDP_BOQ_TEMPLATE");
            ed.WriteMessage("\n[!] " + ex.Message);
        }
        RefreshPalette();
    }

    [CommandMethod("DDP_BOQ_RUN")]
    public void RunCmd()
    {
        if (!Licensing.Check()) return;
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        try
        {
            // Defaults to the last project name used in this session, or to the drawing name when
            // none is set yet.
            var pso = new PromptStringOptions(Lang.T("\nשם הפרויקט: ", "\nProject name: "))
            {
                AllowSpaces = true,
                DefaultValue = string.IsNullOrEmpty(BoqSession.Project) ? DwgInfo.Name(doc.Database) : BoqSession.Project,
                UseDefaultValue = true
            };
            var sr = ed.GetString(pso);
            if (sr.Status != PromptStatus.OK) return;
            BoqSession.Project = sr.StringResult;

            var template = BoqSession.EnsureTemplate();
            // The document lock is held while the engine runs against the database.
            using (doc.LockDocument())
                BoqSession.Results = BoqEngine.Run(doc.Database, template, TagHeight, informational: true);
            Summary(ed);
            ed.WriteMessage(Lang.T("\nכל אלמנט תויג בשכבה ELTAVEX_BOQ_TAGS. לייצוא: DDP_BOQ_EXPORT",
                                   "\nEvery element is tagged on layer ELTAVEX_BOQ_TAGS. Export: DDP_BOQ_EXPORT"));
        }
        catch (Exception ex)
        {
            Log.Write(ex, "DDP_BOQ_RUN");
            ed.WriteMessage("\n[!] " + ex.Message);
        }
        RefreshPalette();
    }

    /// <summary>
    /// Prompts for an item code, defaulting to the current one, and returns null on cancel or on a
    /// code missing from the template; on success the code becomes current, so the next prompt
    /// offers it again.
    /// </summary>
    private static BoqItem? AskItem(Editor ed)
    {
        var template = BoqSession.EnsureTemplate();
        var pso = new PromptStringOptions(Lang.T("\nקוד סעיף: ", "\nItem code: "))
        { DefaultValue = BoqSession.CurrentCode ?? "", UseDefaultValue = true };
        var sr = ed.GetString(pso);
        if (sr.Status != PromptStatus.OK) return null;
        var item = template.Items.FirstOrDefault(i => i.Code == sr.StringResult);
        if (item == null)
        {
            ed.WriteMessage(Lang.T("\n[!] קוד סעיף לא קיים בתבנית.", "\n[!] Item code not in template."));
            return null;
        }
        BoqSession.CurrentCode = item.Code;
        return item;
    }

    /// <summary>
    /// Records one manual measurement. The caller must hold the document lock and an open
    /// transaction and commit it afterwards, because model space is opened for write here.
    /// </summary>
    private static void AddManual(Database db, Transaction tr, BoqItem it, Entity e, double raw)
    {
        // Per-code sequence number taken from the Manual list: the third manual pick for a code
        // gets 3.
        int idx = BoqSession.Manual.Count(k => k.Key == it.Code) + 1;
        var m = BoqEngine.Make(e, it, idx, raw, manual: true);
        BoqSession.Manual.Add(new(it.Code, m));
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        BoqEngine.AddTag(db, tr, ms, it, m, TagHeight);

        // Finds the result row for the item, or creates and appends one so manual picks work even
        // before DDP_BOQ_RUN.
        var rr = BoqSession.Results.FirstOrDefault(x => x.Item.Code == it.Code);
        if (rr == null)
        {
            rr = new BoqItemResult { Item = it };
            BoqSession.Results.Add(rr);
        }
        // Index counts every measurement already in the row, so it can differ from idx: with 5
        // measurements from a run and no manual ones, idx is 1 but Index is 6.
        var row = new BoqMeasurement
        {
            Index = rr.Measurements.Count + 1, Handle = m.Handle, EntityType = m.EntityType,
            Raw = m.Raw, Final = m.Final, Formula = m.Formula, X = m.X, Y = m.Y, Manual = true
        };
        rr.Measurements.Add(row);
    }

    [CommandMethod("DDP_BOQ_LENGTH")]
    public void LengthCmd()
    {
        if (!Licensing.Check()) return;
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        try
        {
            var it = AskItem(ed);
            if (it == null) return;

            // AllowNone makes Enter end the pick loop instead of failing the prompt.
            var peo = new PromptEntityOptions(Lang.T("\nבחר קו/פוליליין/קשת (Enter לסיום): ", "\nSelect a line/polyline/arc (Enter to finish): "))
            { AllowNone = true };
            peo.SetRejectMessage("\nCurve only.");
            // exactMatch false also accepts classes derived from Curve.
            peo.AddAllowedClass(typeof(Curve), false);

            int count = 0;
            double total = 0;
            // Each pick gets its own lock and transaction and is committed at once, so an
            // exception on a later pick keeps the earlier ones.
            while (true)
            {
                var per = Prompts.Ent(ed, peo);
                // Any status other than OK, whether Enter or Escape, ends the loop and the summary
                // is still printed.
                if (per.Status != PromptStatus.OK) break;
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var c = (Curve)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                    double raw = BoqEngine.Length(c);
                    AddManual(doc.Database, tr, it, c, raw);
                    tr.Commit();
                    // The total sums raw lengths, not the engine's final values.
                    count++; total += raw;
                    ed.WriteMessage($"\n  {it.Code} #{count}: {N(raw)} m");
                }
            }
            ed.WriteMessage($"\n[OK] {count} elements, {N(total)} m -> {it.Code}");
        }
        catch (Exception ex)
        {
            Log.Write(ex, "DDP_BOQ_LENGTH");
            ed.WriteMessage("\n[!] " + ex.Message);
        }
        RefreshPalette();
    }

    [CommandMethod("DDP_BOQ_AREA")]
    public void AreaCmd()
    {
        if (!Licensing.Check()) return;
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        try
        {
            var it = AskItem(ed);
            if (it == null) return;

            var ppo = Prompts.Pt(ed, Lang.T("\nלחץ בתוך שטח סגור: ", "\nPick a point inside a closed area: "));
            if (ppo.Status != PromptStatus.OK) return;

            // TraceBoundary returns new objects that are not in the database yet.
            DBObjectCollection boundary = ed.TraceBoundary(ppo.Value, true);
            if (boundary == null || boundary.Count == 0)
            {
                ed.WriteMessage(Lang.T("\n[!] לא נמצא גבול סגור סביב הנקודה.", "\n[!] No closed boundary found around the point."));
                return;
            }
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                var layer = BoqEngine.EnsureLayer(doc.Database, tr, "ELTAVEX_BOQ_AREAS", 3);
                double total = 0;
                foreach (DBObject dbo in boundary)
                {
                    // Non-entities are disposed because they are never added to the database.
                    if (dbo is not Entity e) { dbo.Dispose(); continue; }
                    // The boundary is put on the areas layer and appended to model space before it
                    // is measured, so it stays in the drawing even when its area is skipped below.
                    e.LayerId = layer;
                    ms.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                    double raw = BoqEngine.Area(e);
                    // A zero or negative area adds no measurement, but its boundary entity is
                    // already kept.
                    if (raw <= 0) continue;
                    AddManual(doc.Database, tr, it, e, raw);
                    total += raw;
                }
                tr.Commit();
                ed.WriteMessage($"\n[OK] {it.Code}: {N(total)} m2 (boundary on layer ELTAVEX_BOQ_AREAS)");
            }
        }
        catch (Exception ex)
        {
            Log.Write(ex, "DDP_BOQ_AREA");
            ed.WriteMessage("\n[!] " + ex.Message);
        }
        RefreshPalette();
    }

    [CommandMethod("DDP_BOQ_LAYER")]
    public void LayerCmd()
    {
        if (!Licensing.Check()) return;
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        try
        {
            var it = AskItem(ed);
            if (it == null) return;

            var per = Prompts.Ent(ed, Lang.T("\nבחר אלמנט כלשהו בשכבה למדידה: ", "\nSelect any element on the layer to measure: "));
            if (per.Status != PromptStatus.OK) return;

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The picked entity only supplies the layer name; it is measured again in the loop
                // like any other entity on that layer.
                var seed = (Entity)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                string layer = seed.Layer;
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                int count = 0; double total = 0;
                // Scans model space only, comparing layer names case-insensitively.
                foreach (ObjectId id in ms)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                    if (!e.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase)) continue;
                    // BoqEngine.Raw decides whether the entity can be measured with the item's
                    // calculation setting; entities it rejects are skipped without a message.
                    if (!BoqEngine.Raw(e, it.CalcU, out double raw)) continue;
                    AddManual(doc.Database, tr, it, e, raw);
                    count++; total += raw;
                }
                tr.Commit();
                // The reported total is the raw sum, as the "(raw)" label says.
                ed.WriteMessage($"\n[OK] layer {layer}: {count} elements, {N(total)} {it.UnitLatin} (raw) -> {it.Code}");
            }
        }
        catch (Exception ex)
        {
            Log.Write(ex, "DDP_BOQ_LAYER");
            ed.WriteMessage("\n[!] " + ex.Message);
        }
        RefreshPalette();
    }

    [CommandMethod("DDP_BOQ_TABLE")]
    public void TableCmd()
    {
        if (!Licensing.Check()) return;
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        // The table is built only from Results, so it needs an earlier run or manual measurement.
        if (BoqSession.Results.Count == 0)
        {
            ed.WriteMessage(Lang.T("\n[!] אין תוצאות. הרץ DDP_BOQ_RUN קודם.", "\n[!] No results. Run DDP_BOQ_RUN first."));
            return;
        }
        try
        {
            var ppo = Prompts.Pt(ed, Lang.T("\nנקודת הכנסה לטבלה: ", "\nTable insertion point: "));
            if (ppo.Status != PromptStatus.OK) return;

            double h = TagHeight;
            var results = BoqSession.Results;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                var table = new Table { TableStyle = doc.Database.Tablestyle, Position = ppo.Value };
                // One title row, one header row, one row per result and one total row: with 4
                // results the table has 7 rows and the total sits on row 6.
                table.SetSize(results.Count + 3, 5);
                table.SetRowHeight(h * 2.2);
                // Column widths are multiples of the text height, so the table scales with the
                // tags; at h = 0.5 the description column is 23 units wide.
                double[] colW = { 16, 46, 8, 14, 16 };
                for (int c = 0; c < 5; c++) table.Columns[c].Width = colW[c] * h;

                table.Cells[0, 0].TextString = "ELTAVEX - BOQ  |  " + BoqSession.Project;
                string[] head = { "Item", "Description", "Unit", "Qty", "Amount" };
                for (int c = 0; c < 5; c++)
                {
                    table.Cells[1, c].TextString = head[c];
                    table.Cells[1, c].BackgroundColor = Color.FromRgb(19, 41, 75);
                    table.Cells[1, c].ContentColor = Color.FromRgb(255, 255, 255);
                }
                for (int i = 0; i < results.Count; i++)
                {
                    var r = results[i];
                    table.Cells[i + 2, 0].TextString = r.Item.Code;
                    table.Cells[i + 2, 1].TextString = r.Item.Description;
                    table.Cells[i + 2, 2].TextString = r.Item.UnitLatin;
                    table.Cells[i + 2, 3].TextString = N(r.Total);
                    // Unpriced items show the same Hebrew pending marker used in the command-line
                    // summary.
                    table.Cells[i + 2, 4].TextString = r.Amount == null ? "לאישור" : N(r.Amount.Value);
                }
                int last = results.Count + 2;
                table.Cells[last, 0].TextString = "TOTAL (priced, before VAT)";
                // The total cell sums only priced items.
                table.Cells[last, 4].TextString = N(results.Where(r => r.Amount.HasValue).Sum(r => r.Amount!.Value));
                for (int c = 0; c < 5; c++) table.Cells[last, c].BackgroundColor = Color.FromRgb(232, 242, 236);
                for (int r = 0; r < table.Rows.Count; r++)
                    for (int c = 0; c < 5; c++)
                        table.Cells[r, c].TextHeight = h * (r == 0 ? 1.3 : 1.0);

                // Layout is generated before the table is appended and committed. This command
                // leaves the palette untouched.
                table.GenerateLayout();
                ms.AppendEntity(table);
                tr.AddNewlyCreatedDBObject(table, true);
                tr.Commit();
            }
            ed.WriteMessage(Lang.T($"\n[OK] טבלת כתב כמויות נוספה ({results.Count} סעיפים).", $"\n[OK] BOQ table inserted ({results.Count} items)."));
        }
        catch (Exception ex)
        {
            Log.Write(ex, "DDP_BOQ_TABLE");
            ed.WriteMessage("\n[!] " + ex.Message);
        }
    }

    [CommandMethod("DDP_BOQ_EXPORT")]
    public void ExportCmd()
    {
        if (!Licensing.Check()) return;
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        if (BoqSession.Results.Count == 0)
        {
            ed.WriteMessage(Lang.T("\n[!] אין תוצאות. הרץ DDP_BOQ_RUN קודם.", "\n[!] No results. Run DDP_BOQ_RUN first."));
            return;
        }
        try
        {
            // The default output folder is a folder named after the drawing inside the drawing's
            // base directory.
            string dwgName = DwgInfo.Name(doc.Database);
            string baseDir = DwgInfo.BaseDir(doc.Database);
            var pso = new PromptStringOptions(Lang.T("\nתיקיית פלט: ", "\nOutput folder: "))
            {
                AllowSpaces = true,
                DefaultValue = Path.Combine(baseDir, "ELTAVEX_BOQ_" + dwgName),
                UseDefaultValue = true
            };
            var sr = ed.GetString(pso);
            if (sr.Status != PromptStatus.OK) return;

            var template = BoqSession.EnsureTemplate();
            // Without a project name from DDP_BOQ_RUN, the drawing name is used.
            var info = new BoqReportInfo
            {
                Project = string.IsNullOrEmpty(BoqSession.Project) ? dwgName : BoqSession.Project,
                DrawingName = DwgInfo.FileName(doc.Database),
                Currency = template.Currency, Note = template.Note
            };
            // Surrounding double quotes, as left by a pasted path, are stripped before exporting.
            var files = BoqExport.ExportAll(sr.StringResult.Trim('"'), dwgName, info, BoqSession.Results);
            foreach (var f in files) ed.WriteMessage("\n  [OK] " + f);
            // ExportAll returns the paths it wrote; when none of them ends in .pdf, the
            // calculation book exists only as HTML.
            if (!files.Any(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)))
                ed.WriteMessage(Lang.T("\n[!] PDF לא נוצר (Edge/Chrome לא נמצא). ספר החישובים נשמר כ-HTML.",
                                       "\n[!] PDF not created (Edge/Chrome not found). The calc book was saved as HTML."));
        }
        catch (Exception ex)
        {
            Log.Write(ex, "DDP_BOQ_EXPORT");
            ed.WriteMessage("\n[!] " + ex.Message);
        }
    }

    [CommandMethod("DDP_BOQ_CLEAR")]
    public void ClearCmd()
    {
        if (!Licensing.Check()) return;
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        try
        {
            int n;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Tags are erased and committed before the session lists are cleared, so an
                // exception here leaves Results and Manual intact.
                n = BoqEngine.ClearTags(doc.Database, tr);
                tr.Commit();
            }
            BoqSession.Results.Clear();
            BoqSession.Manual.Clear();
            ed.WriteMessage(Lang.T($"\n[OK] התוצאות נוקו, {n} תגיות נמחקו.", $"\n[OK] Results cleared, {n} tags erased."));
        }
        catch (Exception ex)
        {
            Log.Write(ex, "DDP_BOQ_CLEAR");
            ed.WriteMessage("\n[!] " + ex.Message);
        }
        RefreshPalette();
    }

    [CommandMethod("DDP_BOQ_PALETTE")]
    public void PaletteCmd()
    {
        if (!Licensing.Check()) return;
        // Without the full UI the command prints a message and stops.
        if (MainApp.IsHeadless)
        {
            Ed?.WriteMessage(Lang.T("\nהפלטה זמינה רק ב-AutoCAD המלא.", "\nThe palette is available in full AutoCAD only."));
            return;
        }
        try
        {
            // Any error while showing the palette is logged and printed, not rethrown.
            BoqPaletteHost.Show();
        }
        catch (Exception ex)
        {
            Log.Write(ex, "DDP_BOQ_PALETTE");
            Ed?.WriteMessage("\n[!] " + ex.Message);
        }
    }
}
