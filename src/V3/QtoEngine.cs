/*
 * Reads a bill of quantities from one worksheet. Detect tries each of the first rows as a header
 * row, matching cell text against Hebrew column keywords to build a ColMap. The overload that
 * takes the whole workbook runs this for each sheet and keeps the best sheet. Parse then walks
 * every row below the chosen header and turns it into a BoqRowX. It carries the current chapter
 * codes in p1 and p2 so that each item row gets a parent, and it sorts units into a QtyKind.
 * Column indices are 1-based, and 0 means the column was not found.
 */
using System.Text.RegularExpressions;
namespace SelteRio.V3;

/// <summary>Deterministic BOQ reading: column map of the header row.</summary>
public class ColMap
{
    public string Sheet; public int SheetIndex, HeaderRow;
    public int Code, Desc, Unit, Price, ContractQty, Qty, Total, Chapter, SubChapter;
    public string Note = "";
    /// <summary>
    /// An unset column prints as an empty string, because XRef.Col(0) returns "".
    /// </summary>
    public override string ToString() => $"sheet={Sheet} hdr={HeaderRow} code={XRef.Col(Code)} desc={XRef.Col(Desc)} unit={XRef.Col(Unit)} price={XRef.Col(Price)} cqty={XRef.Col(ContractQty)} qty={XRef.Col(Qty)} total={XRef.Col(Total)}";
}

public class BoqRowX
{
    public int Row; public string Code = "", Desc = "", Unit = "", TotalFormula;
    public double? Price, ContractQty, Qty, Total;
    public bool IsChapter; public int Level;
    public string Parent = ""; public QtyKind Kind;
}

public static class BoqParser
{
    /// <summary>
    /// Converts Hebrew gershayim and geresh, and a doubled apostrophe, to ASCII quote marks, then
    /// collapses whitespace, so keyword tests can use plain quotes. For example, "  מ״ר  " becomes
    /// "מ\"ר".
    /// </summary>
    public static string N(string s) => Regex.Replace((s ?? "").Replace("״", "\"").Replace("׳", "'").Replace("''", "\""), @"\s+", " ").Trim();

    public static QtyKind Classify(string unit)
    {
        // Dots and spaces are removed and the text is lower-cased before matching, so "M 3."
        // becomes "m3" and is read as Volume. The tests run in order and the first match wins.
        string u = N(unit).Replace(".", "").Replace(" ", "").ToLowerInvariant();
        if (u == "") return QtyKind.Unknown;
        if (u.Contains("מ\"ק") || u.Contains("מעוקב") || u == "מק" || u == "m3" || u == "קוב") return QtyKind.Volume;
        if (u.Contains("מ\"ר") || u.Contains("מרובע") || u == "מר" || u == "m2") return QtyKind.Area;
        if (u.Contains("טון") || u == "t" || u.Contains("ק\"ג") || u == "kg") return QtyKind.Weight;
        if (u.Contains("מ\"א") || u == "מ'" || u == "מ" || u == "מטר" || u.Contains("מטראורך") || u == "m" || u == "מא") return QtyKind.Length;
        if (u.Contains("יח") || u.Contains("כ\"א") || u.Contains("קומפ") || u.Contains("נק") || u == "ea" || u == "pcs" || u.Contains("זוג") || u.Contains("מערכת") || u.Contains("מכלול") || u.Contains("ימ") || u.Contains("חודש") || u.Contains("שע") || u == "יום")
            return QtyKind.Count;
        return QtyKind.Unknown;
    }

    /// <summary>
    /// True when h contains at least one of the keywords.
    /// </summary>
    static bool Has(string h, params string[] k) => k.Any(h.Contains);

    /// <summary>Scans the sheets and returns the best-scoring column map.</summary>
    public static ColMap Detect(XlsxDoc doc, int sheetIndex = -1)
    {
        ColMap best = null; long bestScore = 0;
        // A non-negative sheetIndex limits the search to that one sheet.
        foreach (int si in sheetIndex >= 0 ? new[] { sheetIndex } : Enumerable.Range(0, doc.Sheets.Count))
        {
            var sd = doc.Read(si);
            var m = Detect(sd);
            if (m == null) continue;
            m.SheetIndex = si;
            // Each key column found is worth 2 and price or total is worth 1. The sum is
            // multiplied by 100000 and the sheet's row count is added, so equal column coverage is
            // decided by the longer sheet. For example, code, description, unit and quantity found
            // with no price or total on a 350-row sheet gives 800350.
            long s = ((m.Code > 0 ? 2 : 0) + (m.Desc > 0 ? 2 : 0) + (m.Unit > 0 ? 2 : 0) + (m.Qty > 0 ? 2 : 0) + (m.Price > 0 ? 1 : 0) + (m.Total > 0 ? 1 : 0)) * 100000L + sd.MaxRow;
            if (s > bestScore) { bestScore = s; best = m; }
        }
        return best;
    }

