/*
 * Builds a right-to-left WPF palette in code, with a header, an item selector with depth and
 * label-height boxes, command buttons, a read-only priced grid and a bottom totals panel. No
 * button acts on its own: each click passes its command name to the static RunCommand delegate,
 * which the host assigns. The host pushes data in through SetItems, which fills the selector, and
 * SetResults, which fills the grid, the total and the status line. Selection changes go back out
 * through ItemChanged with the chosen code, and the host reads the two text boxes directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SelteRio.Boq
{
    /// <summary>WPF view: priced BOQ grid + Length/AREA/Layer + run/export + per-item DEPTH &amp; TEXT SIZE.</summary>
    public class BoqPaletteView : UserControl
    {
        /// <summary>
        /// Assigned once in the constructor. _total and _status both sit in the bottom panel and
        /// are rewritten only by SetResults.
        /// </summary>
        private readonly DataGrid _grid; private readonly TextBlock _total, _status;
        private readonly ComboBox _item;
        // Every button routes through this callback.
        public static Action<string> RunCommand = _ => { };
        public static readonly Color Navy = Color.FromRgb(0x13, 0x29, 0x4B), Green = Color.FromRgb(0x1F, 0x7A, 0x4D);
        /// <summary>
        /// A frozen brush cannot be changed afterwards. WPF can then share it freely, which suits
        /// these brushes being created inline and reused across elements.
        /// </summary>
        private static SolidColorBrush B(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        private static SolidColorBrush B(byte r, byte g, byte bl) => B(Color.FromRgb(r, g, bl));

        public BoqPaletteView()
        {
            // RightToLeft mirrors the whole tree. For example, the Left-aligned accent bar under
            // the title ends up on the visual right.
            FlowDirection = System.Windows.FlowDirection.RightToLeft; FontFamily = new FontFamily("Segoe UI, Arial"); FontSize = 12; Background = B(0xF4, 0xF7, 0xF9);
            var root = new DockPanel() { LastChildFill = true };

            var hdr = new Border { Background = B(Navy), Padding = new Thickness(14, 12, 14, 10) };
            var hs = new StackPanel();
            hs.Children.Add(new TextBlock { Text = "כתב כמויות", FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            hs.Children.Add(new TextBlock { Text = "אלפא תכנון · מדידה שקופה מהשרטוט", FontSize = 11.5, Foreground = B(0xC9, 0xD6, 0xE6) });
            hs.Children.Add(new Border { Height = 3, Width = 90, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0), Background = B(Green) });
            hdr.Child = hs; DockPanel.SetDock(hdr, Dock.Top); root.Children.Add(hdr);

            var stats = new Border { Background = Brushes.White, BorderBrush = B(0xDE, 0xE2, 0xE6), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(12, 10, 12, 10) };
            // A single column with two auto rows. The total stack takes row 0 by default, and the
            // export buttons are put in row 1.
            var sg = new Grid(); sg.ColumnDefinitions.Add(new ColumnDefinition()); sg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); sg.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var totalStack = new StackPanel();
            totalStack.Children.Add(new TextBlock { Text = "סה\"כ מתומחר (לפני מע\"מ)", FontSize = 11, Foreground = B(0x5B, 0x66, 0x75) });
            _total = new TextBlock { Text = "₪ 0", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = B(Green) }; totalStack.Children.Add(_total);
            _status = new TextBlock { Text = "", FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Foreground = B(0x7A, 0x5B, 0x00) }; totalStack.Children.Add(_status);
            sg.Children.Add(totalStack);
            var topBtns = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            topBtns.Children.Add(Btn("טבלה בשרטוט", "DDP_BOQ_TABLE", Navy, true));
            topBtns.Children.Add(Btn("ייצוא Excel + PDF", "DDP_BOQ_EXPORT", Green, true));
            Grid.SetRow(topBtns, 1); sg.Children.Add(topBtns);
            // The header is docked Top and this panel Bottom before the body is added, so with
            // LastChildFill the body, added last, takes the remaining middle space.
            stats.Child = sg; DockPanel.SetDock(stats, Dock.Bottom); root.Children.Add(stats);

            var body = new DockPanel { Margin = new Thickness(12, 10, 12, 8) };
            var itemCard = new Border { Background = Brushes.White, BorderBrush = B(0xDE, 0xE2, 0xE6), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8) };
            var ig = new Grid();
            ig.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); ig.ColumnDefinitions.Add(new ColumnDefinition());
            ig.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); ig.ColumnDefinitions.Add(new ColumnDefinition());
            ig.RowDefinitions.Add(new RowDefinition()); ig.RowDefinitions.Add(new RowDefinition());
            // Clearing or refilling the items also raises SelectionChanged. The null check keeps
            // ItemChanged from firing when nothing is selected, for example right after
            // Items.Clear().
            _item = new ComboBox { Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(4, 3, 4, 3) }; this._item.SelectionChanged += (s, e) => { if (SelectedCode != null) ItemChanged?.Invoke(SelectedCode); };
            // The combo starts at column 1 and spans columns 1–3, so it is as wide as both text
            // boxes in the row below together.
            AddL(ig, "סעיף פעיל:", 0, 0); Grid.SetColumnSpan(_item, 3); Place(ig, _item, 0, 1);
            // Only the text is shown and exposed. No parsing or validation happens here, so
            // whoever reads DepthBox.Text must handle non-numeric input.
            DepthBox = new TextBox { Text = "0.00", Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(0, 0, 8, 0) };
            TextHeightBox = new TextBox { Text = "1.00", Padding = new Thickness(4, 2, 4, 2) };
            AddL(ig, "עומק/עובי (מ'):", 1, 0); Place(ig, DepthBox, 1, 1);
            AddL(ig, "גובה תגית:", 1, 2); Place(ig, TextHeightBox, 1, 3);
            itemCard.Child = ig; DockPanel.SetDock(itemCard, Dock.Top); body.Children.Add(itemCard);

            var run = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            run.Children.Add(Btn("הרצת כתב כמויות", "DDP_BOQ_RUN", Green, false));
            run.Children.Add(Btn("מדידת אורך", "DDP_BOQ_LENGTH", Navy, false));
            run.Children.Add(Btn("שטח אוטומטי", "DDP_BOQ_AREA", Navy, false));
            run.Children.Add(Btn("לפי שכבה", "DDP_BOQ_LAYER", Navy, false));
            run.Children.Add(Btn("ניקוי", "DDP_BOQ_CLEAR", Color.FromRgb(0x6C, 0x75, 0x7D), false));
            DockPanel.SetDock(run, Dock.Top); body.Children.Add(run);

            // Read-only with no add row, so rows come only from ItemsSource set in SetResults.
            _grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, HorizontalGridLinesBrush = B(0xE6, 0xE9, 0xED), AlternatingRowBackground = B(0xF8, 0xF9, 0xFA),
                BorderBrush = B(0xDE, 0xE2, 0xE6), MinRowHeight = 26, Background = Brushes.White };
            var style = new Style(typeof(DataGridColumnHeader)); style.Setters.Add(new Setter(Control.BackgroundProperty, B(Navy))); style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White)); style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold)); style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 5, 6, 5)));
            _grid.ColumnHeaderStyle = style;
            // A width of 0 selects the star-sized, wrapping layout in Col, which the description
            // column uses to absorb spare width.
            Col("סעיף", nameof(BoqRow.Code), 66); Col("תיאור", nameof(BoqRow.Description), 0); Col("יח'", nameof(BoqRow.Unit), 36); Col("כמות", nameof(BoqRow.Qty), 58); Col("מחיר", nameof(BoqRow.Price), 54); Col("סה\"כ", nameof(BoqRow.Amount), 70, bold: true);
            body.Children.Add(_grid);
            root.Children.Add(body);
            Content = root;
        }
        public TextBox DepthBox { get; }
        public TextBox TextHeightBox { get; }
        /// <summary>
        /// Reads the Tag that SetItems stored on the selected ComboBoxItem. It returns null when
        /// nothing is selected or the item was not built by SetItems.
        /// </summary>
        public string SelectedCode => (_item.SelectedItem as ComboBoxItem)?.Tag as string;
        public event Action<string> ItemChanged;

        private void Col(string h, string path, double w, bool bold = false) {
            // A positive w gives a fixed column whose minimum equals that width. A w of 0 or less
            // gives 1* with a 200 minimum. For example, Col(..., 66) is fixed at 66, while the
            // description column, Col(..., 0), stretches but never narrows below 200.
            var c = new DataGridTextColumn { Header = h, Binding = new System.Windows.Data.Binding(path), Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = w > 0 ? w : 200 };
            var es = new Style(typeof(TextBlock)); es.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(5, 4, 5, 0))); if (w <= 0) es.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)); if (bold) es.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            // The trigger binds the same path as the column, so only a cell whose own value equals
            // the marker string turns amber. The foreground reuses the status line's colour, tying
            // those cells to the count shown there.
            var trg = new DataTrigger { Binding = new System.Windows.Data.Binding(path), Value = "לאישור" }; trg.Setters.Add(new Setter(TextBlock.BackgroundProperty, B(0xFF, 0xF3, 0xC4))); trg.Setters.Add(new Setter(TextBlock.ForegroundProperty, B(0x7A, 0x5B, 0x00))); es.Triggers.Add(trg);
            c.ElementStyle = es; _grid.Columns.Add(c);
        }
        private static void AddL(Grid g, string t, int r, int c) => Place(g, new TextBlock { Text = t, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 6, 6), Foreground = B(0x33, 0x3D, 0x4A) }, r, c);
        private static void Place(Grid g, UIElement e, int r, int c) { Grid.SetRow(e, r); Grid.SetColumn(e, c); g.Children.Add(e); }
        private Button Btn(string text, string cmd, Color bg, bool small) {
            var tpl = new ControlTemplate(typeof(Button));
            // The template replaces the default button chrome. Background and Padding pass through
            // template bindings so each button's colour and size still apply, and mouse-over
            // opacity is the only visual state.
            var bd = new FrameworkElementFactory(typeof(Border)); bd.Name = "bd"; bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty)); bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6)); bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter)); cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center); cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center); bd.AppendChild(cp);
            tpl.VisualTree = bd;
            var trg = new Trigger { Property = Button.IsMouseOverProperty, Value = true }; trg.Setters.Add(new Setter(Button.OpacityProperty, 0.85)); tpl.Triggers.Add(trg);
            var b = new Button { Content = text, Template = tpl, Background = B(bg), Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand, Padding = small ? new Thickness(10, 6, 10, 6) : new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 6, 6) };
            // Each lambda captures its own cmd, so every button sends the name it was created
            // with.
            b.Click += (s, e) => RunCommand?.Invoke(cmd);
            return b;
        }
        public void SetItems(IEnumerable<BoqItem> items, string current) {
            // Clearing raises a selection change with a null code, which the handler ignores.
            _item.Items.Clear();
            // Each match sets the selection and raises ItemChanged. If several items share the
            // current code, the last one stays selected.
            foreach (var it in items) { var ci = new ComboBoxItem { Content = it.Code + "  " + it.Description, Tag = it.Code }; _item.Items.Add(ci); if (it.Code == current) _item.SelectedItem = ci; }
            // Falls back to the first item when current matched nothing, which also raises
            // ItemChanged. With no items the selection stays null.
            if (_item.SelectedItem == null && _item.Items.Count > 0) _item.SelectedIndex = 0;
        }
        public void SetResults(IList<BoqItemResult> res, string currency) {
            _grid.ItemsSource = BoqRow.From(res, currency);
            // Unpriced results are left out of the total and counted as open instead. For example,
            // amounts 1200.4, null and 800 give total 2000.4, shown as "₪ 2,000" with currency
            // "₪", and open = 1.
            double total = res.Where(r => r.Amount.HasValue).Sum(r => r.Amount.Value);
            int open = res.Count(r => !r.Amount.HasValue);
            // "#,##0" rounds to whole units and uses comma grouping. The invariant culture keeps
            // that format the same whatever the machine's locale.
            _total.Text = currency + " " + total.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);
            // The status line is cleared once every result has an amount.
            _status.Text = open > 0 ? $"{open} סעיפים ללא מחיר מאושר - לאישור" : "";
        }
    }
}
