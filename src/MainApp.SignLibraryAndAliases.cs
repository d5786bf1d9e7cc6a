/*
 * Finds a signs-library drawing, imports a named block definition from it into a target database,
 * draws a sheet-index table and registers AutoCAD commands. Library candidates are gathered in
 * order: bundled files near the plugin, then the user-saved BlockFilePath, then
 * registry-configured server folders, which are used only when neither of the first two exists.
 * ImportFromSignLib walks that list, may prompt once for a file, and clones the first matching
 * block it finds. The remaining commands load or build the .cuix UI, report help lookups, and
 * forward short HR-prefixed command names to methods defined elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace SelteRio;

public partial class MainApp : IExtensionApplication
{
    // Signs-library server folders, read from the current user's registry settings (';'-separated).
    internal static string[] SignLibServerDirs => ServerDirsFromSettings();

    /// <summary>
    /// The registry is read again on every access to SignLibServerDirs, with no caching. The value
    /// is split on ';', empty pieces are dropped and each piece is trimmed, so "A; B;" yields ["A",
    /// "B"]. A missing key, a missing value, a non-string value, a blank value or any exception
    /// yields an empty array; exceptions are logged first.
    /// </summary>
    private static string[] ServerDirsFromSettings()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\ElraliaEngineering\SelteRio");
            if (k?.GetValue("SignLibServerDir") is string s && !string.IsNullOrWhiteSpace(s))
                return s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        }
        catch (System.Exception ex) { Log.Write(ex); }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Falls back to an empty string when GetDirectoryName returns null, so later Path.Combine
    /// calls build relative paths instead of failing.
    /// </summary>
    private static string DllDir()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        return System.IO.Path.GetDirectoryName(asm.Location) ?? "";
    }

    /// <summary>
    /// Each of these names is probed under every root in BundledSignLibs and every server folder.
    /// </summary>
    private static readonly string[] SignLibFiles = { "ELTAVEX_Signs.dwg" };

    // Bundled library files shipped with the plugin (next to the dll, in a Resources\Blocks folder above it, or .\Blocks).
    // The dwg path is probed only - bundled libraries are read in place and never copied beside the dll.
    private static IEnumerable<string> BundledSignLibs()
    {
        // Root order sets preference, because SignLibCandidates keeps the first occurrence of each
        // path: two levels up, one level up, a Blocks subfolder, then the dll folder itself.
        string dir = DllDir();
        string[] roots =
        {
            System.IO.Path.Combine(dir, "..", "..", "Resources", "Blocks"),
            System.IO.Path.Combine(dir, "..", "Resources", "Blocks"),
            System.IO.Path.Combine(dir, "Blocks"),
            dir
        };
        foreach (string root in roots)
        foreach (string f in SignLibFiles)
        {
            string p;
            // GetFullPath collapses the ".." segments, so the same file reached from two roots
            // compares equal during de-duplication; a path it rejects skips that root instead of
            // ending the iteration.
            try { p = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, f)); }
            catch { continue; }
            // The iterator is lazy and yields only files that exist at the moment it is
            // enumerated.
            if (System.IO.File.Exists(p)) yield return p;
        }
    }

    /// <summary>
    /// Null, blank or malformed paths give false instead of throwing, so callers can pass
    /// unvalidated settings values.
    /// </summary>
    private static bool SafeExists(string? p)
    {
        try { return !string.IsNullOrWhiteSpace(p) && System.IO.File.Exists(p); }
        catch { return false; }
    }

    /// <summary>Library candidates, preferred to least: bundled assets -> saved path -> server library.</summary>
    internal static List<string> SignLibCandidates()
    {
        var list = new List<string>();
        // A path is added only if it exists and is not already in the list under a
        // case-insensitive ordinal comparison, so one file found through several routes appears
        // once.
        void add(string? p) { if (SafeExists(p) && !list.Contains(p!, StringComparer.OrdinalIgnoreCase)) list.Add(p!); }
        foreach (var p in BundledSignLibs()) add(p);   // 1. the bundle's own assets (self-contained install)
        add(BlockFilePath);                            // 2. a path the user picked
        // Server folders are consulted only when neither bundled nor saved files were found, so
        // any bundled copy hides the server library entirely.
        if (list.Count == 0)                           // 3. lean install: the company shared library
            foreach (var dir in SignLibServerDirs)
                foreach (var f in SignLibFiles) add(System.IO.Path.Combine(dir, f));
        return list;
    }

    internal static ObjectId ImportFromSignLib(Database db, string[] names, bool allowPrompt)
    {
        var candidates = SignLibCandidates();
        // If no library was found anywhere and the session allows it, ask once (then remember the path).
        if (candidates.Count == 0 && allowPrompt)
        {
            // The prompt appears only when the list is empty and the caller allows interaction. A
            // picked file is stored in BlockFilePath and saved, so the next SignLibCandidates call
            // finds it at step 2 without asking again.
            try
            {
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;
                var pfo = new PromptOpenFileOptions(Lang.T(
                    "\nקובץ התמרורים לא נמצא. בחר את קובץ התמרורים והבלוקים (DWG) - הבחירה תישמר",
                    "\nSigns library not found. Select the signs/blocks drawing (DWG) - it will be remembered"))
                { Filter = "AutoCAD Drawing (*.dwg)|*.dwg" };
                var pr = ed.GetFileNameForOpen(pfo);
                if (pr.Status == PromptStatus.OK && System.IO.File.Exists(pr.StringResult))
                {
                    BlockFilePath = pr.StringResult;
                    SaveSettings();                       // remember for next time
                    candidates.Add(BlockFilePath);
                }
            }
            catch (System.Exception ex) { Log.Write(ex); }
        }
        // _signLibAnnounced is static, so the library path is printed once per change of the
        // preferred candidate rather than on every import.
        if (candidates.Count > 0 && _signLibAnnounced != candidates[0])
        {
            _signLibAnnounced = candidates[0];
            try { Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(Lang.T("\n[i] קובץ התמרורים: ", "\n[i] Signs library: ") + candidates[0]); } catch { }
        }

        // Libraries are tried in preference order, and within a library the first name present
        // wins. Library order outranks name order: with names {"A","B"}, an earlier library
        // holding only B is used before a later one holding A.
        foreach (var path in candidates)
        {
            try
            {
                // A side database with no default objects and no document; disposing it at the end
                // of each iteration releases the file.
                using var ext = new Database(false, true);
                ext.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
                ObjectId src = ObjectId.Null;
                // An open-close transaction is enough here because the block table is only read to
                // resolve the source ObjectId.
                using (var tr = ext.TransactionManager.StartOpenCloseTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(ext.BlockTableId, OpenMode.ForRead);
                    foreach (var n in names)
                        if (!string.IsNullOrEmpty(n) && bt.Has(n)) { src = bt[n]; break; }
                }
                // When none of the names exists in this file, the loop moves on to the next
                // candidate; a read or clone exception is logged and also moves on.
                if (src.IsNull) continue;   // sign not in this library - try the next one
                var map = new IdMapping();
                // The block is cloned into db's block table. DuplicateRecordCloning.Ignore leaves
                // an existing record of the same name in db untouched.
                ext.WblockCloneObjects(new ObjectIdCollection { src }, db.BlockTableId, map, DuplicateRecordCloning.Ignore, false);
                // The mapping translates the source id into the id in db; if there is no entry,
                // the loop tries the next library.
                if (map.Contains(src)) return map[src].Value;
            }
            catch (System.Exception ex) { Log.Write(ex); }
        }
        // Reached when the list is empty, every library lacked all of the names, or every attempt
        // failed.
        return ObjectId.Null;
    }

    private static void AddIndexTable(Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms, Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db,
        System.Collections.Generic.List<SelteRio.V3.SheetFrame> frames, System.Collections.Generic.List<string> layouts,
        Autodesk.AutoCAD.DatabaseServices.ObjectId txt, Autodesk.AutoCAD.DatabaseServices.ObjectId layer)
    {
        // The table is placed 30 mm (converted by _sh.Mm) right of the frames' largest corner X
        // and top-aligned with their largest Y. An empty frames list makes Max throw, so at least
        // one frame is required.
        var pts = frames.SelectMany(fr => fr.Corners()).ToList();
        double maxX = pts.Max(p => p.X), maxY = pts.Max(p => p.Y);
        double th = _sh.Mm(2.5);
        string[] hdr = { "SHEET", "CENTER E", "CENTER N", "ROT DEG", "STA FROM", "STA TO", "LAYOUT" };
        var t = new Autodesk.AutoCAD.DatabaseServices.Table
        {
            TableStyle = db.Tablestyle,
            Position = new Point3d(maxX + _sh.Mm(30), maxY, 0)
        };
        t.LayerId = layer;
        // Row 0 holds the title, row 1 the headers, and row i+2 frame i, so 5 frames give 7 rows.
        t.SetSize(frames.Count + 2, hdr.Length);
        // Rows are 2.4×th high; the first and last columns are 12×th wide and the others 11×th.
        // For example, if Mm(2.5) returns 2.5, rows are 6 units high and columns are 30 or 27.5
        // units wide.
        for (int r = 0; r < frames.Count + 2; r++) t.Rows[r].Height = th * 2.4;
        for (int c = 0; c < hdr.Length; c++)
            t.Columns[c].Width = th * (c == 0 || c == hdr.Length - 1 ? 12 : 11);
        t.Cells[0, 0].TextString = "SHEET INDEX 1:" + _sh.Scale + " " + _sh.PaperKey + " - GRID ITM";
        for (int c = 0; c < hdr.Length; c++) t.Cells[1, c].TextString = hdr[c];
        // Invariant culture keeps a dot as the decimal separator whatever the machine's locale is.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        for (int i = 0; i < frames.Count; i++)
        {
            var fr = frames[i];
            int r = i + 2;
            t.Cells[r, 0].TextString = SelteRio.V3.SheetGrid.SheetName(_sh.Prefix, fr.No);
            t.Cells[r, 1].TextString = fr.C.X.ToString("0.00", inv);
            t.Cells[r, 2].TextString = fr.C.Y.ToString("0.00", inv);
            // Rot is in radians and is shown in degrees, so π/2 becomes "90.00".
            t.Cells[r, 3].TextString = (fr.Rot * 180 / Math.PI).ToString("0.00", inv);
            // A NaN station prints "-". Otherwise it is converted to meters before formatting; for
            // example, S0 = 125000 with 1000 units per meter calls Sta(125).
            t.Cells[r, 4].TextString = double.IsNaN(fr.S0) ? "-" : Sta(fr.S0 / _sh.UnitsPerMeter);
            t.Cells[r, 5].TextString = double.IsNaN(fr.S1) ? "-" : Sta(fr.S1 / _sh.UnitsPerMeter);
            // A null layouts list, or one shorter than frames, leaves "-" in the remaining rows.
            t.Cells[r, 6].TextString = layouts != null && i < layouts.Count ? layouts[i] : "-";
        }
        // table text uses the given style and height
        for (int r = 0; r < frames.Count + 2; r++)
            for (int c = 0; c < hdr.Length; c++)
            {
                // Errors are swallowed per cell, so one cell that rejects the height or style does
                // not stop the rest of the table.
                try { t.Cells[r, c].TextHeight = th; t.Cells[r, c].TextStyleId = txt; } catch { }
            }
        // The table must be appended and registered with the transaction before GenerateLayout
        // recomputes it from the sizes and text set above.
        ms.AppendEntity(t);
        tr.AddNewlyCreatedDBObject(t, true);
        t.GenerateLayout();
    }

    /// <summary>
    /// A session-context command; under a headless host it only prints a note and returns.
    /// </summary>
    [CommandMethod("DDP_TOOLBARS", CommandFlags.Session)] public void ToolbarsEntry()
    {
        if (IsHeadless) { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[HRAM] toolbars: load skipped in console"); return; }
        LoadToolbarsCmd();
    }

    [CommandMethod("DDP_CUIX_BUILD", CommandFlags.Modal)]
    public void CuixBuildCmd()
    {
        // The command asks for the output path, then the bitmap folder. Cancelling either prompt
        // returns silently, while a blank answer prints a message.
        var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        var po = new Autodesk.AutoCAD.EditorInput.PromptStringOptions("\nOutput .cuix path: ") { AllowSpaces = true };
        var pr = ed.GetString(po);
        if (pr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;   // ESC = cancel (not empty input)
        var po2 = new Autodesk.AutoCAD.EditorInput.PromptStringOptions("\nBMP folder: ") { AllowSpaces = true };
        var pr2 = ed.GetString(po2);
        if (pr2.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
        if (string.IsNullOrWhiteSpace(pr.StringResult) || string.IsNullOrWhiteSpace(pr2.StringResult))
        { ed.WriteMessage(Lang.T("\n[!] נתיב ריק - הפעולה בוטלה.", "\n[!] Empty path - cancelled.")); return; }
        if (IsHeadless)
        { ed.WriteMessage(Lang.T("\n[!] בניית CUIX זמינה רק ב-AutoCAD המלא (לא ב-accoreconsole).", "\n[!] CUIX build is available only in full AutoCAD (not in accoreconsole).")); return; }
        var sb = new System.Text.StringBuilder();
        // Surrounding quotes are trimmed so pasted quoted paths work. The StringBuilder gathers
        // the builder's log, which is appended to the message on both success and failure.
        try { UiV23.BuildCuix(pr.StringResult.Trim('"'), pr2.StringResult.Trim('"'), sb); ed.WriteMessage("\n[HRAM-CUIX] built " + pr.StringResult + sb); }
        catch (System.Exception ex) { ed.WriteMessage("\n[HRAM-CUIX] FAILED " + ex.GetType().Name + ": " + ex.Message + sb); Log.Write(ex, "CUIX_BUILD"); }
    }

    [CommandMethod("DDP_HELPMOD", CommandFlags.Modal)]
    public void HelpModuleCmd()
    {
        var ed = Application.DocumentManager.MdiActiveDocument.Editor;
        var pr = ed.GetString(new PromptStringOptions(Lang.T("\nנושא עזרה (מודול / פקודה / קיצור) <index>: ", "\nHelp topic (module/command/alias) <index>: ")) { AllowSpaces = false });
        // PromptStatus.None (Enter with no input) is accepted, so an empty topic is passed on to
        // HelpTarget and OpenHelp.
        if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None) return;
        // resolve the target exactly as OpenHelp does and SAY it (so "help didn't open" is diagnosable, not silent)
        UiV23.HelpTarget(pr.StringResult, out string file, out string anchor);
        // OpenHelp's result is reported as exists=1/0 alongside the file and anchor that
        // HelpTarget resolved for the same topic.
        bool ok = UiV23.OpenHelp(pr.StringResult);
        ed.WriteMessage($"\n[HRAM-HELP] topic={pr.StringResult} file={(file == null ? "-" : System.IO.Path.GetFileName(file))} anchor={anchor ?? "-"} exists={(ok ? 1 : 0)}");
        if (!ok)
            ed.WriteMessage(Lang.T("\n[!] קובץ העזרה לא נמצא ליד התוסף (Help\\).", "\n[!] Help files not found."));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadToolbarsCmd()
    {
        // One .cuix carries menu + toolbars + workspace.
        var ed = Application.DocumentManager.MdiActiveDocument.Editor;
        // A null CuixPath is reported before the headless check, so console sessions also learn
        // when the file is missing.
        string cx = UiV23.CuixPath;
        if (cx == null) { ed.WriteMessage(Lang.T("\n[!] ELTAVEX_SUITE.cuix לא נמצא.", "\n[!] ELTAVEX_SUITE.cuix not found.")); return; }
        if (IsHeadless) { ed.WriteMessage("\n[HRAM] toolbars file: " + System.IO.Path.GetFileName(cx) + " (load skipped in console)"); return; }
        try
        {
            // When LoadPartialMenu throws, CUILOAD is queued on the command line with forward
            // slashes. That call is asynchronous, so the message below prints before a queued load
            // finishes.
            try { Autodesk.AutoCAD.ApplicationServices.Application.LoadPartialMenu(cx); }
            catch { Application.DocumentManager.MdiActiveDocument.SendStringToExecute("(command \"_.CUILOAD\" \"" + cx.Replace("\\", "/") + "\") ", true, false, false); }
            // This message prints whether the menu was loaded directly or only queued.
            ed.WriteMessage(Lang.T("\n[HRAM] סרגלי הכלים נטענים. להסרה: CUIUNLOAD ELTAVEX_SUITE.", "\n[HRAM] Loading toolbars. To remove: CUIUNLOAD ELTAVEX_SUITE."));
        }
        catch (System.Exception ex) { Log.Write(ex, "DDP_TOOLBARS"); }
    }

    /// <summary>
    /// Each alias forwards to a method defined elsewhere in MainApp. Attributes without flags
    /// register with CommandMethod's default flags.
    /// </summary>
    [CommandMethod("HRSET")]
    public void Alias_HRSET() { SetupParams(); }
    [CommandMethod("HRPK")]
    public void Alias_HRPK() { DrawParkReg(); }
    [CommandMethod("HRPL")]
    public void Alias_HRPL() { DrawContinuousParkingPro(); }
    [CommandMethod("HRPC")]
    public void Alias_HRPC() { DrawParkOnCurve(); }
    [CommandMethod("HRPP")]
    public void Alias_HRPP() { DrawParkPerpendicular(); }
    [CommandMethod("HRPCL")]
    public void Alias_HRPCL() { DrawParkBetweenColumns(); }
    [CommandMethod("HROP")]
    public void Alias_HROP() { DrawParkOper(); }
    [CommandMethod("HRMP")]
    public void Alias_HRMP() { DrawMechanicalPark(); }
    [CommandMethod("HRBK")]
    public void Alias_HRBK() { DrawParkBike(); }
    [CommandMethod("HRMO")]
    public void Alias_HRMO() { DrawParkMoto(); }
    [CommandMethod("HREN")]
    public void Alias_HREN() { EditParkingNumber(); }
    [CommandMethod("HRDIM")]
    public void Alias_HRDIM() { DrawContinuousDims(); }
    [CommandMethod("HRTB")]
    public void Alias_HRTB() { CreateSmartComplianceTable(); }
    [CommandMethod("HRAR")]
    public void Alias_HRAR() { DrawAccReg(); }
    [CommandMethod("HRAV")]
    public void Alias_HRAV() { DrawAccVan(); }
    [CommandMethod("HRACR")]
    public void Alias_HRACR() { DrawAccCombReg(); }
    [CommandMethod("HRACV")]
    public void Alias_HRACV() { DrawAccCombVan(); }
    [CommandMethod("HRCW")]
    public void Alias_HRCW() { DrawCrosswalkOnly(); }
    [CommandMethod("HRBS")]
    public void Alias_HRBS() { DrawAccessibleBusStop(); }
    [CommandMethod("HRTAC")]
    public void Alias_HRTAC() { DrawTactilePro(); }
    [CommandMethod("HRSG")]
    public void Alias_HRSG() { AddTrafficSignAndPoleDynamic(); }
    [CommandMethod("HRPO")]
    public void Alias_HRPO() { DrawSignPole(); }
    [CommandMethod("HREV")]
    public void Alias_HREV() { DrawEnvelope820(); }
    [CommandMethod("HRBU")]
    public void Alias_HRBU() { DrawSpeedBump(); }
    [CommandMethod("HRST")]
    public void Alias_HRST() { CreateSignTable(); }
    [CommandMethod("HRLG")]
    public void Alias_HRLG() { DrawLegend(); }
    [CommandMethod("HRRP")]
    public void Alias_HRRP() { DrawSmartRamp(); }
    [CommandMethod("HRRS")]
    public void Alias_HRRS() { DrawRampSection(); }
    [CommandMethod("HRRF")]
    public void Alias_HRRF() { DrawRampProfile(); }
    [CommandMethod("HRRB")]
    public void Alias_HRRB() { DrawRoundabout(); }
    [CommandMethod("HRSW")]
    public void Alias_HRSW() { DrawSweptPath(); }
    [CommandMethod("HRFL")]
    public void Alias_HRFL() { DrawTrafficFlow(); }
    /// <summary>
    /// Each BOQ alias creates a new BoqCommands instance, so that object's instance state does not
    /// carry over between invocations.
    /// </summary>
    [CommandMethod("HRQP", CommandFlags.Modal)]
    public void Alias_HRQP() { new SelteRio.Boq.BoqCommands().PaletteCmd(); }
    [CommandMethod("HRQR", CommandFlags.Modal)]
    public void Alias_HRQR() { new SelteRio.Boq.BoqCommands().RunCmd(); }
    [CommandMethod("HRQL", CommandFlags.Modal)]
    public void Alias_HRQL() { new SelteRio.Boq.BoqCommands().LengthCmd(); }
    [CommandMethod("HRQA", CommandFlags.Modal)]
    public void Alias_HRQA() { new SelteRio.Boq.BoqCommands().AreaCmd(); }
    [CommandMethod("HRQY", CommandFlags.Modal)]
    public void Alias_HRQY() { new SelteRio.Boq.BoqCommands().LayerCmd(); }
    [CommandMethod("HRQT", CommandFlags.Modal)]
    public void Alias_HRQT() { new SelteRio.Boq.BoqCommands().TableCmd(); }
    [CommandMethod("HRQX", CommandFlags.Modal)]
    public void Alias_HRQX() { new SelteRio.Boq.BoqCommands().ExportCmd(); }
    [CommandMethod("HRQM", CommandFlags.Modal)]
    public void Alias_HRQM() { new SelteRio.Boq.BoqCommands().TemplateCmd(); }
    [CommandMethod("HRQC", CommandFlags.Modal)]
    public void Alias_HRQC() { new SelteRio.Boq.BoqCommands().ClearCmd(); }
    [CommandMethod("HRHELP", CommandFlags.Modal)]
    public void Alias_HRHELP() { ShowHelpWindow(); }
    /// <summary>
    /// This alias calls LoadToolbarsCmd directly, bypassing ToolbarsEntry's early headless check;
    /// LoadToolbarsCmd still skips loading in console after locating the file.
    /// </summary>
    [CommandMethod("HRTOOL", CommandFlags.Modal)]
    public void Alias_HRTOOL() { LoadToolbarsCmd(); }
    [CommandMethod("HRTEST", CommandFlags.Modal)]
    public void Alias_HRTEST() { UiSelfTestCmd(); }
    [CommandMethod("HRLIC", CommandFlags.Modal)]
    public void Alias_HRLIC() { LicenseCmd(); }
    [CommandMethod("HRLICF", CommandFlags.Modal)]
    public void Alias_HRLICF() { LicenseFileCmd(); }
    [CommandMethod("HRLANG", CommandFlags.Modal)]
    public void Alias_HRLANG() { LangCmd(); }
    [CommandMethod("HRABOUT", CommandFlags.Modal)]
    public void Alias_HRABOUT() { AboutCmd(); }
    /// <summary>
    /// Aliases from here to the end forward to the V3 and Hr3 methods.
    /// </summary>
    [CommandMethod("HR3S")]
    public void Alias_HR3S() { V3Swept(); }
    [CommandMethod("HR3D")]
    public void Alias_HR3D() { V3Drive(); }
    [CommandMethod("HR3V")]
    public void Alias_HR3V() { V3Vehicles(); }
    [CommandMethod("HR3PO")]
    public void Alias_HR3PO() { V3ParkOpt(); }
    [CommandMethod("HR3PC")]
    public void Alias_HR3PC() { V3ParkCheck(); }
    [CommandMethod("HR3BP")]
    public void Alias_HR3BP() { V3BoqPark(); }
    [CommandMethod("HR3BI")]
    public void Alias_HR3BI() { Hr3BoqImport(); }
    [CommandMethod("HR3BA")]
    public void Alias_HR3BA() { Hr3BoqAssign(); }
    [CommandMethod("HR3BH")]
    public void Alias_HR3BH() { Hr3BoqHighlight(); }
    [CommandMethod("HR3BT")]
    public void Alias_HR3BT() { Hr3BoqTemplate(); }
    [CommandMethod("HR3BO")]
    public void Alias_HR3BO() { Hr3BoqOut(); }
    [CommandMethod("HR3QC")]
    public void Alias_HR3QC() { Hr3SketchQc(); }
    [CommandMethod("HR3CHK")]
    public void Alias_HR3CHK() { Hr3BoqChk(); }
    [CommandMethod("HR3GATE")]
    public void Alias_HR3GATE() { Hr3BoqGate(); }
    [CommandMethod("HR3DAY")]
    public void Alias_HR3DAY() { Hr3Daily(); }
    [CommandMethod("HR3WST")]
    public void Alias_HR3WST() { Hr3Waste(); }
    [CommandMethod("HR3TR")]
    public void Alias_HR3TR() { Hr3TrLayers(); }
    [CommandMethod("HR3SH")]
    public void Alias_HR3SH() { Hr3Sheets(); }
}
