/*
 * Holds the state of a bill-of-quantities session and provides a right-to-left WPF dialog for
 * mapping sheet columns to bill fields. The state keeps parsed rows, rules and the active ColMap.
 * The dialog lists the header-row cells of the first 40 columns in one combo box per field and
 * shows the header row in an editable box. On OK it builds a new ColMap, in which each selected
 * combo index is the column number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelteRio.V3;

namespace SelteRio
{
    public class Boq3State
    {
        public string Src = "", Work = "";
        public List<BoqRowX> Rows = new();
        public List<BoqRule> Rules = new();
        public ColMap Map;
        /// <summary>
        /// Chapter rows are skipped, and the code must match exactly. The first match is returned,
        /// or null if no row matches.
        /// </summary>
        public BoqRowX Find(string code) => Rows.FirstOrDefault(r => !r.IsChapter && r.Code == code);
    }

    public class Boq3MapWindow : System.Windows.Window
    {
        /// <summary>
        /// Assigned on each OK click, even before validation, so read it only after ShowDialog
        /// returns true.
        /// </summary>
        public ColMap Result;
        readonly Dictionary<string, System.Windows.Controls.ComboBox> _cb = new();

        public Boq3MapWindow(SheetData sd, ColMap m)
        {
            Title = "HR3 - מיפוי עמודות כתב כמויות";
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            Width = 520; SizeToContent = System.Windows.SizeToContent.Height;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 13;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            var g = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(12) };
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(140) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            var opts = new List<string> { "- ללא -" };
            // Index 0 is the "none" entry and index c is column c, so a SelectedIndex can be
            // stored directly as a column number. Columns beyond 40 are not offered. The labels
            // come from the header row passed in and are not rebuilt if the header box is edited.
            for (int c = 1; c <= Math.Min(sd.MaxCol, 40); c++) opts.Add(XRef.Col(c) + ": " + BoqParser.N(sd.T(m.HeaderRow, c)));
            int row = 0;
            // The row counter is shared across calls. Each call adds one grid row, with the label
            // in column 0 and the element in column 1.
            void AddRow(string label, System.Windows.UIElement el)
            {
                g.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
                var t = new System.Windows.Controls.TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                System.Windows.Controls.Grid.SetRow(t, row); System.Windows.Controls.Grid.SetRow(el, row);
                System.Windows.Controls.Grid.SetColumn(el, 1);
                g.Children.Add(t); g.Children.Add(el); row++;
            }
            AddRow("גיליון", new System.Windows.Controls.TextBlock { Text = sd.Name, FontWeight = System.Windows.FontWeights.Bold, Margin = new System.Windows.Thickness(2) });
            var hdr = new System.Windows.Controls.TextBox { Text = m.HeaderRow.ToString(), Margin = new System.Windows.Thickness(2) };
            AddRow("שורת כותרת", hdr);
            var fields = new[] { ("Code", "מס' סעיף", m.Code), ("Desc", "תיאור", m.Desc), ("Unit", "יחידה", m.Unit),
                ("Price", "מחיר ליחידה", m.Price), ("ContractQty", "כמות חוזה", m.ContractQty),
                ("Qty", "כמות לעדכון", m.Qty), ("Total", "סה\"כ", m.Total) };
            foreach (var (k, d, def) in fields)
            {
                // Min clamps a default beyond the listed range to the last option. For example, a
                // default of 45 on a 40-column sheet selects index 40.
                var cb = new System.Windows.Controls.ComboBox { ItemsSource = opts, SelectedIndex = Math.Min(def, opts.Count - 1), Margin = new System.Windows.Thickness(2) };
                _cb[k] = cb; AddRow(d, cb);
            }
            var ok = new System.Windows.Controls.Button { Content = "אישור", Width = 90, Margin = new System.Windows.Thickness(4), IsDefault = true };
            var no = new System.Windows.Controls.Button { Content = "ביטול", Width = 90, Margin = new System.Windows.Thickness(4), IsCancel = true };
            var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            sp.Children.Add(ok); sp.Children.Add(no); AddRow("", sp);
            ok.Click += (s, e) =>
            {
                // Failed or non-positive parses leave hd at 0 or below, so the original header row
                // is kept.
                int.TryParse(hdr.Text, out int hd);
                Result = new ColMap
                {
                    Sheet = m.Sheet, SheetIndex = m.SheetIndex, HeaderRow = hd > 0 ? hd : m.HeaderRow,
                    Code = _cb["Code"].SelectedIndex, Desc = _cb["Desc"].SelectedIndex, Unit = _cb["Unit"].SelectedIndex,
                    Price = _cb["Price"].SelectedIndex, ContractQty = _cb["ContractQty"].SelectedIndex,
                    Qty = _cb["Qty"].SelectedIndex, Total = _cb["Total"].SelectedIndex
                };
                // 0 means no update column was chosen, so the contract quantity column is used
                // instead.
                if (Result.Qty == 0) Result.Qty = Result.ContractQty;
                // Returning without setting DialogResult keeps the window open so the user can fix
                // the selection.
                if (Result.Desc == 0 || Result.Code == 0) { System.Windows.MessageBox.Show("חובה לבחור עמודות סעיף ותיאור", Title); return; }
                DialogResult = true;
            };
            Content = g;
        }
    }
}
