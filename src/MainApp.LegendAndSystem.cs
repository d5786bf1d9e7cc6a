/*
 * Provides the plugin's drawing-legend, licensing, language, about and help commands, plus a
 * stall-drawing helper used elsewhere in the partial class. DrawLegend places its entities in one
 * transaction that is committed only after every row is built. The licensing commands hand user
 * input to Licensing and print its outcome. LangCmd, AboutCmd and the help commands only write
 * settings or text. Help text comes from UiCatalog through HelpCommands; headless sessions get
 * console output, and interactive ones get external help or a WPF window.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace SelteRio
{
    public partial class MainApp : IExtensionApplication
    {
        [CommandMethod("DDP_LEGEND")]
        public void DrawLegend()
        {
            // The licence gate runs before the active document is read, so a failed check leaves
            // the drawing untouched.
            if (!Licensing.Check()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor; Database db = doc.Database;
            // Any exception is logged and swallowed. Because the transaction is disposed without
            // Commit, a partly drawn legend is rolled back.
            try
            {
                PromptPointResult ppr = Prompts.Pt(ed, Lang.T("\nבחר נקודה להנחת המקרא (No-Plot): ", "\nInsertion point for the legend (no-plot): "));
                // Cancelling the point prompt, or any status other than OK, ends the command
                // before a transaction is opened.
                if (ppr.Status != PromptStatus.OK) return;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    Point3d p = ppr.Value;
                    // labels, colors and isHatch are parallel arrays indexed by row i, so all
                    // three must keep the same length and order.
                    string[] labels = { Lang.T("חניה רגילה", "Standard stall"), Lang.T("חניה נגישה (ת\"י 1918)", "Accessible stall (SI 1918)"), "מעטפת 820", "פס האטה 821", Lang.T("קיר רמפה", "Ramp wall"), Lang.T("כיסא גלגלים רקע", "Wheelchair background") };
                    int[] colors = { 251, 160, 40, 252, 3, 7 };
                    bool[] isHatch = { true, true, true, true, false, false };
                    ObjectId lay = GetLayer(db, tr, "Elralia_Legend_NoPlot", 7, LineWeight.ByLineWeightDefault, false, "Continuous");
                    // The title is bottom-right justified, so it ends at X+10·scale, one scale
                    // unit above the picked point, and reads leftward toward the rows.
                    DBText titleTxt = new DBText() { TextString = Lang.T("מקרא תכנון - SelteRio", "Legend - VellaTia"), Height = 0.8 * GlobalScale, Justify = AttachmentPoint.BottomRight, AlignmentPoint = new Point3d(p.X + 10 * GlobalScale, p.Y + 1 * GlobalScale, 0), ColorIndex = 7, LayerId = lay };
                    btr.AppendEntity(titleTxt); tr.AddNewlyCreatedDBObject(titleTxt, true);
                    for (int i = 0; i < labels.Length; i++)
                    {
                        // Rows step down by 2·scale from the picked point; with GlobalScale = 1,
                        // row 3 sits at p.Y − 6.
                        double y = p.Y - i * 2.0 * GlobalScale;
                        // The 1.5 by 1.0 swatch is placed at X+8.5·scale, to the right of the
                        // labels, which end at X+8·scale.
                        Polyline rect = CreateRect(1.5 * GlobalScale, 1.0 * GlobalScale, 0, new Point3d(p.X + 8.5 * GlobalScale, y, 0), 0);
                        rect.LayerId = lay;
                        btr.AppendEntity(rect); tr.AddNewlyCreatedDBObject(rect, true);
                        if (isHatch[i])
                        {
                            Hatch h = new Hatch() { ColorIndex = colors[i], LayerId = lay };
                            // The hatch is added to the space before its pattern and loop are set.
                            // The loop refers to rect.ObjectId, which is valid only because rect
                            // was appended above.
                            btr.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);
                            // Rows 0 and 3 get a user-defined line hatch, while rows 1 and 2 get a
                            // solid fill.
                            h.SetHatchPattern((i == 0 || i == 3) ? HatchPatternType.UserDefined : HatchPatternType.PreDefined, (i == 0 || i == 3) ? "_USER" : "SOLID");
                            // Line hatches run at 45° with spacing 0.5·scale, so at scale 1 the
                            // 1.0-high swatch shows only a few lines.
                            if (i == 0 || i == 3) { h.PatternAngle = Math.PI / 4; h.PatternSpace = 0.5 * GlobalScale; }
                            ObjectIdCollection ids = new ObjectIdCollection(); ids.Add(rect.ObjectId);
                            // The swatch outline is the single outermost boundary, and
                            // EvaluateHatch builds the fill from it.
                            h.AppendLoop(HatchLoopTypes.Outermost, ids); h.EvaluateHatch(true);
                        }
                        else { rect.ColorIndex = colors[i]; rect.ConstantWidth = 0.1 * GlobalScale; }
                        // Labels are middle-right justified at half the swatch height above the
                        // row's y, so each one lines up beside its swatch.
                        DBText t = new DBText() { TextString = labels[i], Height = 0.4 * GlobalScale, Justify = AttachmentPoint.MiddleRight, AlignmentPoint = new Point3d(p.X + 8 * GlobalScale, y + 0.5 * GlobalScale, 0), ColorIndex = 7, LayerId = lay };
                        btr.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true);
                    }
                    // Committing once at the end keeps the title and every row together as one
                    // undoable change.
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Log.Write(ex); }
        }

        /// <summary>Manual license activation / renewal with a per-machine annual key.</summary>
        [CommandMethod("DDP_LICENSE", CommandFlags.Modal)]
        public void LicenseCmd()
        {
            // The machine ID is printed before the prompt so the user can read it while requesting
            // a key.
            Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            ed.WriteMessage(Lang.T("\nמזהה מחשב: " + Licensing.MachineId, "\nMachine ID: " + Licensing.MachineId));
            ed.WriteMessage("\n" + Licensing.StatusText());
            PromptResult pr = ed.GetString(Lang.T("\nהזן מפתח רישיון שנתי חדש (Enter לביטול): ",
                                                  "\nEnter a new annual license key (Enter to cancel): "));
            // An empty, whitespace or cancelled entry leaves the current licence untouched.
            if (pr.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(pr.StringResult)) return;
            // Activate returns the expiry date on success and null otherwise. The message shows
            // that date as dd/MM/yyyy.
            DateTime? exp = Licensing.Activate(pr.StringResult);
            ed.WriteMessage(exp != null
                ? Lang.T($"\n[OK] הרישיון הופעל עד {exp.Value:dd/MM/yyyy}. תודה!", $"\n[OK] License activated until {exp.Value:dd/MM/yyyy}. Thank you!")
                : Lang.T("\n[!] מפתח שגוי למחשב זה או שפג תוקפו.", "\n[!] Invalid or expired key for this machine."));
        }

        /// <summary>Install a license file. Opens a file picker unless headless;
        /// falls back to a typed path.</summary>
        [CommandMethod("DDP_LICFILE", CommandFlags.Modal)]
        public void LicenseFileCmd()
        {
            Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            ed.WriteMessage("\n" + Licensing.StatusText());
            string path = null;
            // In headless sessions the picker is skipped. A cancelled picker also returns null,
            // and both cases fall through to the typed-path prompt.
            if (!IsHeadless) path = GuiPickLicense();
            if (path == null)
            {
                // AllowSpaces lets the user type a path containing spaces without the space ending
                // the input.
                PromptResult pr = ed.GetString(new PromptStringOptions(Lang.T("\nנתיב קובץ הרישיון (.lic) (Enter לביטול): ",
                                                                            "\nLicense file path (.lic) (Enter to cancel): ")) { AllowSpaces = true });
                if (pr.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(pr.StringResult)) return;
                // Surrounding quotes are removed so a pasted "C:\path\file.lic" resolves to the
                // bare path.
                path = pr.StringResult.Trim().Trim('"');
            }
            string reason;
            // InstallFile returns the loaded licence on success. On failure it returns null and
            // sets reason, which is echoed to the user.
            LicFile installed = Licensing.InstallFile(path, out reason);
            ed.WriteMessage(installed != null
                ? Lang.T($"\n[OK] קובץ הרישיון נטען: {installed.Licensee}, בתוקף עד {installed.Expires:dd/MM/yyyy}.\n", $"\n[OK] License file loaded: {installed.Licensee}, valid until {installed.Expires:dd/MM/yyyy}.\n") + Licensing.StatusText()
                : Lang.T("\n[!] קובץ הרישיון לא תקין: " + reason, "\n[!] Invalid license file: " + reason));
        }

        /// <summary>
        /// NoInlining keeps the AutoCAD dialog and Windows Forms types inside this method, so they
        /// load only when it is called, which never happens in headless sessions.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string GuiPickLicense()
        {
            Autodesk.AutoCAD.Windows.OpenFileDialog dlg = new Autodesk.AutoCAD.Windows.OpenFileDialog(
                Lang.T("בחר קובץ רישיון ELTAVEX", "Select ELTAVEX license file"), "", "lic", "ELTAVEXLicense",
                Autodesk.AutoCAD.Windows.OpenFileDialog.OpenFileDialogFlags.AllowAnyExtension);
            // Any result other than OK returns null, which the caller treats as a request to ask
            // for a typed path.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return null;
            return dlg.Filename;
        }

        /// <summary>Toggles the UI language between Hebrew and English and saves the setting.</summary>
        [CommandMethod("DDP_LANG", CommandFlags.Modal)]
        public void LangCmd()
        {
            // This flips whichever language is active, so running the command twice returns to the
            // starting language.
            Lang.Current = (Lang.IsEn ? "he" : "en");
            SaveSettings();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Lang.T is evaluated after the switch, so this confirmation appears in the newly
            // chosen language.
            doc.Editor.WriteMessage(Lang.T("\nהשפה הוחלפה לעברית. הרצועה תתעדכן בהפעלה הבאה של AutoCAD.",
                                            "\nLanguage set to English. The ribbon updates on next AutoCAD start."));
        }

        /// <summary>Prints version, copyright, license status and machine id.</summary>
        [CommandMethod("DDP_ABOUT", CommandFlags.Modal)]
        public void AboutCmd()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            doc.Editor.WriteMessage(
                "\nElralia Parking Suite v" + typeof(MainApp).Assembly.GetName().Version.ToString(3) +
                "\n" + Copyright +
                "\n" + Licensing.StatusText() +
                Lang.T("\nמזהה מחשב: " + Licensing.MachineId, "\nMachine ID: " + Licensing.MachineId) +
                Lang.T("\nהשימוש כפוף להסכם הרישיון (EULA). תמיכה: support@parkingsuite.example",
                       "\nUse is subject to the license agreement (EULA). Support: support@parkingsuite.example") + "\n");
        }

        /// <summary>{command, Hebrew text, English text} of every catalog command.</summary>
        internal static string[][] HelpCommands => UiCatalog.Commands.Select(c => new[] { c[0], c[2], c[3] }).ToArray();

        /// <summary>
        /// The help command either prints to the console or opens a help view, depending on whether
        /// the session is headless.
        /// </summary>
        [CommandMethod("DDP_HELP", CommandFlags.Modal)]
        public void ShowHelpWindow()
        {
            // ShowModalWindow blocks until the window is closed, so headless runs get the
            // command list as console output instead.
            if (IsHeadless)
            {
                Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
                ed.WriteMessage("\nElralia Parking Suite - " + Lang.T("פקודות", "Commands") + ":");
                foreach (string[] c in HelpCommands)
                    ed.WriteMessage("\n  " + c[0] + "  -  " + Lang.T(c[1], c[2]));
                ed.WriteMessage("\n" + Copyright + "\n");
                // A null HelpDir is replaced by "", so the printed path falls back to a bare
                // index.html. The exists flag is 1 or 0.
                ed.WriteMessage($"\n[ELTAVEX-HELP] topic=index file={System.IO.Path.Combine(UiV23.HelpDir ?? "", "index.html")} exists={(System.IO.File.Exists(System.IO.Path.Combine(UiV23.HelpDir ?? "", "index.html")) ? 1 : 0)}");
                return;
            }
            // OpenHelp returning true means external help was shown. Otherwise the built-in window
            // is used.
            if (UiV23.OpenHelp("")) return; // external help when available; else the window below
            ShowHelpWpf();
        }

        /// <summary>The built-in help window (WPF): kept in its own method so the console path never loads WPF.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ShowHelpWpf()
        {
            // The window and its contents are created on every call, and no state is kept between
            // openings.
            System.Windows.Window wnd = new System.Windows.Window { Title = Lang.T("VellaTia - עזרה", "VellaTia - Help"), Width = 800, Height = 750, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 247, 250)), WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen };
            System.Windows.Controls.ScrollViewer scroll = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
            System.Windows.Controls.StackPanel sp = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(30) };

            // AddSection appends a title block and a wrapped body block to sp, so sections appear
            // in the order they are called.
            void AddSection(string title, string content)
            {
                // Every block uses right-to-left flow, including English text.
                sp.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 60, 100)), Margin = new System.Windows.Thickness(0, 15, 0, 5), FlowDirection = System.Windows.FlowDirection.RightToLeft });
                sp.Children.Add(new System.Windows.Controls.TextBlock { Text = content, FontSize = 14, TextWrapping = System.Windows.TextWrapping.Wrap, LineHeight = 22, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black), FlowDirection = System.Windows.FlowDirection.RightToLeft });
            }

            // The heading is added before any section, so it stays at the top of the stacked
            // content.
            sp.Children.Add(new System.Windows.Controls.TextBlock { Text = Lang.T("📘 המדריך השלם למערכת SelteRio", "📘 VellaTia user guide"), FontSize = 28, FontWeight = System.Windows.FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkSlateBlue), Margin = new System.Windows.Thickness(0, 0, 0, 5), FlowDirection = System.Windows.FlowDirection.RightToLeft });
            sp.Children.Add(new System.Windows.Controls.TextBlock { Text = Copyright + "  |  support@parkingsuite.example", FontSize = 14, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DimGray), Margin = new System.Windows.Thickness(0, 0, 0, 20), FlowDirection = System.Windows.FlowDirection.RightToLeft });

            // Built from HelpCommands (one place), in the active UI language.
            string cmds = string.Join("\n", HelpCommands.Select(c => "• " + c[0] + ": " + Lang.T(c[1], c[2])));
            // Only this section comes from the catalog. The sections below are fixed text and are
            // not updated when commands change.
            AddSection(Lang.T("📋 כל הפקודות", "📋 All commands"), cmds);

            AddSection(Lang.T("⚙\uFE0F הגדרות ותקנים", "⚙\uFE0F Settings and standards"),
                Lang.T("• DDP_TABLE_PRO: טבלת מאזן תקנית אוטומטית מלאה לפי תקנות 2016 ות\"י 1918 כולל השוואה פיזית בשרטוט.\n• DDP_SETUP: הגדרת פרמטרים גלובליים למערכת.",
                       "• DDP_TABLE_PRO: automatic parking balance per the 2016 regulations and SI 1918, compared with stalls drawn.\n• DDP_SETUP: global parameters."));
            AddSection(Lang.T("🚗 חניונים", "🚗 Parking"),
                Lang.T("• DDP_PARK_LINE: שרטוט חניות אוטומטי בין שתי נקודות נבחרות.\n• DDP_PARK_CURVE: פריסת חניות אוטומטית לפי אבן שפה עקומה.\n• DDP_PARK: שרטוט חניות רכבים רגיל לפי סביבה.\n• DDP_MECH_PARK: מכפילי חנייה.",
                       "• DDP_PARK_LINE: stalls between two points.\n• DDP_PARK_CURVE: stalls along a curved curb.\n• DDP_PARK: stalls by environment.\n• DDP_MECH_PARK: mechanical parking."));
            AddSection(Lang.T("♿ נגישות ותמרורים", "♿ Accessibility and signs"),
                Lang.T("• DDP_TACTILE_PRO: סימון נגישות ריאליסטי מוגבשש לפי עקומה ברוחב 60 ס\"מ.\n• DDP_ACC_... : שרטוט תאי נכים נקיים ומשופרים לפי ת\"י 1918.\n• DDP_SIGN_ADD: פקודה דינמית להצבת עמוד ותמרור ב-90 מעלות לאבן שפה.",
                       "• DDP_TACTILE_PRO: 60 cm tactile paving along a curve.\n• DDP_ACC_...: accessible stalls per SI 1918.\n• DDP_SIGN_ADD: pole and sign at 90° to the curb."));
            AddSection(Lang.T("🛣\uFE0F קינמטיקה ורמפות", "🛣\uFE0F Kinematics and ramps"),
                Lang.T("• DDP_SWEPT: שובל תנועה לרכבים ומשאיות לפי מנוע קינמטי (Sweep Allowance).\n• DDP_FLOW: פריסת חיצי תנועה אוטומטית על מיסעה.\n• DDP_RAMP_PROF: חתך אורך מלא לרמפה מחושב לפי רכב כבד/פרטי.",
                       "• DDP_SWEPT: swept path for cars and trucks.\n• DDP_FLOW: traffic flow arrows along a road.\n• DDP_RAMP_PROF: ramp long profile for heavy/private vehicles."));

            // The stack panel sits inside the ScrollViewer so long content scrolls within the
            // fixed 800×750 window.
            scroll.Content = sp;
            wnd.Content = scroll;
            // ShowModalWindow blocks the command until the user closes the window.
            Application.ShowModalWindow(wnd);
        }

        /// <summary>
        /// The invariant culture always uses a period with exactly two decimals, so 3.456 becomes
        /// "3.46" on any machine locale.
        /// </summary>
        private static string F2(double v) { return v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// AddStall draws one stall rectangle and its number label into btr within the caller's
        /// transaction. The caller must commit, and it reads and advances the shared LastNumber
        /// counter.
        /// </summary>
        private void AddStall(BlockTableRecord btr, Transaction tr, Database db, Point3d a, Vector3d along, Vector3d inward, double w, double d, ObjectId lay, ObjectId txtLay)
        {
            Polyline r = new Polyline { Closed = true };
            // Corners run from a along the front edge, then inward, then back. With a=(0,0),
            // along=(1,0), inward=(0,1), w=2.5 and d=5, they are (0,0), (2.5,0), (2.5,5) and
            // (0,5).
            Point3d[] pts = { a, a + along * w, a + along * w + inward * d, a + inward * d };
            // Only X and Y are kept, so the polyline lies at its own elevation, and any Z in a or
            // in the vectors is dropped.
            for (int k = 0; k < 4; k++) r.AddVertexAt(k, new Point2d(pts[k].X, pts[k].Y), 0, 0, 0);
            r.LayerId = lay; btr.AppendEntity(r); tr.AddNewlyCreatedDBObject(r, true);
            // MarkData runs after the rectangle is appended, because it is passed an entity that
            // is already in the database.
            MarkData(db, tr, r, "Private", "");
            // The label sits at the rectangle's centre, half of w along and half of d inward. Its
            // size therefore follows the lengths of along and inward.
            Point3d mid = a + along * (w / 2.0) + inward * (d / 2.0);
            // Centre justification places the text by AlignmentPoint, which is set to the same
            // centre point as Position.
            DBText t = new DBText { TextString = LastNumber.ToString(), Height = LastTextHeight * 0.5 * GlobalScale, Position = mid, HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextVerticalMid, AlignmentPoint = mid, LayerId = txtLay };
            btr.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true);
            // The counter is advanced after labelling, so successive calls number stalls N, N+1,
            // N+2 and so on.
            LastNumber++;
        }
    }
}
