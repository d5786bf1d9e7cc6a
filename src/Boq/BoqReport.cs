/*
 * Writes one set of bill-of-quantities results to disk as an XLSX workbook, a CSV file and an RTL
 * HTML calculation book, then has a headless browser print the HTML to PDF. ExportAll runs the
 * writers in that fixed order, because the PDF step reads the HTML file the previous step wrote.
 * The XLSX path builds XSheet objects row by row from XCell values, and XWorkbook.Save then zips
 * them into the Open XML package parts. Each writer takes the same report metadata and result list
 * and only reads them.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Security;
using System.Xml.Linq;
using System.IO.Compression;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SelteRio.Boq;

/// <summary>Report metadata.</summary>
public class BoqReportInfo
{
    public string Project { get; set; } = "פרויקט";
    public string Company { get; set; } = "חברה לדוגמה";
    public string Engineer { get; set; } = "מהנדס לדוגמה";
    public string DrawingName { get; set; } = "";
    /// <summary>
    /// Date defaults to the moment the info object is built, and every output prints it as
    /// dd/MM/yyyy HH:mm under the invariant culture.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;
    /// <summary>
    /// Currency is prefixed only to HTML amounts; the XLSX and CSV outputs print bare numbers.
    /// </summary>
    public string Currency { get; set; } = "₪";
    public string Note { get; set; } = "";
}

/// <summary>
/// Exports the BOQ in three forms: native XLSX (live formulas, dual sheets),
/// CSV (UTF-8 BOM) and an RTL Hebrew "Calculation Book" HTML that is
/// printed to PDF through a headless Edge/Chrome. Every amount traces back to
/// its element handle and marked location.
/// </summary>
public static class BoqExport
{
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// This label replaces every missing net price or amount in all three formats, and the XLSX
    /// writer gives it style 5 so such cells stand out with a highlight fill.
    /// </summary>
    private const string Pending = "לאישור";

    /// <summary>
    /// The invariant culture keeps "." as the decimal separator and "," as the thousands separator
    /// whatever the host's regional settings are, e.g. 1234.5 becomes "1,234.50".
    /// </summary>
    internal static string Fmt(double v, string f = "#,##0.00")
        => v.ToString(f, CI);

    #region XLSX

    public static void WriteXlsx(string path, BoqReportInfo info,
        IList<BoqItemResult> res)
    {
        // The ten widths line up with the ten cells written in each item row, and XWorkbook turns
        // them into custom column widths.
        var s1 = new XSheet("כתב כמויות", new[] { 14, 46, 8, 13, 13, 9, 13, 16, 12, 18 });
        s1.Row(XCell.S($"{info.Company} - כתב כמויות", 6));
        s1.Row(XCell.S($"פרויקט: {info.Project}", 7));
        s1.Row(XCell.S($"שרטוט: {info.DrawingName}   |   תאריך: {info.Date.ToString("dd/MM/yyyy HH:mm", CI)}   |   מהנדס: {info.Engineer}", 7));
        s1.Row();
        s1.Row(new[] { "סעיף", "תיאור", "יחידה", "כמות מדודה", "כמות חוזה", "הנחה %",
               "מחיר נטו", "סה\"כ", "מס' מדידות", "מקור מחיר" }
            .Select(h => XCell.S(h, 1)).ToArray());

        // The title rows, the blank row and the header row take rows 1 to 5, so the first item
        // lands on row 6, which is where the SUM range starts.
        int firstRow = s1.RowCount + 1;
        foreach (var r in res)
        {
            // Row appends, so the row about to be written is RowCount + 1 in Excel's one-based
            // numbering; the first item gets the formula D6*G6, i.e. measured quantity times net
            // price.
            int rr = s1.RowCount + 1; // sheet-1 row being written now
            s1.Row(
                XCell.S(r.Item.Code, 0),
                XCell.S(r.Item.Description, 0),
                XCell.S(r.Item.Unit, 0),
                XCell.N(r.Total, 2),
                r.Item.ContractQty.HasValue ? XCell.N(r.Item.ContractQty.Value, 2) : XCell.S("", 0),
                XCell.N(r.Item.DiscountPercent, 2),
                r.Item.NetPrice.HasValue ? XCell.N(r.Item.NetPrice.Value, 3) : XCell.S(Pending, 5),
                r.Item.NetPrice.HasValue ? XCell.F($"D{rr}*G{rr}", r.Amount.GetValueOrDefault(), 3) : XCell.S(Pending, 5),
                XCell.N(r.Measurements.Count, 2),
                XCell.S(string.IsNullOrEmpty(r.Item.PriceSource) ? Pending : r.Item.PriceSource,
                        r.Item.HasPrice ? 0 : 5));
        }

        // With an empty result list lastRow is 5 and firstRow is 6, and the total cell below falls
        // back to a literal 0 instead of a reversed range that would reach into the header.
        int lastRow = s1.RowCount;
        // Only priced items are summed; this value is stored as the cached result of the SUM
        // formula so viewers that do not recalculate still show the total.
        double totalPriced = res.Where(r => r.Amount.HasValue).Sum(r => r.Amount!.Value);
        int pending = res.Count(r => !r.Amount.HasValue);
        // The total row fills all ten columns with style 4 so the green band spans the whole
        // table, and it carries a formula in column H and a pending count in the last column.
        s1.Row(XCell.S("", 4), XCell.S("", 4), XCell.S("", 4), XCell.S("", 4), XCell.S("", 4),
               XCell.S("", 4), XCell.S("", 4),
               XCell.F(lastRow >= firstRow ? $"SUM(H{firstRow}:H{lastRow})" : "0", totalPriced, 8),
               XCell.S("", 4), XCell.S(pending > 0 ? $"{pending} סעיפים {Pending}" : "", pending > 0 ? 5 : 4));

        // The note goes two rows below the totals and is skipped entirely when empty.
        if (!string.IsNullOrEmpty(info.Note))
        {
            s1.Row();
            s1.Row(XCell.S("הערה: " + info.Note, 7));
        }

        // The second sheet lists every measurement under its item, followed by that item's
        // subtotal row, so each quantity can be traced to an element handle and coordinates.
        var s2 = new XSheet("חישובי כמויות", new[] { 14, 6, 12, 12, 26, 12, 14, 14, 8 });
        s2.Row(XCell.S("", 6));
        s2.Row(XCell.S($"פרויקט: {info.Project}   |   שרטוט: {info.DrawingName}", 7));
        s2.Row();
        s2.Row(new[] { "סעיף", "#", "ידית (Handle)", "סוג אלמנט", "חישוב", "ערך סופי", "X", "Y", "ידני" }
          .Select(h => XCell.S(h, 1)).ToArray());
        // Items with no measurements still get a subtotal row, which shows their total on its own.
        foreach (var r in res)
        {
            foreach (var m in r.Measurements)
            {
                s2.Row(
                    XCell.S(r.Item.Code, 0),
                    XCell.N(m.Index, 9),
                    XCell.S(m.Handle, 0),
                    XCell.S(m.EntityType, 0),
                    XCell.S(m.Formula, 0),
                    XCell.N(m.Final, 2),
                    XCell.N(m.X, 2),
                    XCell.N(m.Y, 2),
                    XCell.S(m.Manual ? "כן" : "", 0));
            }
            s2.Row(XCell.S($"סה\"כ {r.Item.Code}", 4), XCell.S("", 4), XCell.S("", 4),
                   XCell.S("", 4), XCell.S(r.Item.Unit, 4), XCell.N(r.Total, 8),
                   XCell.S("", 4), XCell.S("", 4), XCell.S("", 4));
        }

        // Sheet order here sets sheet1.xml and sheet2.xml and the tab order in the workbook.
        XWorkbook.Save(path, new[] { s1, s2 });
    }

    #endregion

    #region CSV

    public static void WriteCsv(string path, BoqReportInfo info,
        IList<BoqItemResult> res)
    {
        // Every text field is quoted and inner quotes are doubled, so commas, quotes and line
        // breaks in descriptions cannot split a record; numbers are written unquoted with
        // invariant formatting.
        static string Q(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder();
        sb.AppendLine("סעיף,תיאור,יחידה,כמות,מחיר נטו,סה\"כ,מדידות");
        foreach (var r in res)
        {
            sb.AppendLine(string.Join(",",
                Q(r.Item.Code), Q(r.Item.Description), Q(r.Item.Unit),
                r.Total.ToString("0.00", CI),
                r.Item.NetPrice.HasValue ? r.Item.NetPrice.Value.ToString("0.00", CI) : Pending,
                r.Amount.HasValue ? r.Amount.Value.ToString("0.00", CI) : Pending,
                r.Measurements.Count.ToString(CI)));
        }
        // UTF8Encoding(true) writes a byte-order mark, which lets Excel detect UTF-8 and show the
        // Hebrew headers correctly when it opens the CSV directly.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    #endregion

    #region Calc-book HTML

    public static void WriteCalcBookHtml(string path, BoqReportInfo info,
        IList<BoqItemResult> res)
    {
        // Every drawing- or user-supplied string passes through HTML encoding, so a description
        // containing "<" or "&" shows as text and does not alter the markup.
        static string E(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
        // These are the same priced total and pending count as on the XLSX sheet, so the two
        // reports agree.
        double totalPriced = res.Where(r => r.Amount.HasValue).Sum(r => r.Amount!.Value);
        int pending = res.Count(r => !r.Amount.HasValue);

        var sb = new StringBuilder();
        sb.Append(@"<!DOCTYPE html><html lang=""he"" dir=""rtl""><head><meta charset=""utf-8""><title>ספר חישובי כמויות</title><style>
@page{size:A4;margin:14mm 12mm 16mm 12mm}
body{font-family:'Segoe UI',Arial,sans-serif;color:#1b2430;font-size:10.5pt;margin:0}
.cover{height:250mm;display:flex;flex-direction:column;justify-content:center;border-right:10mm solid #13294B;padding-right:14mm;page-break-after:always}
.cover .brand{color:#13294B;font-size:30pt;font-weight:800;letter-spacing:.5px}
.cover .tag{color:#1F7A4D;font-size:13pt;margin-top:2mm}
.cover h1{font-size:24pt;margin:22mm 0 4mm 0;color:#13294B}
.cover .bar{height:2.2mm;width:70mm;background:linear-gradient(90deg,#1F7A4D 0 50%,#13294B 50% 100%);margin:4mm 0 10mm}
.cover table td{padding:1.5mm 0 1.5mm 8mm;font-size:12pt}.cover table td:first-child{color:#5b6675}
h2{color:#13294B;border-bottom:1.2mm solid #1F7A4D;padding-bottom:1.5mm;font-size:15pt;margin:0 0 4mm}
h3{color:#13294B;font-size:12pt;margin:7mm 0 2mm;page-break-after:avoid}
table.t{width:100%;border-collapse:collapse;margin-bottom:3mm}
table.t th{background:#13294B;color:#fff;font-weight:600;padding:1.6mm 2mm;font-size:9.5pt;text-align:right}
table.t td{border-bottom:.2mm solid #d9dee5;padding:1.3mm 2mm;font-size:9.5pt}
table.t tr:nth-child(even) td{background:#f4f7f9}
table.t td.n{text-align:left;direction:ltr;font-variant-numeric:tabular-nums}
table.t tr.tot td{background:#e8f2ec;font-weight:700;border-top:.4mm solid #1F7A4D}
.pend{background:#fff3c4 !important;color:#7a5b00;font-weight:600}
.meta{color:#5b6675;font-size:9pt;margin-bottom:2mm}
.note{border-right:1.2mm solid #1F7A4D;background:#f4f7f9;padding:2mm 3mm;margin:4mm 0;font-size:9.5pt}
.item{page-break-inside:avoid}
.foot{margin-top:8mm;font-size:8pt;color:#8a94a3;border-top:.2mm solid #d9dee5;padding-top:1mm}
</style></head><body>");

        // --- cover
        sb.Append($@"<div class=""cover""><div class=""brand"">{E(info.Company)}</div><div class=""tag"">תכנון תחבורה ומבנים · הנדסה רואה מסביב</div>
<h1>ספר חישובי כמויות</h1><div class=""bar""></div><table>
<tr><td>פרויקט</td><td><b>{E(info.Project)}</b></td></tr><tr><td>שרטוט מקור</td><td>{E(info.DrawingName)}</td></tr>
<tr><td>תאריך</td><td>{info.Date.ToString("dd/MM/yyyy HH:mm", CI)}</td></tr><tr><td>מהנדס אחראי</td><td>{E(info.Engineer)}</td></tr>
<tr><td>מספר סעיפים</td><td>{res.Count}</td></tr><tr><td>מספר מדידות</td><td>{res.Sum(r => r.Measurements.Count)}</td></tr></table></div>");

        // --- summary
        sb.Append(@"<h2>ריכוז כתב כמויות</h2><table class=""t""><tr><th>סעיף</th><th>תיאור</th><th>יחידה</th><th>כמות</th><th>מחיר נטו</th><th>סה""כ</th></tr>");
        foreach (var r in res)
        {
            sb.Append($"<tr><td>{E(r.Item.Code)}</td><td>{E(r.Item.Description)}</td>" +
                      $"<td>{E(r.Item.Unit)}</td><td class=\"n\">{Fmt(r.Total, "#,##0.00")}</td>");
            // When NetPrice is present, Amount is dereferenced without a check, so this relies on
            // the results always setting Amount whenever the item has a net price.
            if (r.Item.NetPrice is null)
                sb.Append($"<td class=\"pend\">{Pending}</td><td class=\"pend\">{Pending}</td>");
            else
                sb.Append($"<td class=\"n\">{Fmt(r.Item.NetPrice.Value, "#,##0.00")}</td>" +
                          $"<td class=\"n\">{E(info.Currency)} {Fmt(r.Amount!.Value, "#,##0.00")}</td>");
            sb.Append("</tr>");
        }
        sb.Append($"<tr class=\"tot\"><td colspan=\"5\">סה\"כ סעיפים מתומחרים (לפני מע\"מ)</td>" +
                  $"<td class=\"n\">{E(info.Currency)} {Fmt(totalPriced)}</td></tr></table>");
        // The note states that pending items are left out of the total shown just above it.
        if (pending > 0)
            sb.Append($"<div class=\"note\"><b>{pending} סעיפים ללא מחיר מאושר מסומנים \"{Pending}\"</b> ואינם נכללים בסה\"כ.</div>");
        if (!string.IsNullOrEmpty(info.Note))
            sb.Append($"<div class=\"note\">{E(info.Note)}</div>");

        // --- detailed calculations
        sb.Append(@"<h2 style=""page-break-before:always"">חישובים מפורטים - מדידה שקופה</h2><div class=""meta"">כל אלמנט ממוספר ומתויג בשרטוט בשכבה ELTAVEX_BOQ_TAGS; הידית (Handle) מאפשרת לאתר אותו בשרטוט.</div>");
        foreach (var r in res)
        {
            // The meta line always shows layer and method, and it adds the rule only when one is
            // set and the depth only when it is positive.
            sb.Append($@"<div class=""item""><h3>{E(r.Item.Code)} - {E(r.Item.Description)}</h3><div class=""meta"">שכבה: {E(r.Item.Layer)} · שיטה: {E(r.Item.CalcU)}{(string.IsNullOrEmpty(r.Item.Rule) ? "" : " · כלל: " + E(r.Item.Rule))}{(r.Item.Depth > 0 ? " · עובי: " + Fmt(r.Item.Depth, "0.00") + " מ'" : "")}</div>");
            // An item with no measurements gets a notice instead of a table; its closing div is
            // written here because continue skips the one written after the table.
            if (r.Measurements.Count == 0)
            {
                sb.Append("<div class=\"note\">לא נמצאו אלמנטים לסעיף זה בשרטוט.</div></div>");
                continue;
            }
            sb.Append(@"<table class=""t""><tr><th>#</th><th>ידית</th><th>סוג</th><th>חישוב</th><th>ערך</th><th>X</th><th>Y</th></tr>");
            foreach (var m in r.Measurements)
            {
                sb.Append($"<tr><td>{m.Index}</td><td>{E(m.Handle)}</td><td>{E(m.EntityType)}{(m.Manual ? " (ידני)" : "")}</td>" +
                          $"<td class=\"n\">{E(m.Formula)}</td><td class=\"n\">{Fmt(m.Final, "#,##0.00")}</td>" +
                          $"<td class=\"n\">{Fmt(m.X, "#,##0.00")}</td><td class=\"n\">{Fmt(m.Y, "#,##0.00")}</td></tr>");
            }
            // The colspans 4, 1 and 2 add up to the seven header columns, which keeps the total
            // under the value column.
            sb.Append($"<tr class=\"tot\"><td colspan=\"4\">סה\"כ {E(r.Item.Unit)}</td><td class=\"n\">{Fmt(r.Total)}</td><td colspan=\"2\"></td></tr></table></div>");
        }

        sb.Append($@"<div class=""foot"">{E(info.Company)} | {E(info.Project)} | {E(info.DrawingName)} | הופק {info.Date.ToString("dd/MM/yyyy HH:mm", CI)} ע""י ELTAVEX Pro Suite</div>");
        sb.Append("</body></html>");
        // Written with a byte-order mark, like the CSV, and the meta charset also declares UTF-8
        // for the browser that prints it.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Returns true only when a non-empty PDF exists after the run; detail holds the browser file
    /// name on that path, or the reason on failure.
    /// </summary>
    public static bool HtmlToPdf(string html, string pdf, out string detail)
    {
        detail = "";
        // The first existing executable from this fixed list is used, and no PATH or registry
        // lookup is made.
        string? browser = new[]
        {
            @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
            @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
            @"C:\Program Files\Google\Chrome\Application\chrome.exe",
            @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"
        }.FirstOrDefault(File.Exists);
        // When no browser is found the method returns early, before any files are touched.
        if (browser is null) { detail = "Edge/Chrome not found"; return false; }
        try
        {
            // fresh empty output each attempt so the retry loop actually
            // detects *this* invocation's PDF rather than an existing one.
            if (File.Exists(pdf)) File.Delete(pdf);
            // A fresh profile folder for each call keeps the headless run apart from any open
            // browser session and from earlier runs; it is deleted again below.
            string userDir = Path.Combine(Path.GetTempPath(), "eltavex_pdf_" + Guid.NewGuid().ToString("N"));
            var psi = new ProcessStartInfo(browser,
                $"--headless --disable-gpu --no-first-run --no-pdf-header-footer " +
                $"--user-data-dir=\"{userDir}\" --print-to-pdf=\"{pdf}\" \"{new Uri(html).AbsoluteUri}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using (var p = Process.Start(psi)!)
            {
                // After 90 seconds the process is killed, and a failed kill is only logged so the
                // file check below still runs.
                if (!p.WaitForExit(90000))
                    try { p.Kill(); } catch (Exception ex) { Log.Write(ex, "HtmlToPdf kill"); }
            }
            // chrome may exit before flushing the PDF; poll for the file.
            for (int i = 0; i < 20 && !File.Exists(pdf); i++) System.Threading.Thread.Sleep(250);
            // A cleanup failure, for example a profile file still locked, is logged and does not
            // fail the export.
            try { Directory.Delete(userDir, true); } catch (Exception ex) { Log.Write(ex, "HtmlToPdf cleanup"); }
            detail = Path.GetFileName(browser);
            // The process exit code is not checked; the non-empty file is the only proof of
            // success, and the polling above waits at most 20 × 250 ms = 5 s for it.
            return File.Exists(pdf) && new FileInfo(pdf).Length > 0;
        }
        catch (Exception ex) { Log.Write(ex, "HtmlToPdf"); detail = ex.Message; return false; }
    }

    #endregion

    /// <summary>
    /// Returns the paths actually written. An exception from the XLSX, CSV or HTML writer
    /// propagates to the caller, while a PDF failure is only logged and leaves the PDF path out of
    /// the list.
    /// </summary>
    public static List<string> ExportAll(string folder, string baseName,
        BoqReportInfo info, IList<BoqItemResult> res)
    {
        Directory.CreateDirectory(folder);
        var made = new List<string>();
        string xl = Path.Combine(folder, baseName + "_BOQ.xlsx");
        WriteXlsx(xl, info, res); made.Add(xl);
        string csv = Path.Combine(folder, baseName + "_BOQ.csv");
        WriteCsv(csv, info, res); made.Add(csv);
        string html = Path.Combine(folder, baseName + "_CALC-BOOK.html");
        WriteCalcBookHtml(html, info, res); made.Add(html);
        string pdf = Path.Combine(folder, baseName + "_CALC-BOOK.pdf");
        // The PDF step needs the HTML file that the previous line produced.
        if (HtmlToPdf(html, pdf, out string det)) made.Add(pdf);
        else Log.Write(new InvalidOperationException("PDF not created: " + det), "ExportAll");
        return made;
    }
}

#region Minimal multi-sheet XLSX writer

/// <summary>Cell with optional Excel formula.</summary>
internal class XCell
{
    /// <summary>
    /// A cell writes a formula when Formula is set, otherwise a number when Num is set, otherwise
    /// Text as a string; Style is an index into the cellXfs list of XWorkbook.Styles.
    /// </summary>
    public string? Text;
    public double? Num;
    public string? Formula;
    public int Style;
    public static XCell S(string t, int st = 0) => new() { Text = t, Style = st };
    public static XCell N(double v, int st = 2) => new() { Num = v, Style = st };
    /// <summary>
    /// A formula cell also keeps a cached number so the file shows a value before Excel
    /// recalculates.
    /// </summary>
    public static XCell F(string f, double cached, int st = 3) => new() { Formula = f, Num = cached, Style = st };
}
internal class XSheet
{
    public string Name;
    public int[] Widths;
    public List<XCell[]> Rows = new();
    public XSheet(string name, int[] widths) { Name = name; Widths = widths; }
    public int RowCount => Rows.Count;
    /// <summary>
    /// Calling Row() with no cells adds an empty row, which is how blank spacer rows are made; a
    /// null array is treated the same way.
    /// </summary>
    public void Row(params XCell[] cells) => Rows.Add(cells ?? Array.Empty<XCell>());
}

/// <summary>
/// Writes XSheets as one .xlsx: right-to-left sheets, column widths, inline strings, numbers and
/// formulas with their cached values. Style ids: 0 text, 1 header, 2 number 0.00, 3 number 0.000,
/// 4 total row, 5 pending (price awaiting approval), 6 title, 7 subtitle, 8 total number, 9 integer.
/// </summary>
internal static class XWorkbook
{
    const string Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// The order of the cellXfs entries is the style-id contract used by the XCell factories, ids 0
    /// to 9; custom number formats 164 and 165 give two and three decimals, and id 9 uses built-in
    /// format 1 for whole numbers.
    /// </summary>
    const string Styles = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
        "<styleSheet xmlns=\"" + Ns + "\">" +
        "<numFmts count=\"2\"><numFmt numFmtId=\"164\" formatCode=\"#,##0.00\"/><numFmt numFmtId=\"165\" formatCode=\"#,##0.000\"/></numFmts>" +
        "<fonts count=\"5\"><font><sz val=\"10\"/><name val=\"Arial\"/></font><font><b/><sz val=\"10\"/><name val=\"Arial\"/></font>" +
        "<font><b/><sz val=\"10\"/><color rgb=\"FFFFFFFF\"/><name val=\"Arial\"/></font><font><b/><sz val=\"14\"/><color rgb=\"FF13294B\"/><name val=\"Arial\"/></font>" +
        "<font><sz val=\"10\"/><color rgb=\"FF5B6675\"/><name val=\"Arial\"/></font></fonts>" +
        "<fills count=\"5\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>" +
        "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FF13294B\"/></patternFill></fill>" +
        "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFE8F2EC\"/></patternFill></fill>" +
        "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFFFF3C4\"/></patternFill></fill></fills>" +
        "<borders count=\"2\"><border/><border><left style=\"thin\"/><right style=\"thin\"/><top style=\"thin\"/><bottom style=\"thin\"/></border></borders>" +
        "<cellStyleXfs count=\"1\"><xf/></cellStyleXfs><cellXfs count=\"10\">" +
        "<xf borderId=\"1\" applyBorder=\"1\"/>" +
        "<xf fontId=\"2\" fillId=\"2\" borderId=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>" +
        "<xf numFmtId=\"164\" borderId=\"1\" applyNumberFormat=\"1\" applyBorder=\"1\"/>" +
        "<xf numFmtId=\"165\" borderId=\"1\" applyNumberFormat=\"1\" applyBorder=\"1\"/>" +
        "<xf fontId=\"1\" fillId=\"3\" borderId=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>" +
        "<xf fontId=\"1\" fillId=\"4\" borderId=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>" +
        "<xf fontId=\"3\" applyFont=\"1\"/>" +
        "<xf fontId=\"4\" applyFont=\"1\"/>" +
        "<xf numFmtId=\"164\" fontId=\"1\" fillId=\"3\" borderId=\"1\" applyNumberFormat=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>" +
        "<xf numFmtId=\"1\" borderId=\"1\" applyNumberFormat=\"1\" applyBorder=\"1\"/>" +
        "</cellXfs></styleSheet>";

    /// <summary>
    /// FileMode.Create overwrites an existing file at the path, and every part is written as an
    /// entry of the zip archive that forms the .xlsx package.
    /// </summary>
    public static void Save(string path, XSheet[] sheets)
    {
        XNamespace n = Ns, r = Rel;
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create);
        // Each part is written without a BOM, and its writer is disposed before the next entry is
        // created, since a create-mode zip allows only one open entry at a time.
        void Put(string name, string text)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            w.Write(text);
        }
        // The declaration is prepended as text because XElement.ToString does not emit it;
        // disabling formatting stops the indentation from adding whitespace to cell text.
        void PutX(string name, XElement root) => Put(name, new XDeclaration("1.0", "UTF-8", "yes") + root.ToString(SaveOptions.DisableFormatting));

        XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
        var types = new XElement(ct + "Types",
            new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            new XElement(ct + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
            new XElement(ct + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")),
            sheets.Select((s, i) => new XElement(ct + "Override", new XAttribute("PartName", $"/xl/worksheets/sheet{i + 1}.xml"),
                new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))));
        PutX("[Content_Types].xml", types);

        XNamespace pr = "http://schemas.openxmlformats.org/package/2006/relationships";
        // The package root relation points at the workbook part; without it a spreadsheet
        // application cannot find the workbook.
        PutX("_rels/.rels", new XElement(pr + "Relationships", new XElement(pr + "Relationship", new XAttribute("Id", "rId1"),
            new XAttribute("Type", Rel + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml"))));
        // Sheet names are cut to 31 characters, which is the length limit Excel enforces for sheet
        // names; the sheet ids and r:id values rId1..rIdN match the relationships written next.
        PutX("xl/workbook.xml", new XElement(n + "workbook", new XAttribute(XNamespace.Xmlns + "r", Rel),
            new XElement(n + "sheets", sheets.Select((s, i) => new XElement(n + "sheet",
                new XAttribute("name", s.Name.Length > 31 ? s.Name.Substring(0, 31) : s.Name),
                new XAttribute("sheetId", i + 1), new XAttribute(r + "id", "rId" + (i + 1)))))));
        // The styles relation takes id N+1 so it never collides with the sheet relations
        // rId1..rIdN.
        PutX("xl/_rels/workbook.xml.rels", new XElement(pr + "Relationships",
            sheets.Select((s, i) => new XElement(pr + "Relationship", new XAttribute("Id", "rId" + (i + 1)),
                new XAttribute("Type", Rel + "/worksheet"), new XAttribute("Target", $"worksheets/sheet{i + 1}.xml"))),
            new XElement(pr + "Relationship", new XAttribute("Id", "rId" + (sheets.Length + 1)),
                new XAttribute("Type", Rel + "/styles"), new XAttribute("Target", "styles.xml"))));
        Put("xl/styles.xml", Styles);

        for (int i = 0; i < sheets.Length; i++)
        {
            var s = sheets[i];
            var data = new XElement(n + "sheetData");
            for (int ri = 0; ri < s.Rows.Count; ri++)
            {
                var row = new XElement(n + "row", new XAttribute("r", ri + 1));
                for (int ci = 0; ci < s.Rows[ri].Length; ci++)
                {
                    var x = s.Rows[ri][ci];
                    // Row and column indexes are converted to one-based numbers for the cell
                    // reference, and each cell carries its style id, even an empty text cell, so
                    // borders and fills still show.
                    var c = new XElement(n + "c", new XAttribute("r", V3.XRef.A1(ri + 1, ci + 1)), new XAttribute("s", x.Style));
                    // A formula cell writes its cached value only when Num is set; "R" formatting
                    // with the invariant culture writes the double so it reads back unchanged.
                    if (x.Formula != null)
                    {
                        c.Add(new XElement(n + "f", x.Formula));
                        if (x.Num.HasValue) c.Add(new XElement(n + "v", x.Num.Value.ToString("R", CultureInfo.InvariantCulture)));
                    }
                    else if (x.Num.HasValue) c.Add(new XElement(n + "v", x.Num.Value.ToString("R", CultureInfo.InvariantCulture)));
                    else
                    {
                        // Text is stored inline instead of in a shared-strings table, so the
                        // package needs no sharedStrings part; xml:space="preserve" keeps leading
                        // and trailing spaces.
                        c.Add(new XAttribute("t", "inlineStr"));
                        c.Add(new XElement(n + "is", new XElement(n + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), x.Text ?? "")));
                    }
                    row.Add(c);
                }
                data.Add(row);
            }
            // Each worksheet is displayed right to left, and its column widths come from the
            // widths given to XSheet, one col element per column.
            PutX($"xl/worksheets/sheet{i + 1}.xml", new XElement(n + "worksheet", new XAttribute(XNamespace.Xmlns + "r", Rel),
                new XElement(n + "sheetViews", new XElement(n + "sheetView", new XAttribute("rightToLeft", "1"), new XAttribute("workbookViewId", 0))),
                new XElement(n + "cols", s.Widths.Select((w, k) => new XElement(n + "col", new XAttribute("min", k + 1), new XAttribute("max", k + 1),
                    new XAttribute("width", w), new XAttribute("customWidth", 1)))),
                data));
        }
    }
}
#endregion
