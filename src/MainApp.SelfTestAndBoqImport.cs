/*
 * Implements a UI self-test command and the import of a bill-of-quantities workbook into the
 * drawing. The self-test checks every catalog command against registered commands, acad.pgp
 * aliases, embedded icons, help pages, videos and CUIx toolbar macros, plus a few fixed ParkRegs
 * values, and counts PASS/FAIL lines into one report. The import picks a workbook (converting .xls
 * through Excel), detects or asks for the column map, parses rows into the shared static Bill,
 * loads any saved rule template and stores the state in the drawing's named-objects dictionary.
 * LoadState and EnsureBill rebuild Bill from that dictionary, so later commands such as
 * HR3_BOQASSIGN work after a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using SelteRio.V3;
using AcForms = System.Windows.Forms;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelteRio
{
    public partial class MainApp : IExtensionApplication
    {
        public void UiSelfTestCmd()
        {
            Editor ed = App.DocumentManager.MdiActiveDocument.Editor;
            // An empty answer or a cancel leaves report null, so the results only go to the
            // command line; surrounding quotes from a pasted path are stripped.
            var pr = ed.GetString(new PromptStringOptions("\nReport file <none>: ") { AllowSpaces = true });
            string report = pr.Status == PromptStatus.OK && pr.StringResult.Length > 0 ? pr.StringResult.Trim('"') : null;
            var sb = new StringBuilder();
            int fail = 0, pass = 0;
            // Records one check: it bumps pass or fail and appends a PASS/FAIL line, so the final
            // counts always match the lines in the report.
            void R(bool ok, string what)
            {
                if (ok) pass++; else fail++;
                sb.AppendLine((ok ? "PASS " : "FAIL ") + what);
            }
            var cmds = UiV23.RegisteredCommands();
            var res = new HashSet<string>(typeof(UiV23).Assembly.GetManifestResourceNames());
            sb.AppendLine($"ELTAVEX UI self-test v{typeof(MainApp).Assembly.GetName().Version} | commands registered: {cmds.Count} | catalog: {UiCatalog.Commands.Length}");
            var pgp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A missing or unreadable acad.pgp is reported as a line, not a failure; the
            // dictionary then stays empty and every "alias not in pgp" check passes.
            try
            {
                string pgpPath = HostApplicationServices.Current.FindFile("acad.pgp", App.DocumentManager.MdiActiveDocument.Database, FindFileHint.Default);
                foreach (string raw in File.ReadAllLines(pgpPath))
                {
                    string ln = raw.Trim();
                    // Blank lines and lines starting with ';' are skipped. The key is the text
                    // before the first comma: "L, *LINE" gives key "L" with value "*LINE", and a
                    // later duplicate key overwrites the earlier one.
                    if (ln.Length == 0 || ln[0] == ';') continue;
                    int comma = ln.IndexOf(',');
                    if (comma > 0) pgp[ln.Substring(0, comma).Trim()] = ln.Substring(comma + 1).Trim();
                }
                sb.AppendLine($"acad.pgp: {pgpPath} ({pgp.Count} aliases)");
            }
            catch (System.Exception ex) { sb.AppendLine("acad.pgp not found: " + ex.Message); }

            var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each catalog row is read by position: element 0 is the command name, element 1 the
            // module page name and element 4 the alias.
            foreach (string[] cmd in UiCatalog.Commands)
            {
                R(cmds.Contains(cmd[0]), "command registered  " + cmd[0]);
                R(cmds.Contains(cmd[4]), "alias registered    " + cmd[4] + " -> " + cmd[0]);
                // HashSet.Add returns false on a repeat, so the second catalog row using the same
                // alias fails this check.
                R(aliases.Add(cmd[4]), "alias unique        " + cmd[4]);
                R(!pgp.ContainsKey(cmd[4]), "alias not in pgp    " + cmd[4] + (pgp.TryGetValue(cmd[4], out string pgpCmd) ? " (pgp: " + pgpCmd + ")" : ""));
                R(res.Contains("VellaTia.CmdIcons." + cmd[0] + "_16.png") && res.Contains("VellaTia.CmdIcons." + cmd[0] + "_32.png"), "icons 16/32         " + cmd[0]);
                UiV23.HelpTarget(cmd[0], out string page, out string anchor);
                // The page must exist, and when an anchor is given the page text must contain
                // id="anchor" exactly as written.
                bool okHelp = page != null && File.Exists(page) && (anchor == null || File.ReadAllText(page, Encoding.UTF8).Contains("id=\"" + anchor + "\""));
                R(okHelp, $"help topic          {cmd[0]} -> {(page == null ? "-" : Path.GetFileName(page))}{(anchor == null ? "" : "#" + anchor)}");
                string modPage = UiV23.HelpDir == null ? null : Path.Combine(UiV23.HelpDir, cmd[1] + ".html");
                R(modPage != null && File.Exists(modPage) && File.ReadAllText(modPage, Encoding.UTF8).Contains("id=\"" + cmd[0] + "\""), $"help module section {cmd[0]} -> {cmd[1]}.html#{cmd[0]}");
            }
            foreach (string[] mod in UiCatalog.Modules)
            {
                UiV23.HelpTarget(mod[0], out string modHelp, out _);
                R(modHelp != null && File.Exists(modHelp), "help module page    " + mod[0]);
                string video = UiV23.HelpDir == null ? null : Path.Combine(UiV23.HelpDir, "video", mod[0] + ".mp4");
                R(video != null && File.Exists(video), "help video          " + mod[0] + ".mp4");
            }
            // An empty command name is used to ask HelpTarget for the index page.
            UiV23.HelpTarget("", out string index, out _);
            R(index != null && File.Exists(index), "help index.html");
            string cuix = UiV23.CuixPath;
            R(cuix != null, "toolbars file ELTAVEX_SUITE.cuix present");
            if (cuix != null)
            {
                try
                {
                    var items = UiV23.ReadCuix(cuix);
                    var imgs = UiV23.CuixImages(cuix);
                    // Loose .bmp files in the CUIx folder count as available images alongside
                    // those CuixImages returns.
                    foreach (string bmp in Directory.GetFiles(Path.GetDirectoryName(cuix), "*.bmp").Select(p => Path.GetFileName(p)))
                        imgs.Add(bmp);
                    sb.AppendLine($"CUIx toolbars: {items.Select(x => x.Item1).Distinct().Count()}  buttons: {items.Count}");
                    foreach (var it in items)
                    {
                        // Takes the first token after removing every "^C"; a macro "^C^CDDP_X "
                        // yields "DDP_X", and a null macro yields an empty name that fails the
                        // check.
                        string macroCmd = (it.Item3 ?? "").Replace("^C", "").Trim().Split(' ')[0];
                        R(cmds.Contains(macroCmd), $"toolbar macro       [{it.Item1}] {it.Item2} -> {macroCmd}");
                        R(it.Item4 != null && imgs.Contains(it.Item4) && it.Item5 != null && imgs.Contains(it.Item5), $"toolbar image       [{it.Item1}] {it.Item4}/{it.Item5}");
                    }
                    // DDP_HELP is exempt. A command counts as present only if some macro contains
                    // its name followed by a space, so a macro that ends right after the name does
                    // not match.
                    var missing = UiCatalog.Commands.Where(c => c[0] != "DDP_HELP")
                        .Where(c => !items.Any(i => (i.Item3 ?? "").Contains(c[0] + " ")))
                        .Select(c => c[0]).ToList();
                    R(missing.Count == 0, "every command has a toolbar button" + (missing.Count > 0 ? ": missing " + string.Join(",", missing) : ""));
                }
                catch (System.Exception ex) { R(false, "CUIx read: " + ex.GetType().Name + " " + ex.Message); }
            }
            // These compare against exact expected widths within 1e-9; the last check expects NaN,
            // so the call must reject S=4.00 rather than clamp it.
            R(Math.Abs(ParkRegs.MinBayWidth(1, 6.2, out _) - 2.4) < 1e-9, "ParkRegs LOS1 S=6.20 -> W=2.40 (טבלה 3)");
            R(Math.Abs(ParkRegs.MinBayWidth(1, 5.9, out _) - 2.48) < 1e-9, "ParkRegs LOS1 S=5.90 -> W=2.48 (interp 2.45..2.50)");
            R(Math.Abs(ParkRegs.MinBayWidth(2, 5.6, out _) - 2.4) < 1e-9, "ParkRegs LOS2 S=5.60 -> W=2.40 (conservative)");
            R(Math.Abs(ParkRegs.ColumnExtraE(2.4, 90.0) - 0.3) < 1e-9, "ParkRegs e(2.40)=0.30 (ס' 9.1 / טבלה 9)");
            R(double.IsNaN(ParkRegs.MinBayWidth(1, 4.0, out _)), "ParkRegs LOS1 S=4.00 -> rejected");
            sb.AppendLine($"RESULT pass={pass} fail={fail}");
            // Carriage returns are stripped only for the command line; the report file keeps the
            // original line endings.
            ed.WriteMessage("\n" + sb.ToString().Replace("\r", ""));
            // A single tagged summary line is written, so a run's result can be found without
            // reading every check.
            ed.WriteMessage($"\n[ELTAVEX-SELFTEST] pass={pass} fail={fail}");
            if (report != null)
            {
                // The report is written as UTF-8 with a byte-order mark; a write failure is only
                // printed and does not change the counts.
                try { File.WriteAllText(report, sb.ToString(), new UTF8Encoding(true)); }
                catch (System.Exception ex) { ed.WriteMessage("\nreport write failed: " + ex.Message); }
            }
        }

        [CommandMethod("DDP_UI_SELFTEST")]
        public void SelfTestEntry() => UiSelfTestCmd();

        // --------------------------------------------------------------------
        //  source BOQ workbook, template-based assignment
        // --------------------------------------------------------------------

        public static event Action BillChanged;

        /// <summary>
        /// FILEDIA set to 0 means no dialogs. Any failure reading the variable is also treated as
        /// headless, so the command falls back to command-line prompts.
        /// </summary>
        static bool Headless()
        {
            try { return Convert.ToInt32(App.GetSystemVariable("FILEDIA")) == 0; } catch { return true; }
        }

        static string TplPath(string src)
        {
            // Templates live in a per-user application-data folder, one JSON file per source
            // workbook name, so reimporting a file with the same name picks up its earlier rules.
            // The folder is created on every call if missing.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ELTAVEX", "boq3_templates");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, CalcSheetWriter.Safe(Path.GetFileNameWithoutExtension(src)) + ".json");
        }

        /// <summary>
        /// Needs an open write transaction and, from a command, a document lock; the caller
        /// commits. It reads the static Bill without checking it, so it is only called right after
        /// Bill is set.
        /// </summary>
        static void SaveState(Autodesk.AutoCAD.DatabaseServices.Database db, Transaction tr)
        {
            DBDictionary ND = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary d;
            if (ND.Contains(BoqDictKey)) d = (DBDictionary)tr.GetObject(ND.GetAt(BoqDictKey), OpenMode.ForWrite);
            else { d = new DBDictionary(); ND.SetAt(BoqDictKey, d); tr.AddNewlyCreatedDBObject(d, true); }
            // Creates or overwrites one Xrecord under the given key, so repeated saves replace
            // earlier data instead of adding entries.
            void Put(string k, ResultBuffer rb)
            {
                Xrecord xr; if (d.Contains(k)) xr = (Xrecord)tr.GetObject(d.GetAt(k), OpenMode.ForWrite);
                else { xr = new Xrecord(); d.SetAt(k, xr); tr.AddNewlyCreatedDBObject(xr, true); }
                xr.Data = rb;
            }
            var cm = Bill.Map;
            // Group code 1 values are text and 90 values are 32-bit integers. LoadState reads
            // these eleven values by position (0 source path, 1 sheet name, 2 to 10 the map
            // indices), so the order here must not change.
            Put("SRC", new ResultBuffer(new TypedValue(1, Bill.Src), new TypedValue(1, cm.Sheet ?? ""), new TypedValue(90, cm.SheetIndex),
                new TypedValue(90, cm.HeaderRow), new TypedValue(90, cm.Code), new TypedValue(90, cm.Desc), new TypedValue(90, cm.Unit),
                new TypedValue(90, cm.Price), new TypedValue(90, cm.ContractQty), new TypedValue(90, cm.Qty), new TypedValue(90, cm.Total)));
            const char Tab = '\t';
            ResultBuffer rr = new ResultBuffer();
            foreach (var w in Bill.Rows)
            {
                // Each row becomes one tab-joined text value of nine fields. The description is
                // cut to 180 characters and its tabs become spaces so the field count stays fixed;
                // a missing price or contract quantity is stored as NaN.
                string dsc = w.Desc.Length > 180 ? w.Desc.Substring(0, 180) : w.Desc;
                rr.Add(new TypedValue(1, string.Join(Tab.ToString(), w.Row, w.Code, dsc.Replace(Tab, ' '), w.Unit, w.IsChapter ? 1 : 0, w.Level,
                    D(w.Price ?? double.NaN, "R"), D(w.ContractQty ?? double.NaN, "R"), w.Parent)));
            }
            Put("ROWS", rr);
            // Newlines in the rules JSON are replaced by spaces, and the whole JSON is stored as
            // one text value, which LoadState reads back as element 0.
            Put("RULES", new ResultBuffer(new TypedValue(1, BoqTemplates.ToJson(Bill.Rules).Replace("\n", " "))));
        }

        /// <summary>
        /// Returns false when the drawing has no BOQ dictionary, leaving Bill unchanged. On success
        /// it replaces Bill completely.
        /// </summary>
        static bool LoadState(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                DBDictionary ND = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!ND.Contains(BoqDictKey)) return false;
                DBDictionary d = (DBDictionary)tr.GetObject(ND.GetAt(BoqDictKey), OpenMode.ForRead);
                var s = new Boq3State { Map = new ColMap() };
                var v = ((Xrecord)tr.GetObject(d.GetAt("SRC"), OpenMode.ForRead)).Data.AsArray();
                int I(int k) => Convert.ToInt32(v[k].Value);
                // The temporary converted workbook path is not stored, so after a reload Work
                // falls back to the source path.
                s.Src = (string)v[0].Value; s.Work = s.Src;
                s.Map.Sheet = (string)v[1].Value; s.Map.SheetIndex = I(2); s.Map.HeaderRow = I(3);
                s.Map.Code = I(4); s.Map.Desc = I(5); s.Map.Unit = I(6); s.Map.Price = I(7);
                s.Map.ContractQty = I(8); s.Map.Qty = I(9); s.Map.Total = I(10);
                if (d.Contains("ROWS"))
                    foreach (TypedValue tv in ((Xrecord)tr.GetObject(d.GetAt("ROWS"), OpenMode.ForRead)).Data.AsArray())
                    {
                        var f = ((string)tv.Value).Split('\t');
                        // Rows with fewer than nine fields are skipped.
                        if (f.Length < 9) continue;
                        const double NaN = double.NaN;
                        // Price and contract quantity come back as null when their stored text
                        // parses to NaN, reversing the NaN used in SaveState.
                        double Nn(string x) { double y = double.Parse(x, IC); return double.IsNaN(y) ? NaN : y; }
                        s.Rows.Add(new BoqRowX { Row = int.Parse(f[0]), Code = f[1], Desc = f[2], Unit = f[3], IsChapter = f[4] == "1",
                            Level = int.Parse(f[5]), Price = Nn(f[6]) is var pv && double.IsNaN(pv) ? null : pv,
                            ContractQty = Nn(f[7]) is var cq && double.IsNaN(cq) ? null : cq, Parent = f[8], Kind = BoqParser.Classify(f[3]) });
                    }
                if (d.Contains("RULES"))
                    s.Rules = BoqTemplates.FromJson((string)((Xrecord)tr.GetObject(d.GetAt("RULES"), OpenMode.ForRead)).Data.AsArray()[0].Value);
                Bill = s; tr.Commit(); return true;
            }
        }

        /// <summary>
        /// Prefers the Bill already in memory, then the one saved in the drawing; only when both
        /// are absent does it print a message and return false.
        /// </summary>
        static bool EnsureBill(Editor ed, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            if (Bill != null) return true;
            if (LoadState(db)) return true;
            ed.WriteMessage("\nאין כתב כמויות טעון - הרץ HR3_BOQIMPORT קודם.");
            return false;
        }

        static string XlsToXlsx(string xls)
        {
            // A uniquely named temp copy is opened instead of the user's file, and the .xlsx
            // output is the same temp name with the new extension. The output is returned to the
            // caller and not deleted here.
            string tmp = Path.Combine(Path.GetTempPath(), "hr3_" + Guid.NewGuid().ToString("N") + ".xls");
            string outp = Path.ChangeExtension(tmp, ".xlsx");
            // Throws when no Excel automation class is registered, so on a machine without Excel
            // an .xls import stops with this message.
            Type excelType = Type.GetTypeFromProgID("Excel.Application")
                     ?? throw new InvalidOperationException("Excel לא מותקן - שמור את הקובץ כ-xlsx");
            object app = Activator.CreateInstance(excelType), wbs = null, wb = null;
            try
            {
                File.Copy(xls, tmp);
                // DisplayAlerts is turned off so prompts from Excel cannot block the hidden
                // conversion.
                app.GetType().InvokeMember("DisplayAlerts", System.Reflection.BindingFlags.SetProperty, null, app, new object[] { false });
                wbs = app.GetType().InvokeMember("Workbooks", System.Reflection.BindingFlags.GetProperty, null, app, null);
                // Opens the temp copy with the positional arguments given here; SaveAs then writes
                // the output path with the format code passed, and Close discards changes to the
                // copy.
                wb = wbs.GetType().InvokeMember("Open", System.Reflection.BindingFlags.InvokeMethod, null, wbs, new object[] { tmp, 0, true });
                wb.GetType().InvokeMember("SaveAs", System.Reflection.BindingFlags.InvokeMethod, null, wb, new object[] { outp, 51 });
                wb.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, wb, new object[] { false });
            }
            finally
            {
                // Quit runs even if open or save throws, so a failed conversion does not leave a
                // hidden Excel process running; every COM reference is released, and the temp copy
                // is removed.
                app.GetType().InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, app, Array.Empty<object>());
                if (wb != null) Marshal.ReleaseComObject(wb);
                if (wbs != null) Marshal.ReleaseComObject(wbs);
                Marshal.ReleaseComObject(app);
                try { File.Delete(tmp); } catch (System.Exception) { }
            }
            return outp;
        }

        [CommandMethod("HR3_BOQIMPORT")]
        public void Hr3BoqImport()
        {
            Document doc = App.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
            string path;
            // With dialogs enabled the path comes from a file dialog; otherwise it is typed, which
            // also allows scripted runs. Cancelling either way ends the command with no changes.
            if (!Headless())
            {
                path = GuiPickFile();
                if (path == null) return;
            }
            else
            {
                var r = ed.GetString(new PromptStringOptions("\nנתיב כתב כמויות (xlsx/xls): ") { AllowSpaces = true });
                if (r.Status != PromptStatus.OK) return;
                path = r.StringResult.Trim('"');
            }
            if (!File.Exists(path)) { ed.WriteMessage("\nקובץ לא נמצא: " + path); return; }
            string work = path;
            // Only .xls is converted; .xlsx and .xlsm are opened directly. Work keeps the file
            // actually read, while Src keeps the user's path.
            if (path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
            {
                work = XlsToXlsx(path);
                ed.WriteMessage("\n.xls הומר להעתק זמני: " + work);
            }

            var billDoc = XlsxDoc.Open(work);
            var map = BoqParser.Detect(billDoc, -1);
            // When no header row is detected, mapping starts from the first sheet with header row
            // 1 and the user is told to map columns by hand.
            if (map == null)
            {
                ed.WriteMessage("\nלא זוהתה שורת כותרות - יש למפות ידנית.");
                map = new ColMap { SheetIndex = 0, HeaderRow = 1 };
            }
            var sheet = billDoc.Read(map.SheetIndex);
            map.Sheet = sheet.Name;
            ed.WriteMessage("\n[HR3-BOQ] מיפוי אוטומטי: " + (map?.ToString()));

            if (!Headless())
            {
                // Cancelling the mapping window aborts the import before Bill is replaced. The
                // sheet is read again because the window may select a different sheet.
                var m2 = GuiMap(sheet, map);
                if (m2 == null) return;
                map = m2;
                sheet = billDoc.Read(map.SheetIndex);
                map.Sheet = sheet.Name;
            }
            else
            {
                // Pressing Enter takes the default keyword Accept, keeping the detected map.
                var kw = new PromptKeywordOptions("\nלקבל את המיפוי? [Accept/Manual]", "Accept Manual") { AllowNone = true };
                kw.Keywords.Default = "Accept";
                var k = Prompts.Kw(ed, kw);
                if (k.Status == PromptStatus.OK && k.StringResult == "Manual")
                {
                    var hr = Prompts.Int(ed, new PromptIntegerOptions($"\nשורת כותרת <{map.HeaderRow}>: ") { AllowNone = true, DefaultValue = map.HeaderRow, UseDefaultValue = true });
                    if (hr.Status == PromptStatus.OK) map.HeaderRow = hr.Value;
                    map.Code = Ask("סעיף", map.Code);
                    map.Desc = Ask("תיאור", map.Desc);
                    map.Unit = Ask("יחידה", map.Unit);
                    map.Price = Ask("מחיר", map.Price);
                    map.ContractQty = Ask("כמות חוזה", map.ContractQty);
                    map.Qty = Ask("כמות לעדכון", map.Qty);
                    map.Total = Ask("סה\"כ", map.Total);
                }
            }

            var rows = BoqParser.Parse(sheet, map);
            // The previous Bill is replaced only after parsing succeeds, and its rules are dropped
            // unless a template file exists for this workbook name.
            Bill = new Boq3State { Src = path, Work = work, Map = map, Rows = rows };
            string tpl = TplPath(path);
            if (File.Exists(tpl))
            {
                Bill.Rules = BoqTemplates.FromJson(File.ReadAllText(tpl));
                ed.WriteMessage($"\nנטענה תבנית שיוך ({Bill.Rules.Count} כללים): {tpl}");
            }

            // The document lock is needed because the command writes the named-objects dictionary.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                SaveState(db, tr);
                tr.Commit();
            }
            var lines = rows.Where(r => !r.IsChapter).ToList();
            // The summary counts chapter rows separately and groups item rows by their Kind, e.g.
            // "12 items, 3 chapters | unit=8, m=4".
            ed.WriteMessage($"\n[HR3-BOQ] נטען: {lines.Count} סעיפים, {rows.Count(r => r.IsChapter)} פרקים | {string.Join(", ", lines.GroupBy(r => r.Kind).Select(g => g.Key + "=" + g.Count()))}");
            // Asks for a column by letter. Enter or a cancel keeps the current value, "-" returns
            // 0 to leave the column unmapped, and any other text gets "1" appended and is parsed
            // as a cell reference, returning its column, so "C" is read as the reference C1.
            int Ask(string name, int cur)
            {
                var r = ed.GetString(new PromptStringOptions($"\nעמודת {name} <{(cur > 0 ? XRef.Col(cur) : "-")}>: ") { AllowSpaces = false });
                if (r.Status != PromptStatus.OK || r.StringResult.Trim() == "") return cur;
                string s = r.StringResult.Trim().ToUpperInvariant();
                if (s == "-") return 0;
                XRef.Parse(s + "1", out _, out int c);
                return c;
            }
            // Listeners are notified only after the new state is saved to the drawing, so a
            // listener that reloads from the drawing sees the new data.
            BillChanged?.Invoke();
            if (!Headless()) GuiPalette();
        }

        /// <summary>
        /// NoInlining keeps each GUI body, and the window types it uses, out of the caller's
        /// compiled code, so those types are only resolved when a GUI path actually runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static string GuiPickFile()
        {
            var dlg = new Autodesk.AutoCAD.Windows.OpenFileDialog("בחר כתב כמויות", "", "xlsx;xls;xlsm", "HR3BOQ",
                Autodesk.AutoCAD.Windows.OpenFileDialog.OpenFileDialogFlags.AllowAnyExtension);
            // Returns null when the dialog is cancelled, which the caller treats as ending the
            // command.
            return dlg.ShowDialog() == AcForms.DialogResult.OK ? dlg.Filename : null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static ColMap GuiMap(SheetData sd, ColMap m)
        {
            var w = new Boq3MapWindow(sd, m);
            // ShowModalWindow returns a nullable bool; only true yields the window's map, and
            // false or null means cancel.
            return App.ShowModalWindow(w) == true ? w.Result : null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void GuiPalette() => Boq3Palette.Show();

        // --- assignment by template -------------------------------
        [CommandMethod("HR3_BOQASSIGN")]
        public void Hr3BoqAssign()
        {
            Document doc = App.DocumentManager.MdiActiveDocument;
            // Loads Bill from the drawing if needed, so assignment works after reopening a drawing
            // without importing again; it stops here when neither memory nor drawing has a bill.
            if (!EnsureBill(doc.Editor, doc.Database)) return;
            if (Headless()) { Hr3BoqSet(); return; }
            GuiPalette();
        }
    }
}