    public static ColMap Detect(SheetData sd)
    {
        ColMap best = null; int bestScore = 0;
        // Only the first 60 rows and the first 40 columns are candidates for the header.
        for (int r = 1; r <= Math.Min(sd.MaxRow, 60); r++)
        {
            var m = new ColMap { Sheet = sd.Name, HeaderRow = r };
            int score = 0;
            for (int cc = 1; cc <= Math.Min(sd.MaxCol, 40); cc++)
            {
                string h = N(sd.T(r, cc));
                // Cells longer than 40 characters are treated as data, not header labels.
                if (h == "" || h.Length > 40) continue;
                // In the else-if chain a cell takes at most one role. Each role keeps the leftmost
                // matching column, because every branch first checks that the role is still 0.
                if (m.Desc == 0 && Has(h, "תיאור", "תאור", "פירוט")) { m.Desc = cc; score += 3; }
                else if (m.Price == 0 && Has(h, "מחיר") && !h.Contains("סה")) { m.Price = cc; score += 2; }
                else if (m.Unit == 0 && Has(h, "יח'", "יחידה", "יחידת", "יח\"מ")) { m.Unit = cc; score += 3; }
                else if (Has(h, "כמות"))
                {
                    // A quantity header with an executed or cumulative keyword becomes Qty. Any
                    // other quantity header fills ContractQty if that is still free.
                    if (Regex.IsMatch(h, "מצטבר|נוכחי|עדכנ|ביצוע|בפועל|מדוד") && m.Qty == 0) { m.Qty = cc; score += 3; }
                    else if (m.ContractQty == 0) { m.ContractQty = cc; score += 3; }
                }
                else if (m.Total == 0 && Has(h, "סה\"כ", "סכום", "סה'כ")) { m.Total = cc; score += 1; }
                else if (m.SubChapter == 0 && h.Contains("תת פרק")) m.SubChapter = cc;
                else if (m.Chapter == 0 && h == "פרק") m.Chapter = cc;
                else if (m.Code == 0 && Has(h, "סעיף", "מס'", "מספר", "קוד"))
                { m.Code = cc; score += 3; }
            }
            // With only one quantity column, the same column is used for both contract and
            // measured quantity.
            if (m.Qty == 0 && m.ContractQty > 0) { m.Qty = m.ContractQty; m.Note = "single qty column"; }
            // A candidate row needs a description plus a quantity or unit column. The comparison
            // is strictly greater, so on a tied score the earlier row wins.
            if (score > bestScore && m.Desc > 0 && (m.Qty > 0 || m.Unit > 0)) { bestScore = score; best = m; }
        }
        return best;
    }

    /// <summary>
    /// Prefers the numeric value stored for the cell. Otherwise it strips thousands commas and the
    /// shekel sign and parses with the invariant culture, so "1,250.5 ₪" gives 1250.5. A column of
    /// 0 or an unparsable text gives null.
    /// </summary>
    public static double? Num(SheetData sd, int r, int c)
    {
        if (c <= 0) return null;
        var v = sd.Get(r, c);
        if (v == null) return null;
        if (v.Num != null) return v.Num;
        return double.TryParse((v.Text ?? "").Replace(",", "").Replace("₪", "").Trim(),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : (double?)null;
    }

    /// <summary>
    /// Matches 1 to 4 dot-separated numeric segments. For example, "02.03.0010" matches with three
    /// segments.
    /// </summary>
    static readonly Regex CodeRx = new(@"^\d{1,3}(\.\d{1,4}){0,3}$");

    public static List<BoqRowX> Parse(SheetData sd, ColMap m)
    {
        var list = new List<BoqRowX>();
        string p1 = "", p2 = "";
        for (int r = m.HeaderRow + 1; r <= sd.MaxRow; r++)
        {
            // Code and unit use the cell's own text, while the description uses T and so inherits
            // the text of a merged anchor cell.
            string code = m.Code > 0 ? N(sd.Get(r, m.Code)?.Text ?? "") : "";
            // An undotted code is qualified by the chapter columns. Chapter "2", sub-chapter "3"
            // and code "10" give "2.3.10".
            if (m.Chapter > 0 && code != "" && !code.Contains("."))
            {
                string ch = N(sd.T(r, m.Chapter)), sc = m.SubChapter > 0 ? N(sd.T(r, m.SubChapter)) : "";
                if (ch != "") code = ch + (sc != "" ? "." + sc : "") + "." + code;
            }
            string desc = m.Desc > 0 ? N(sd.T(r, m.Desc)) : "";
            string unit = m.Unit > 0 ? N(sd.Get(r, m.Unit)?.Text ?? "") : "";
            if (code == "" && desc == "") continue;

            var row = new BoqRowX
            {
                Row = r, Code = code, Desc = desc, Unit = unit,
                Price = Num(sd, r, m.Price), ContractQty = Num(sd, r, m.ContractQty),
                Qty = Num(sd, r, m.Qty), Total = Num(sd, r, m.Total)
            };
            if (m.Total > 0) row.TotalFormula = sd.Get(r, m.Total)?.Formula;
            // A row with no unit, no price and no contract quantity is treated as a heading, not
            // an item.
            row.IsChapter = unit == "" && row.Price == null && row.ContractQty == null;

            if (row.IsChapter)
            {
                // Headings with no code whose description looks like a total are dropped as
                // subtotal rows.
                if (code == "" && Regex.IsMatch(desc, "סה\"כ|סה'כ|סיכום|total", RegexOptions.IgnoreCase)) continue; // subtotal row
                // The level is the number of code segments when the code matches CodeRx: "02" is
                // level 1 and "02.03" is level 2. Otherwise a description that starts with the
                // sub-chapter phrase is level 2, and anything else is level 1.
                int lvl = CodeRx.IsMatch(code) ? code.Split('.').Length : (Regex.IsMatch(desc, "^תת[ -]?פרק") ? 2 : 1);
                row.Level = lvl;
                // A level-1 heading resets the chapter and clears the sub-chapter. Any deeper
                // heading only replaces p2.
                if (lvl <= 1) { p1 = code != "" ? code : desc; p2 = ""; } else p2 = code != "" ? code : desc;
                row.Parent = lvl <= 1 ? "" : p1;
            }
            else
            {
                // Item rows without a code are skipped.
                if (code == "") continue;
                row.Kind = Classify(unit);
                row.Level = 3;
                // An item's parent is the latest sub-chapter if there is one, otherwise the latest
                // chapter.
                row.Parent = p2 != "" ? p2 : p1;
            }
            list.Add(row);
        }
        return list;
    }
}
