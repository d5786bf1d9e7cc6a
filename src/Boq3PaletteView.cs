/*
 * WPF palette inside AutoCAD for assigning drawing entities to rows of the loaded bill of
 * quantities. It shows MainApp.Bill rows in a tree, with chapters as bold parents and items
 * filtered by the search box. Items are coloured green, with their total, when
 * MainApp.AssignedTotals reports a quantity for their code. Buttons turn the selected item's code
 * and the factor, thickness, density and pattern fields into HR3_ command strings sent to the
 * active document, so the assigning work itself happens in those commands. The tree is rebuilt
 * whenever MainApp.BillChanged fires, and Boq3Palette creates the palette set once and refreshes
 * it on every Show.
 */
#nullable disable
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using SelteRio.V3;
using System.Runtime.CompilerServices; using System.Runtime.InteropServices;

namespace SelteRio
{
    public class Boq3PaletteView : UserControl
    {
        readonly TreeView _tree = new TreeView();
        readonly System.Windows.Controls.TextBox _search = new System.Windows.Controls.TextBox();
        readonly System.Windows.Controls.TextBox _factor = new System.Windows.Controls.TextBox { Text = "1" };
        readonly System.Windows.Controls.TextBox _thick = new System.Windows.Controls.TextBox();
        readonly System.Windows.Controls.TextBox _dens = new System.Windows.Controls.TextBox();
        readonly System.Windows.Controls.TextBox _pat = new System.Windows.Controls.TextBox();
        readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2) };

        public Boq3PaletteView()
        {
            // Right-to-left layout matches the Hebrew labels and button captions.
            FlowDirection = System.Windows.FlowDirection.RightToLeft; FontFamily = new FontFamily("Segoe UI"); FontSize = 12;
            var root = new DockPanel { Margin = new Thickness(4) };
            var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top);
            top.Children.Add(new TextBlock { Text = "חיפוש סעיף / תיאור:" });
            // Every keystroke rebuilds the whole tree, so filtering is live.
            top.Children.Add(_search); _search.TextChanged += (s, e) => Fill();
            var bot = new StackPanel(); DockPanel.SetDock(bot, Dock.Bottom);
            bot.Children.Add(Row(("מקדם (שלילי=הפחתה)", _factor), ("עובי [מ']", _thick), ("צפיפות [ט/מ\"ק]", _dens)));
            bot.Children.Add(Row(("תבנית שכבה/בלוק/Hatch (* ?)", _pat)));
            var bp = new WrapPanel();
            void B(string t, System.Action a) { var b = new Button { Content = t, Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2) }; b.Click += (s, e) => a(); bp.Children.Add(b); }
            B("שייך בחירה", () => Run("Select"));
            B("לפי שכבה", () => Run("Layer"));
            B("לפי בלוק", () => Run("Block"));
            B("לפי Hatch", () => Run("Hatch"));
            B("הסר שיוך", () => Run("Remove"));
            B("הדגש", () => Send("HR3_BOQHL " + Sel() + "\n"));
            B("שמור תבנית", () => Send("HR3_BOQTPL Save\n"));
            B("החל תבנית", () => Send("HR3_BOQTPL Apply\n"));
            B("ייצוא דפי חישוב", () => Send("HR3_BOQOUT\n"));
            B("ייבוא כתב", () => Send("HR3_BOQIMPORT\n"));
            bot.Children.Add(bp); bot.Children.Add(_status);
            // The tree is added last so the DockPanel gives it the space left between the top and
            // bottom panels.
            root.Children.Add(top); root.Children.Add(bot); root.Children.Add(_tree);
            Content = root;
            // BeginInvoke queues Fill on this control's dispatcher instead of running it inside
            // the event call, so tree changes happen on the UI thread.
            MainApp.BillChanged += () => Dispatcher.BeginInvoke(new System.Action(Fill));
            Fill();
        }

        /// <summary>
        /// Only item rows carry their code in Tag; chapter rows and an empty selection give null.
        /// </summary>
        string Sel() => (_tree.SelectedItem as TreeViewItem)?.Tag as string;

        static void Send(string s)
        {
            Document d = AcApp.DocumentManager.MdiActiveDocument;
            // Each \x03 is a Ctrl+C, cancelling any command in progress before the string runs;
            // with no open document nothing is sent.
            d?.SendStringToExecute("\x03\x03" + s, true, false, true);
        }
        static string Q(string s) => s.Contains(" ") ? "\"" + s + "\"" : s;

        /// <summary>
        /// Builds "HR3_BOQSET code mode [pattern\n] factor [thickness] [density] "; e.g. code
        /// 01.02, mode Layer, pattern WALL* on a volume row with thickness 0.2 gives "HR3_BOQSET
        /// 01.02 Layer WALL*\n1 0.2 ". Any failed check writes the status line and sends nothing.
        /// </summary>
        void Run(string mode)
        {
            string code = Sel(); if (code == null) { _status.Text = "בחר סעיף בעץ"; return; }
            // A code not found in the loaded bill returns without a message.
            var row = MainApp.Bill?.Find(code); if (row == null) return;
            string a = $"HR3_BOQSET {code} {mode} ";
            if (mode == "Layer" || mode == "Block" || mode == "Hatch")
            {
                if (_pat.Text.Trim() == "") { _status.Text = "הזן תבנית"; return; }
                a += _pat.Text.Trim() + "\n";
            }
            if (mode != "Remove")
            {
                // An empty factor becomes 1; per its label, a negative factor deducts.
                a += (_factor.Text.Trim() == "" ? "1" : _factor.Text.Trim()) + " ";
                // Volume and Weight rows both need a thickness, and Weight rows also need a
                // density.
                bool vol = row.Kind == QtyKind.Volume || row.Kind == QtyKind.Weight;
                if (vol) { if (_thick.Text.Trim() == "") { _status.Text = "סעיף נפחי - חובה עובי"; return; } a += _thick.Text.Trim() + " "; }
                if (row.Kind == QtyKind.Weight) { if (_dens.Text.Trim() == "") { _status.Text = "סעיף טון - חובה צפיפות (לאישור)"; return; } a += _dens.Text.Trim() + " "; }
            }
            Send(a);
        }

        public void Fill()
        {
            _tree.Items.Clear();
            var st = MainApp.Bill; if (st == null) { _status.Text = "אין כתב טעון - ייבוא כתב"; return; }
            System.Collections.Generic.Dictionary<string, double> asg;
            // Any failure while reading totals, such as having no active document, leaves an empty
            // map, so no item shows as assigned.
            try { asg = MainApp.AssignedTotals(AcApp.DocumentManager.MdiActiveDocument.Database); } catch { asg = new(); }
            string q = _search.Text.Trim();
            TreeViewItem cur = null; int shown = 0;
            foreach (var r in st.Rows)
            {
                if (r.IsChapter)
                {
                    // Chapters open only while searching, so that matches are visible.
                    var ch = new TreeViewItem { Header = r.Code + "  " + r.Desc, FontWeight = FontWeights.Bold, IsExpanded = q != "" };
                    cur = ch; _tree.Items.Add(cur);
                }
                else if (q == "" || r.Code.Contains(q) || r.Desc.Contains(q))
                {
                    bool asgd = asg.TryGetValue(r.Code, out double tot);
                    var it = new TreeViewItem
                    {
                        Tag = r.Code,
                        Header = $"{r.Code}  {(r.Desc.Length > 50 ? r.Desc.Substring(0, 50) + "…" : r.Desc)}  [{r.Unit}]" +
                                 (asgd ? $"  = {tot:0.##}" : ""),
                        Foreground = asgd ? Brushes.DarkGreen : Brushes.Black,
                        ToolTip = r.Desc + "\n" + r.Kind
                    };
                    // Items that come before the first chapter go to the tree root.
                    if (cur != null) cur.Items.Add(it); else _tree.Items.Add(it);
                    shown++;
                }
            }
            // While searching, chapter nodes (null Tag) left with no matching children are
            // removed; ToList takes a snapshot so removing does not disturb the enumeration.
            foreach (var t in _tree.Items.OfType<TreeViewItem>().Where(t => (string)t.Tag == null && t.Items.Count == 0).ToList())
                if (q != "") _tree.Items.Remove(t);
            // The assigned count is the size of the whole totals map, not only of the rows
            // currently shown.
            _status.Text = $"{System.IO.Path.GetFileName(st.Src)} | {shown} סעיפים | משויכים: {asg.Count}";
        }

        /// <summary>
        /// Lays out one equal-width column per pair, with each label stacked above its text box.
        /// </summary>
        static Grid Row(params (string, System.Windows.Controls.TextBox)[] f)
        {
            var g = new Grid();
            foreach (var _ in f) g.ColumnDefinitions.Add(new ColumnDefinition());
            int i = 0;
            foreach (var (l, tb) in f)
            {
                var p = new StackPanel { Margin = new Thickness(2) };
                p.Children.Add(new TextBlock { Text = l }); p.Children.Add(tb);
                Grid.SetColumn(p, i++); g.Children.Add(p);
            }
            return g;
        }
    }

    internal static class Boq3Palette
    {
        /// <summary>
        /// Static fields keep a single palette set and view, created on the first Show.
        /// </summary>
        static PaletteSet _ps; static Boq3PaletteView _v;
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Show()
        {
            if (_ps == null)
            {
                _v = new Boq3PaletteView();
                _ps = new PaletteSet("ELTAVEX v3 - שיוך לכתב כמויות",
                    new System.Guid("8B2F4C61-0D3A-4E7B-A1C9-5E2D7F3B9A10")) { Style = PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton, MinimumSize = new System.Drawing.Size(380, 560) };
                _ps.AddVisual("BOQ3", _v);
            }
            // Refreshes on every Show, so the tree reflects the bill at the moment it is opened.
            _v.Fill(); _ps.Visible = true;
        }
    }
}
