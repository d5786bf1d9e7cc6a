using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Customization;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelteRio
{
    // =============================================================
    // UiV23 — one place for the ribbon, the help pages and the CUI file
    //
    // Every command = one button in the ELTAVEX tab; every module = one ribbon panel
    // and one CUIX toolbar. Hover = tooltip (name + description + alias + steps) and
    // F1 opens the command's help page. Buttons run '^C^C<COMMAND> '.
    //
    // The ribbon and the CUIX are both built from UiCatalog.
    // =============================================================
    public static class UiV23
    {
        /// <summary>
        /// Menu group name of the generated CUIX and the base of its file name; BuildCuix uses it
        /// for both the section and the macro group.
        /// </summary>
        public const string CuixName = "ELTAVEX_SUITE";

        static string DllDir => Path.GetDirectoryName(typeof(UiV23).Assembly.Location);

        /// <summary>
        /// Returns the first candidate that exists as a file or a folder, after making it absolute;
        /// null when none exists, so HelpDir and CuixPath can be null.
        /// </summary>
        static string FirstExisting(params string[] c) =>
            c.Select(Path.GetFullPath).FirstOrDefault(p => File.Exists(p) || Directory.Exists(p));

        /// <summary>
        /// Looks next to the DLL first, then two levels up under Resources, which covers a build
        /// output folder sitting inside the source tree.
        /// </summary>
        public static string HelpDir => FirstExisting(
            Path.Combine(DllDir, "Help"),
            Path.Combine(DllDir, "..", "..", "Resources", "Help"));

        public static string CuixPath => FirstExisting(
            Path.Combine(DllDir, "Toolbars", CuixName + ".cuix"),
            Path.Combine(DllDir, "..", "..", "Resources", "Toolbars", CuixName + ".cuix"));

        /// <summary>
        /// Catalog rows are string arrays: [0] command name, [1] module id, [2]/[3] Hebrew/English
        /// label, [4] alias, [5] description, [6] steps joined by '|'. Returns null for an unknown
        /// id.
        /// </summary>
        public static string[] Cmd(string id) =>
            UiCatalog.Commands.FirstOrDefault(c => c[0] == id);

        public static string ModuleOf(string id) => Cmd(id)?[1];

        /// <summary>Help URL for a topic: a module id opens its page, a COMMAND opens
        /// the command's own page (Help\cmd\&lt;CMD&gt;.html).</summary>
        public static string HelpTarget(string topic, out string file, out string anchor)
        {
            file = null; anchor = null;
            var dir = HelpDir; if (dir == null) return null;
            // Null and blank topics become "", which matches no command or module and so lands on
            // index.html.
            topic = (topic ?? "").Trim().ToUpperInvariant();
            // A topic matches by full name, by alias, or by name without the DDP_ prefix, e.g.
            // "HELP" finds DDP_HELP.
            var cmd = UiCatalog.Commands.FirstOrDefault(x =>
                x[0] == topic || x[4] == topic || x[0] == "DDP_" + topic);
            var mod = UiCatalog.Modules.FirstOrDefault(x => x[0].ToUpperInvariant() == topic);
            // The per-command page is checked even when no catalog row matched, so a bare topic
            // with its own file under cmd still opens it.
            var cmdPage = Path.Combine(dir, "cmd", (cmd?[0] ?? topic) + ".html");
            if (topic.Length > 0 && File.Exists(cmdPage))
            {
                file = cmdPage; anchor = null;                 // dedicated per-command page
            }
            else if (cmd != null)                              // no page yet → module + anchor
            {
                file = Path.Combine(dir, cmd[1] + ".html"); anchor = cmd[0];
            }
            else if (mod != null)
                file = Path.Combine(dir, mod[0] + ".html");
            else
                file = Path.Combine(dir, "index.html");
            // The anchor is the command name, so module pages must carry an element with that id
            // for the jump to land.
            return new Uri(file).AbsoluteUri + (anchor != null ? "#" + anchor : "");
        }

        public static bool OpenHelp(string topic)
        {
            // Returns false when there is no help folder or the chosen page is missing, including
            // a missing index.html.
            string url = HelpTarget(topic, out var f, out _);
            if (url == null || !File.Exists(f)) return false;
            if (MainApp.IsHeadless) return true;      // CI: verify the file, don't pop a browser
            // Explorer is tried first and the shell association is the fallback if starting
            // explorer throws. Both get the URL, which carries the command's anchor.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = true }); }
            catch { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            return true;
        }

        // ------------------------------------------------------------------
        // RIBBON
        // ------------------------------------------------------------------
        static System.Windows.Media.ImageSource Icon(string id, int size)
        {
            try
            {
                var asm = typeof(UiV23).Assembly;
                // Icons are embedded PNGs named <id>_<size>.png under that resource prefix; a
                // missing icon gives a button without an image instead of an error.
                using var s = asm.GetManifestResourceStream(
                    $"VellaTia.CmdIcons.{id}_{size}.png");
                if (s == null) return null;
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.StreamSource = s;
                // OnLoad reads the whole stream during EndInit, so the stream can be disposed when
                // the method returns; Freeze makes the image usable from other threads.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch { return null; }
        }

        /// <summary>
        /// A single shared handler for every button; the command to run comes from each button's
        /// CommandParameter.
        /// </summary>
        static readonly RelayCommand _run = new RelayCommand();

        static RibbonButton Btn(string[] c, bool large)
        {
            // Empty segments are dropped before numbering, so "a||b" gives "1. a" and "2. b".
            var steps = string.Join("\n", c[6].Split('|').Where(s => s.Length > 0)
                                              .Select((s, i) => (i + 1) + ". " + s));
            var ttp = new RibbonToolTip
            {
                Title = Lang.T(c[2], c[3]),
                Content = c[5],
                Command = c[0] + "   |   " + Lang.T("קיצור", "Alias") + ": " + c[4],
                ExpandedContent = (steps.Length > 0 ? Lang.T("שלבים:\n", "Steps:\n") + steps + "\n\n" : "")
                                  + Lang.T("לחץ F1 לעזרה מלאה על הפקודה.", "Press F1 for full help."),
                IsHelpEnabled = HelpTarget(c[0], out _, out _) != null
            };
            // HelpTarget is null only when no help folder exists, so F1 help is wired only when
            // help is installed.
            if (HelpTarget(c[0], out _, out _) != null)
            {
                ttp.HelpSource = new Uri(HelpTarget(c[0], out _, out _));
                ttp.HelpTopic = c[0];
            }
            return new RibbonButton
            {
                Id = "ELTAVEX_" + c[0],
                Text = Lang.T(c[2], c[3]),
                ShowText = true,
                ShowImage = true,
                Image = Icon(c[0], 16),
                LargeImage = Icon(c[0], 32),
                Size = large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = large
                    ? System.Windows.Controls.Orientation.Vertical
                    : System.Windows.Controls.Orientation.Horizontal,
                CommandParameter = c[0],
                CommandHandler = _run,
                ToolTip = ttp,
            };
        }

        /// <summary>One ribbon tab with every command of every module. Loaded panels stay
        /// loaded; this never clears a foreign tab.</summary>
        public static bool BuildRibbon()
        {
            try
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null) return false;
                // Running again returns early so the tab is not duplicated; the check is by tab id
                // only, so panels are not rebuilt.
                if (ribbon.Tabs.Any(t => t.Id == "ELRALIA_ULTRA_TAB")) return true;   // already built
                var tab = new RibbonTab { Title = Lang.T("הרם PRO", "ELTAVEX Pro"), Id = "ELRALIA_ULTRA_TAB" };
                ribbon.Tabs.Add(tab);

                foreach (var m in UiCatalog.Modules)
                {
                    var panel = new RibbonPanelSource { Title = Lang.T(m[1], m[2]), Id = "ELTAVEX_PNL_" + m[0] };
                    // DDP_HELP is left out here because each panel gets its own help button at the
                    // end.
                    var cmds = UiCatalog.Commands
                                 .Where(c => c[1] == m[0] && c[0] != "DDP_HELP").ToList();
                    // Two large buttons first, then standard buttons in rows of three.
                    int big = Math.Min(2, cmds.Count);
                    for (int i = 0; i < big; i++) panel.Items.Add(Btn(cmds[i], true));
                    var row = new RibbonRowPanel();
                    int k = 0;
                    foreach (var c in cmds.Skip(big))
                    {
                        // A row break before every third item after the first, e.g. seven buttons
                        // give rows of 3, 3 and 1.
                        if (k > 0 && k % 3 == 0) row.Items.Add(new RibbonRowBreak());
                        row.Items.Add(Btn(c, false));
                        k++;
                    }
                    // A module with two commands or fewer adds no empty row panel.
                    if (k > 0) panel.Items.Add(row);

                    // Every module panel ends with its own help button.
                    var help = Btn(Cmd("DDP_HELP"), true);
                    help.Id = "ELTAVEX_HELP_" + m[0];
                    help.Text = Lang.T("עזרה", "Help");
                    // The help button runs DDP_HELPMOD with the module id as its argument instead
                    // of DDP_HELP; the tooltip is replaced so it describes the module.
                    help.CommandParameter = "DDP_HELPMOD " + m[0];
                    help.ToolTip = new RibbonToolTip
                    {
                        Title = Lang.T("עזרה - " + m[1], "Help - " + m[2]),
                        Content = Lang.T("פתיחת עמוד העזרה של המודול: מה הוא עושה, הפקודות, הקיצורים ופתרון תקלות.",
                                         "Opens this module's help page."),
                        Command = "DDP_HELPMOD " + m[0]
                    };
                    panel.Items.Add(new RibbonSeparator());
                    panel.Items.Add(help);
                    tab.Panels.Add(new RibbonPanel { Source = panel });
                }
                tab.IsActive = true;
                return true;
            }
            catch (Exception ex) { Log.Write(ex, "BuildRibbon v2.3"); return false; }
        }

        // ------------------------------------------------------------------
        // CUIX — generated from the same catalog
        // ------------------------------------------------------------------
        /// <summary>Writes a CUIX with one toolbar per module to outPath; an existing
        /// file is never overwritten.</summary>
        public static string BuildCuix(string outPath, string imgDir, StringBuilder log)
        {
            // Creates the target folder first; outPath must include a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
            var cs = new CustomizationSection { MenuGroupName = CuixName };
            var mg = cs.MenuGroup;
            var macros = new MacroGroup(CuixName, mg);

            foreach (var m in UiCatalog.Modules)
            {
                var tb = new Toolbar("ELTAVEX - " + m[1], mg)
                {
                    ToolbarOrient = ToolbarOrient.top,
                    ToolbarVisible = ToolbarVisible.show
                };
                foreach (var c in UiCatalog.Commands.Where(c => c[1] == m[0] && c[0] != "DDP_HELP").ToList())
                    AddTb(cs, macros, tb, c[0], c[2], c[5] + "  [" + c[0] + " | " + Lang.T("קיצור", "Alias") + ": " + c[4] + "]",
                          "^C^C" + c[0] + " ", imgDir, log);
                // Every toolbar gets its own help macro; the tag keeps element ids unique per
                // module, e.g. ID_ELTAVEX_HELP_<module>.
                AddTb(cs, macros, tb, "DDP_HELP", "עזרה - " + m[1], "עזרה למודול " + m[1],
                      "^C^CDDP_HELPMOD " + m[0] + " ", imgDir, log, "HELP_" + m[0]);
            }
            // The check runs after the section is built, so an existing file stops only the save.
            if (File.Exists(outPath)) throw new IOException("exists: " + outPath);
            cs.SaveAs(outPath);
            return outPath;
        }

        static void AddTb(CustomizationSection cs, MacroGroup macros, Toolbar tb,
                          string id, string label, string help, string macro, string imgDir,
                          StringBuilder log, string tag = null)
        {
            var s16 = id + "_16.bmp"; var s32 = id + "_32.bmp";
            // Missing bitmaps are only logged, and only when a log is given; the button is still
            // added.
            foreach (var f in new[] { s16, s32 })
                if (!File.Exists(Path.Combine(imgDir, f)) && log != null) log.Append("\n  missing image " + f);
            var mm = new MenuMacro(macros, label, macro, "ID_ELTAVEX_" + (tag ?? id));
            mm.macro.HelpString = help;
            // relative image names
            mm.macro.SmallImage = s16;
            mm.macro.LargeImage = s32;
            // -1 appends the button at the end, keeping catalog order.
            new ToolbarButton(mm.ElementID, label, tb, -1);
        }

        /// <summary>Every toolbar button of a CUIX written by BuildCuix: (toolbar, button, macro,
        /// small image, large image).</summary>
        public static List<(string, string, string, string, string)> ReadCuix(string path)
        {
            var cs = new CustomizationSection(path);
            var macros = cs.MenuGroup.MacroGroups.SelectMany(g => g.MenuMacros).ToDictionary(m => m.ElementID, m => m.macro);
            var items = new List<(string, string, string, string, string)>();
            foreach (Toolbar tb in cs.MenuGroup.Toolbars)
                foreach (var b in tb.ToolbarItems.OfType<ToolbarButton>())
                {
                    macros.TryGetValue(b.MacroID, out var m);
                    items.Add((tb.Name, b.Name, m?.Command, m?.SmallImage, m?.LargeImage));
                }
            return items;
        }

        /// <summary>File names in the cuix folder, bare and with the img\ prefix.</summary>
        public static HashSet<string> CuixImages(string path)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dir = Path.GetDirectoryName(path);
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir)) { set.Add(Path.GetFileName(f)); set.Add("img\\" + Path.GetFileName(f)); }
            return set;
        }

        /// <summary>Every [CommandMethod] in the assembly: the global names the
        /// ribbon, the cuix and the help system may refer to.</summary>
        public static HashSet<string> RegisteredCommands()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Scans every method, including non-public and instance ones, so commands declared
            // anywhere in the assembly are found.
            // Types and methods that cannot load here (WPF under Mono) are no commands.
            Type[] types;
            try { types = typeof(UiV23).Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
                foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Instance))
                    foreach (var a in Licensing.CommandAttributes(m))
                        set.Add(((Autodesk.AutoCAD.Runtime.CommandMethodAttribute)a).GlobalName);
            return set;
        }
    }

    /// <summary>
    /// The command a ribbon button sends: its own command, else the button's CommandParameter
    /// (a plain string is accepted too).
    /// </summary>
    internal sealed class RelayCommand : ICommand
    {
        readonly string _command;
        public RelayCommand(string command = null) { _command = command; }
        /// <summary>
        /// CanExecute is constant, so there is never a change to raise.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object p) => true;
        public void Execute(object p)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The ribbon passes the RibbonCommandItem itself; a plain string is accepted too.
            var cmd = _command ?? (p is RibbonCommandItem ri ? ri.CommandParameter as string : p as string);
            if (string.IsNullOrEmpty(cmd)) return;
            // '^C^C' cancels whatever command is running before starting this one.
            doc.SendStringToExecute("\u0003\u0003" + cmd + " ", true, false, true);
        }
    }
}
