/*
 * Produces the files for a quantity-calculation run: per-item workbooks built from templates
 * loaded through XTpl.Resource, HTML pages that the caller later turns into PDFs, a two-page
 * sketch with an SVG drawing, a cross-item summary, and a JSON file of cumulative quantities.
 * WriteAll builds the output tree item by item. It fills the caller's created list and a queue of
 * HTML/PDF path pairs, and writes the cumulative file last. WriteQc runs afterwards with
 * WriteAll's folder map to write the delivery gate and QC report. Groups merges an item's measured
 * lines into rows, which CalcRows, LineText and CellText turn into text and formulas. ReadCum and
 * FindPrevRun read back the cumulative file of an earlier run folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SelteRio.V3
{
    public static class CalcSheetWriter
    {
        /// <summary>
        /// Every number is formatted and parsed with the invariant culture, so decimals always use
        /// '.'. Spreadsheet formulas, the JSON written by WriteCum and its parsing in ReadCum then
        /// agree whatever the machine locale is.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Headers of the nine columns of table 1 on the calc sheet. The sixth is empty because
        /// CalcBook and CalcHtml replace it with ExtraHead(it), which depends on thickness and
        /// density.
        /// </summary>
        static readonly string[] CalcHead = { "מס'", "חתך מ-עד / מיקום", "שכבה / תיאור", "מידה נמדדת", "מקדם", "", "נוסחה", "תוצאה", "יחידה" };
        /// <summary>
        /// Headers of the nine columns of the per-item summary. Column six gets the previous bill
        /// number appended whenever PrevBill returns one.
        /// </summary>
        static readonly string[] ItemSumHead = { "סעיף", "תיאור", "יחידה", "כמות חוזה", "מחיר ליחידה",
                                                 "כמות מצטברת קודמת", "כמות נוכחית", "כמות מצטברת", "סה\"כ מצטבר נוכחי" };
        /// <summary>
        /// Matches a minus sign followed by digits, optional thousands commas and decimals. It
        /// skips a minus preceded by a word character or '.', so "A-1" and the range "3-5" are left
        /// alone, while " -12.5" is matched. Neg wraps each match in a left-to-right span.
        /// </summary>
        static readonly Regex NegNum = new Regex(@"(?<![\w.])-\d[\d,]*(?:\.\d+)?");
        /// <summary>
        /// Scale denominators that SketchScale tries in ascending order. A need above the last one
        /// is rounded up to a multiple of 10000.
        /// </summary>
        static readonly int[] Scales = { 50, 100, 200, 250, 500, 1000, 1250, 2000, 2500, 5000, 10000, 20000, 50000 };
        /// <summary>
        /// Drawing box on sketch page 2, in millimetres. DRW_H sets the height of the .sv box and
        /// of the SVG, while SketchHtmlCore fits the scale to 257×140 so the drawing keeps a little
        /// vertical slack.
        /// </summary>
        const double DRW_W = 257, DRW_H = 144;
        /// <summary>
        /// Portrait stylesheet that Head embeds; the table pages use TabCss or their own inline
        /// styles instead.
        /// </summary>
        const string Css = "<style>@page{size:A4 portrait;margin:14mm 12mm}body{font-family:David,'David Libre',Arial;font-size:11pt;direction:rtl}h1{font-size:16pt;text-align:center;margin:2px}h2{font-size:15pt;text-align:center;margin:2px}table{border-collapse:collapse;width:100%}td,th{border:1px solid #000;padding:3px 5px;text-align:center}th{font-weight:bold;background:#f2f2f2}.r{text-align:right}.tot{background:#ff0;font-weight:bold}.hd td{border:none;font-size:13pt}.sig{margin-top:30px;display:flex;justify-content:space-between}img{width:100%;border:1px solid #888;margin:6px 0}</style>";
        /// <summary>
        /// Lazy cache for FontCss: null means not built yet. An empty result is cached too, so a
        /// failed font load is not retried.
        /// </summary>
        static string fontCss;
        /// <summary>
        /// Lazy cache for LogoUri: null means not loaded yet. "" records a failed load and makes
        /// callers fall back to text.
        /// </summary>
        static string logoUri;

        /// <summary>
        /// File name of the cumulative JSON written to each run root. FindPrevRun looks for it
        /// inside earlier run folders.
        /// </summary>
        public const string CumFile = "hr3_cumulative.json";

        /// <summary>
        /// A non-blank item Unit is returned as written. Otherwise the unit comes from Kind, and
        /// Length and any unlisted kind share the default branch. Unlike U, long spellings are not
        /// shortened here.
        /// </summary>
        public static string UnitShort(CalcItem it)
        {
            if (!string.IsNullOrWhiteSpace(it.Unit)) return it.Unit;
            switch (it.Kind)
            {
                case QtyKind.Volume: return "מ\"ק";
                case QtyKind.Area: return "מ\"ר";
                case QtyKind.Weight: return "טון";
                default: return it.Kind == QtyKind.Length ? "מ\"א" : "יח'";
            }
        }
        /// <summary>
        /// Trims Unit, treating null as empty, and maps a few long spellings of metre units to
        /// their short abbreviations. Any other non-empty text is returned trimmed, and empty falls
        /// back to the kind's unit. For example, "מטר מרובע" becomes מ"ר.
        /// </summary>
        public static string U(CalcItem it)
        {
            string v = (it.Unit ?? "").Trim();
            switch (v)
            {
                case "מטר": case "מטר אורך": case "מ'": return "מ\"א";
                case "מטר מרובע": return "מ\"ר";
                case "מטר מעוקב": return "מ\"ק";
                default: break;
            }
            if (v != "") return v;
            return it.Kind == QtyKind.Length ? "מ\"א" : it.Kind == QtyKind.Area ? "מ\"ר" : it.Kind == QtyKind.Volume ? "מ\"ק" : it.Kind == QtyKind.Weight ? "טון" : "יח'";
        }
        /// <summary>
        /// Unit of the raw measure before any multiplier. Count gives pieces and Length gives
        /// linear metres. Every other kind gives square metres, because volume and weight are
        /// measured as an area and then multiplied by thickness and density.
        /// </summary>
        static string MeasU(QtyKind k) { return k == QtyKind.Count ? "יח'" : k == QtyKind.Length ? "מ\"א" : "מ\"ר"; }

        public static string Safe(string s)
        {
            // Each character invalid in a file name becomes '_'. Whitespace runs then collapse to
            // one space, the ends are trimmed and trailing dots are stripped, since Windows drops
            // trailing dots from names.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return Regex.Replace(s, @"\s+", " ").Trim().TrimEnd('.');
        }
        public static string FolderName(CalcItem it)
        {
            string d = Safe(it.Desc);
            // A description longer than 45 characters is cut to 45 and then back to its last
            // space, if that space lies beyond index 20, so the cut avoids splitting a word. With
            // a space at index 38, the result keeps 38 characters. An empty description leaves the
            // code alone.
            if (d.Length > 45) { d = d.Substring(0, 45); int i = d.LastIndexOf(' '); if (i > 20) d = d.Substring(0, i); }
            return Safe(it.Code) + (d != "" ? " - " + d : "");
        }

        /// <summary>
        /// N2 always shows two decimals. T2 adds thousands separators. F shows up to three decimals
        /// and drops trailing zeros. For 1234.5 they give "1234.50", "1,234.50" and "1234.5".
        /// </summary>
        static string N2(double v) { return v.ToString("0.00", CI); }
        static string T2(double v) { return v.ToString("#,##0.00", CI); }
        static string F(double v) { return v.ToString("0.###", CI); }

        public static string PrevBill(CalcHeader h)
        {
            // A numeric bill number n greater than 1 yields n−1, so "5" gives "4". The input "1",
            // an empty string or any non-number gives "", which every caller reads as no previous
            // bill.
            int n; return int.TryParse(h.BillNo, out n) && n > 1 ? (n - 1).ToString() : "";
        }

        static string NiceDesc(string d)
        {
            // Turns an entity type name, matched case-insensitively, into a Hebrew display word.
            // Null or empty gives a generic word. "Hatch X" keeps the text after its six-character
            // prefix, and any other name is returned unchanged.
            if (string.IsNullOrEmpty(d)) return "ישות";
            switch (d.ToUpperInvariant())
            {
                case "LWPOLYLINE": case "POLYLINE2D": case "POLYLINE3D": case "POLYLINE": return "פוליליין";
                case "LINE": return "קו";
                case "ARC": return "קשת";
                case "CIRCLE": return "עיגול";
                case "SPLINE": return "ספליין";
                case "ELLIPSE": return "אליפסה";
                case "REGION": return "אזור";
                case "INSERT": return "בלוק";
                case "POINT": return "נקודה";
            }
            if (d.StartsWith("Hatch ")) return "מילוי " + d.Substring(6);
            return d;
        }

        public static List<CalcGroup> Groups(CalcItem it)
        {
            // Sections take part in grouping only when at least one line has one. Otherwise every
            // line groups by layer and factor alone, and each group's Sec is "".
            bool bySec = it.Lines.Any(l => !string.IsNullOrEmpty(l.Sec));
            var list = new List<CalcGroup>();
            // The key joins section, layer and factor with U+0001 between them, so "A1"+"B" and
            // "A"+"1B" stay apart. The factor uses round-trip format, so factors that differ only
            // in their last bits form separate groups.
            foreach (var g in it.Lines.GroupBy(l => (bySec ? (l.Sec ?? "") : "") + "\u0001" + l.Layer + "\u0001" + l.Factor.ToString("R", CI)))
            {
                var ls = g.ToList();
                var descs = ls.Select(l => NiceDesc(l.Desc)).Distinct().ToList();
                // SecFrom is the smallest non-NaN start among the group's lines, or
                // double.MaxValue if all are NaN, so such groups sort after the sections that have
                // a start. Measure and Qty are summed. Up to two distinct descriptions are joined
                // with "+", and more become one generic plural word.
                list.Add(new CalcGroup
                {
                    Sec = bySec ? (ls[0].Sec ?? "") : "",
                    SecFrom = bySec ? ls.Min(l => double.IsNaN(l.SecFrom) ? double.MaxValue : l.SecFrom) : double.NaN,
                    Layer = ls[0].Layer,
                    Factor = ls[0].Factor,
                    Measure = ls.Sum(l => l.Measure),
                    Qty = ls.Sum(l => l.Qty),
                    Lines = ls,
                    Desc = descs.Count <= 2 ? string.Join(" + ", descs) : "ישויות"
                });
            }
            // Sectioned groups come first, then by start station, section text (ordinal), layer
            // (case-insensitive) and factor. With starts 20 and 100, "20-40" comes before
            // "100-120", although ordinal text order alone would reverse them.
            return list.OrderBy(g => g.Sec == "" ? 1 : 0).ThenBy(g => double.IsNaN(g.SecFrom) ? double.MaxValue : g.SecFrom)
                       .ThenBy(g => g.Sec, StringComparer.Ordinal).ThenBy(g => g.Layer, StringComparer.OrdinalIgnoreCase)
                       .ThenBy(g => g.Factor).ToList();
        }

        /// <summary>
        /// Builds the plain-text line for one group, used by CalcLines. It holds an optional
        /// section prefix, the description and layer, then the measure with MeasU's unit. Each
        /// multiplier that applies follows, then "= qty unit", and an entity count when the group
        /// merged more than one line. Count measures use F, and all others show two decimals.
        /// </summary>
        public static string LineText(CalcItem it, CalcGroup g)
        {
            var b = new StringBuilder();
            if (g.Sec != "") b.Append("חתכים ").Append(g.Sec).Append(": ");
            b.Append(g.Desc).Append(" (שכבת ").Append(g.Layer).Append(") ");
            b.Append(it.Kind == QtyKind.Count ? F(g.Measure) : N2(g.Measure)).Append(' ').Append(MeasU(it.Kind));
            // The factor is shown only when it differs from 1 by more than 1e-12, the same test
            // CellText and CalcRows use.
            if (Math.Abs(g.Factor - 1) > 1e-12) b.Append(" × ").Append(F(g.Factor));
            // Thickness applies only to volume and weight items with positive thickness, and
            // density only to weight items with positive density. These are the conditions Thick
            // and CalcRows use, so the text matches the computed rows.
            if ((it.Kind == QtyKind.Volume || it.Kind == QtyKind.Weight) && it.Thickness > 0) b.Append(" × ").Append(F(it.Thickness)).Append(" מ'");
            if (it.Kind == QtyKind.Weight && it.Density > 0) b.Append(" × ").Append(F(it.Density)).Append(" טון/מ\"ק");
            b.Append(" = ").Append(N2(g.Qty)).Append(' ').Append(U(it));
            if (g.Lines.Count > 1) b.Append(" (").Append(g.Lines.Count).Append(" ישויות)");
            return b.ToString();
        }

        public static string CellText(CalcItem it, CalcGroup g)
        {
            string loc;
            if (g.Sec != "")
            {
                // The section label splits at its first hyphen or en dash into a from/to phrase,
                // and without one it names a single section. The limit of 2 makes "1-2-3" give "1"
                // and "2-3".
                var sp = g.Sec.Split(new[] { '-', '–' }, 2);
                loc = sp.Length == 2 ? "מחתך " + sp[0].Trim() + " עד חתך " + sp[1].Trim() : "חתך " + g.Sec;
                // A right-to-left mark follows the layer name so that a layer name ending in Latin
                // letters or digits does not pull the text after it into its left-to-right run.
                loc += " – שכבת " + g.Layer + "\u200F";
            }
            else loc = "שכבת " + g.Layer + "\u200F";
            var b = new StringBuilder(loc);
            // The parenthetical breakdown appears only when some multiplier applies. A factor of 1
            // with no thickness leaves just the location and layer in the cell.
            bool extra = Math.Abs(g.Factor - 1) > 1e-12
                      || ((it.Kind == QtyKind.Volume || it.Kind == QtyKind.Weight) && it.Thickness > 0)
                      || (it.Kind == QtyKind.Weight && it.Density > 0);
            if (extra)
            {
                b.Append(" (").Append(it.Kind == QtyKind.Count ? F(g.Measure) : N2(g.Measure));
                if (Math.Abs(g.Factor - 1) > 1e-12) b.Append(" × ").Append(F(g.Factor));
                if ((it.Kind == QtyKind.Volume || it.Kind == QtyKind.Weight) && it.Thickness > 0) b.Append(" × ").Append(F(it.Thickness));
                if (it.Kind == QtyKind.Weight && it.Density > 0) b.Append(" × ").Append(F(it.Density));
                b.Append(')');
            }
            return b.ToString();
        }

        public static string SourceLine(CalcHeader h, CalcItem it)
        {
            // An explicit item Source is used as is. Otherwise the line names the drawing, or a
            // generic drawing word when Dwg is "", and the distinct layers, in singular or plural
            // wording by count. Volume and weight items get a geometry-source prefix.
            if (!string.IsNullOrEmpty(it.Source)) return it.Source;
            var layers = it.Lines.Select(l => l.Layer).Distinct().ToList();
            return (it.Kind == QtyKind.Volume || it.Kind == QtyKind.Weight ? "מקור גאומטריה: " : "מקור: ")
                 + (h.Dwg != "" ? "שרטוט " + h.Dwg + " (DWG)" : "שרטוט (DWG)") + " – " + (layers.Count == 1 ? "שכבת " : "שכבות ") + string.Join(", ", layers);
        }

        public static string Ranges(CalcItem it)
        {
            // Distinct section labels of the sectioned groups, in Groups order and joined by
            // commas. It returns "" when no group has a section, and SumFields then adds no line.
            return string.Join(", ", Groups(it).Where(g => g.Sec != "").Select(g => "חתכים " + g.Sec).Distinct());
        }

        /// <summary>כותב את המצטבר המחושב של כל סעיף לקובץ JSON בתיקיית הריצה; לא דורס קובץ קיים.</summary>
        public static void WriteCum(string root, CalcHeader h, IEnumerable<CalcItem> items, List<string> created)
        {
            // The JSON is assembled by hand, with Js escaping backslashes and double quotes in
            // strings. Each item Sum uses round-trip format so ReadCum parses back the same
            // double. If two items share a code, both keys are written, and ReadCum keeps the
            // later one.
            var sb = new StringBuilder("{\n  \"app\": \"HR3_BOQ\",\n  \"bill\": \"" + Js(h.BillNo)
                                       + "\",\n  \"date\": \"" + Js(h.Date) + "\",\n  \"dwg\": \"" + Js(h.Dwg) + "\",\n  \"items\": {");
            sb.Append(string.Join(",", items.Select(i => "\n    \"" + Js(i.Code) + "\": " + i.Sum.ToString("R", CI))));
            sb.Append("\n  }\n}\n");
            string f = Path.Combine(root, CumFile);
            // An existing file stops the write with an IOException before anything is written.
            // UTF8Encoding(false) writes the file without a byte-order mark.
            if (File.Exists(f)) throw new IOException("exists: " + f);
            File.WriteAllText(f, sb.ToString(), new UTF8Encoding(false));
            // created may be null here. WriteAll, its caller, always passes a list.
            created?.Add(f);
        }
        /// <summary>
        /// Js turns null into "" and escapes backslashes first, so the backslashes added for quotes
        /// are not doubled again.
        /// </summary>
        static string Js(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

        /// <summary>
        /// Pulls the bill string and item numbers out with regular expressions rather than a JSON
        /// parser. Keys compare case-insensitively, and a later duplicate overwrites an earlier
        /// one. Without an "items" marker the dictionary is empty. A matched value that is not a
        /// valid double, such as "1-2", makes double.Parse throw.
        /// </summary>
        public static Dictionary<string, double> ReadCum(string file, out string bill)
        {
            var d = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            string t = File.ReadAllText(file, Encoding.UTF8);
            var bm = Regex.Match(t, @"""bill""\s*:\s*""(?<b>[^""]*)""");
            bill = bm.Success ? bm.Groups["b"].Value : "";
            int p = t.IndexOf("\"items\"", StringComparison.Ordinal);
            // Every quoted-key/number pair after the first "items" is read. In files from WriteCum
            // the items object is the last one, so only item entries follow it.
            if (p >= 0) foreach (Match m in Regex.Matches(t.Substring(p), @"""(?<k>[^""]+)""\s*:\s*(?<v>-?[0-9.Ee+-]+)"))
                    d[m.Groups["k"].Value] = double.Parse(m.Groups["v"].Value, CI);
            return d;
        }

        /// <summary>הריצה הקודמת האחרונה בתיקיית השרטוט — רק תיקיות ששמן קודם לריצה הנוכחית.</summary>
        public static string FindPrevRun(string dwgDir, string currentRoot)
        {
            // Returns null when the drawing folder is missing. Trailing separators are trimmed
            // from the current root so GetFileName returns its last folder name rather than "".
            if (string.IsNullOrEmpty(dwgDir) || !Directory.Exists(dwgDir)) return null;
            string cur = currentRoot == null ? null : Path.GetFileName(currentRoot.TrimEnd('\\', '/'));
            // Candidates are sibling run folders that hold the cumulative file and whose names
            // sort ordinally before the current one. The ordinally greatest is taken, so run
            // folder names must sort in run order for the result to be the latest run.
            return Directory.GetDirectories(dwgDir, "חישובי כמויות HR3 *").Where(d => File.Exists(Path.Combine(d, CumFile))
                   && (cur == null || string.CompareOrdinal(Path.GetFileName(d), cur) < 0)).OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal).Select(d => Path.Combine(d, CumFile)).LastOrDefault();
        }

        /// <summary>
        /// Precondition: root is absent or empty; otherwise the method throws before writing
        /// anything. Every written path is added to created, and each (html, pdf path) pair is only
        /// queued in htmlToPdf for the caller to render. It returns item code → item folder, which
        /// WriteQc needs.
        /// </summary>
        public static Dictionary<string, string> WriteAll(string root, CalcHeader h, IList<CalcItem> items, List<string> created, List<KeyValuePair<string, string>> htmlToPdf)
        {
            var res = new Dictionary<string, string>();
            if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
                throw new IOException("output folder not empty (never overwrite): " + root);
            Directory.CreateDirectory(root);
            // Header defaults are applied once, before any output, so every file of the run sees
            // the same header values.
            SopBranding.ApplyDefaults(h);
            foreach (var it in items)
            {
                // Ensure runs on an item's lines before its folder and books are built, so
                // everything below works on the lines as Ensure leaves them.
                SegmentIds.Ensure(it.Lines);
                string dir = SopFolders.ItemRoot(root, it);
                SopFolders.EnsureItemTree(dir);
                // Keyed by code, so a repeated code replaces the earlier folder entry. WriteQc and
                // SummaryBook both read this map.
                res[it.Code] = dir;
                string sn = Safe(it.Code);

                // Both workbooks are saved at once, while their PDFs are only queued below.
                string p0 = SopFolders.CalcXlsx(dir, sn); CalcBook(h, it).Save(p0); created.Add(p0);
                string p1 = SopFolders.SumXlsx(dir, sn); SumItemBook(h, it).Save(p1); created.Add(p1);
                htmlToPdf.Add(new KeyValuePair<string, string>(Html(h, it, false), SopFolders.CalcPdf(dir, sn)));
                htmlToPdf.Add(new KeyValuePair<string, string>(Html(h, it, true), SopFolders.SumPdf(dir, sn)));
                // The sketch PDF is queued only when the item has a thumbnail. SketchHtml itself
                // draws from the lines' geometry.
                if (it.Thumb != null)
                    htmlToPdf.Add(new KeyValuePair<string, string>(SketchHtml(h, it), SopFolders.SketchPdf(dir, sn)));

                string srcReadme = SopFolders.SourcesReadme(dir);
                // The sources readme is written only when absent and, unlike the cumulative JSON,
                // with a byte-order mark.
                if (!File.Exists(srcReadme))
                {
                    File.WriteAllText(srcReadme,
                        "ELTAVEX Pro Suite — sources folder (_04)\r\nPlace here: contract BOQ excerpt, drawing revisions, as-built, RFI answers, photos.\r\n"
                      + "Do not invent numbers. Missing data = flag 'חסר מקור'.\r\n"
                      + "Item: " + it.Code + " | BasedOn: " + it.BasedOn + " | Source: " + it.Source + "\r\n",
                        new UTF8Encoding(true));
                    created.Add(srcReadme);
                }
                // The gaps are collected and the assumptions log is written for every item,
                // whether or not any gap was found.
                var gaps = AssumptionsLog.CollectGaps(it);
                AssumptionsLog.Write(SopFolders.AssumptionsLog(dir), h, it, gaps);
                created.Add(SopFolders.AssumptionsLog(dir));
            }

            // The summary workbook and its PDF come after all items, because they need every item
            // and the complete folder map.
            string sum = Path.Combine(root, "ריכוז סעיפים.xlsx");
            SummaryBook(h, items, res, root).Save(sum); created.Add(sum);
            htmlToPdf.Add(new KeyValuePair<string, string>(SummaryHtml(h, items), Path.Combine(root, "ריכוז סעיפים.pdf")));

            // The cumulative file is written last. Root was checked empty on entry, so WriteCum's
            // exists check can only fail if something else created the file during the run.
            WriteCum(root, h, items, created);
            return res;
        }

        /// <summary>The delivery gate and the QC report, once the run's deliverables (sketches included) are in place.</summary>
        public static void WriteQc(string root, CalcHeader h, IList<CalcItem> items, Dictionary<string, string> res, List<string> created)
        {
            // Blockers are ERROR-severity folder and segment findings, every missing-source
            // finding whatever its severity, and every duplicate finding, de-duplicated by their
            // text. res must hold every item code, or the lookup throws. That makes this a
            // follow-up call with WriteAll's result.
            var blockers = new List<string>();
            foreach (var it in items)
            {
                blockers.AddRange(SopQc.CheckItemFolders(res[it.Code], it.Code).Where(x => x.Severity == "ERROR").Select(x => x.ToString()));
                blockers.AddRange(SopQc.CheckSegments(it).Where(x => x.Severity == "ERROR").Select(x => x.ToString()));
                blockers.AddRange(SopQc.CheckMissingSource(it).Select(x => x.ToString()));
            }
            blockers.AddRange(SopQc.CheckDuplicates(items).Select(x => x.ToString()));
            // The gate is always written with status Prepared, the preparer's name and an empty
            // fourth argument.
            DeliveryGate.Write(root, GateStatus.Prepared, h.Prepared, "", blockers.Distinct().ToList(),
                "Plugin never sends externally. Dana written approval required before handover.");
            created.Add(DeliveryGate.PathIn(root));
            // The report reruns the checks and includes all severities plus area-hole checks,
            // which never gate delivery.
            File.WriteAllText(Path.Combine(root, "SOP_QC_REPORT.txt"),
                SopQc.Report(items.SelectMany(it => SopQc.CheckItemFolders(res[it.Code], it.Code)
                    .Concat(SopQc.CheckSegments(it)).Concat(SopQc.CheckMissingSource(it)).Concat(SopQc.CheckAreaHole(it)))
                    .Concat(SopQc.CheckDuplicates(items))),
                new UTF8Encoding(true));
            created.Add(Path.Combine(root, "SOP_QC_REPORT.txt"));
        }

        /// <summary>
        /// Thickness counts only for volume or weight items with positive thickness. ExtraText,
        /// ExtraHead and ExtraUnit all key off this test, and add density only for weight items
        /// with positive density. For weight with thickness 0.2 and density 2.4, the extra text is
        /// "0.2 × 2.4".
        /// </summary>
        static bool Thick(CalcItem it) { return (it.Kind == QtyKind.Volume || it.Kind == QtyKind.Weight) && it.Thickness > 0; }
        static string ExtraText(CalcItem it) { return !Thick(it) ? "" : F(it.Thickness) + (it.Kind == QtyKind.Weight && it.Density > 0 ? " × " + F(it.Density) : ""); }
        static string ExtraHead(CalcItem it) { return !Thick(it) ? "עובי / צפיפות" : it.Kind == QtyKind.Weight && it.Density > 0 ? "עובי × צפיפות" : "עובי"; }
        static string ExtraUnit(CalcItem it) { return !Thick(it) ? "" : it.Kind == QtyKind.Weight && it.Density > 0 ? "מ' × טון/מ\"ק" : "מ'"; }
        /// <summary>
        /// Without a section the location is a dash. Otherwise it uses the same from/to phrasing as
        /// CellText, without the layer.
        /// </summary>
        public static string Loc(CalcGroup g)
        {
            if (g.Sec == "") return "—";
            var sp = g.Sec.Split(new[] { '-', '–' }, 2);
            return sp.Length == 2 ? "מחתך " + sp[0].Trim() + " עד חתך " + sp[1].Trim() : "חתך " + g.Sec;
        }
        /// <summary>
        /// One row of table 1. Factor stays text formatted by F. ExcelF is a formula template whose
        /// "{r}" placeholder CalcBook replaces with the row number, and it is "" when no formula
        /// should be written.
        /// </summary>
        public class CalcRow
        {
            public int No; public string Loc = ""; public string Layer = ""; public double Measure;
            public string Factor = ""; public string Extra = ""; public string Formula = ""; public double Qty; public string ExcelF = "";
        }
        public static List<CalcRow> CalcRows(CalcItem it)
        {
            var rows = new List<CalcRow>(); int no = 1;
            foreach (var g in Groups(it))
            {
                // The layer column appends the group description unless it is empty or the generic
                // plural word.
                var r = new CalcRow { No = no++, Loc = Loc(g), Layer = g.Layer + (g.Desc != "" && g.Desc != "ישויות" ? " – " + g.Desc : ""),
                    Measure = g.Measure, Qty = g.Qty, Factor = F(g.Factor), Extra = ExtraText(it) };
                // Formula text lists the measure, the factor only when it is not 1, then thickness
                // and density. A measure of 12.5 with thickness 0.2 and quantity 2.5 gives "12.50
                // × 0.2 = 2.50".
                var parts = new List<string> { it.Kind == QtyKind.Count ? F(g.Measure) : T2(g.Measure) };
                if (Math.Abs(g.Factor - 1) > 1e-12) parts.Add(F(g.Factor));
                if (Thick(it)) { parts.Add(F(it.Thickness)); if (it.Kind == QtyKind.Weight && it.Density > 0) parts.Add(F(it.Density)); }
                r.Formula = string.Join(" × ", parts) + " = " + T2(g.Qty);
                // The check takes the factor as its cell holds it, so the formula is written only
                // where it gives back the stored quantity.
                double chk = g.Measure * double.Parse(r.Factor, CI) * (Thick(it) ? it.Thickness * (it.Kind == QtyKind.Weight && it.Density > 0 ? it.Density : 1) : 1);
                // The tolerance is relative: 1e-6 times the larger of 1 and |Qty|. The formula
                // multiplies columns D and E by thickness and density written as round-trip
                // literals.
                r.ExcelF = Math.Abs(chk - g.Qty) <= 1e-6 * Math.Max(1, Math.Abs(g.Qty)) ? "D{r}*E{r}" + (Thick(it) ? "*" + it.Thickness.ToString("R", CI)
                    + (it.Kind == QtyKind.Weight && it.Density > 0 ? "*" + it.Density.ToString("R", CI) : "") : "") : "";
                rows.Add(r);
            }
            return rows;
        }
        public static string CalcTitle(CalcHeader h, CalcItem it)
        {
            // The project name, with its number, is prefixed only when the project is non-empty,
            // and the bill suffix only when the bill number is non-empty.
            return (h.Project != "" ? h.Project + (h.ProjectNo != "" ? " " + h.ProjectNo : "") + " – " : "") + "דף חישוב סעיף " + it.Code + (h.BillNo != "" ? " – חשבון " + h.BillNo : "");
        }
        /// <summary>
        /// Refers to sheet 2 of the sketch when there is a thumbnail or any geometry, and gives a
        /// dash otherwise. The sketch PDF itself is queued only when a thumbnail exists.
        /// </summary>
        public static string SketchRef(CalcItem it) { return it.Thumb != null || it.Lines.Any(l => l.Geo.Count > 0) ? Safe(it.Code) + " סקיצה (גיליון 2)" : "—"; }

        public static XTpl CalcBook(CalcHeader h, CalcItem it)
        {
            // Template rows 1–5 are prototypes for title, header, unit, data and total rows. Their
            // column styles and heights are read before CutFrom(1), and the sheet is then rebuilt
            // from row 1 using them.
            var xt = new XTpl(XTpl.Resource("calc2_template.xlsx")); var s = xt.Sheets[0]; s.Name = Safe(it.Code);
            int[] pt = s.RowStyles(1, 9), ph = s.RowStyles(2, 9), ps0 = s.RowStyles(3, 9), pd = s.RowStyles(4, 9), ps = s.RowStyles(5, 9);
            double? h1 = s.RowHeight(1), h2 = s.RowHeight(2), h3 = s.RowHeight(3), h4 = s.RowHeight(4), h5 = s.RowHeight(5);
            s.CutFrom(1); string u = U(it), prev = PrevBill(h);
            // r is the shared cursor. The local helpers T and SumRow write at r and advance it,
            // while K does not, so the caller moves r after each row of K calls.
            int r = 1;
            T(CalcTitle(h, it), 9); s.Height(r, h4);
            K(1, "סעיף", it.Code, 0); K(3, "תיאור", it.Desc, 7); K(8, "יחידה", u, 0);
            r++; s.Height(r, h4);
            K(1, "חשבון", h.BillNo == "" ? "—" : h.BillNo, 0); K(3, "תאריך", h.Date, 0); K(5, "סקיצה", SketchRef(it), 9);
            // Two increments leave one empty row between the header block and table 1.
            r++; r++;

            T("טבלה 1 – אלמנטים נמדדים", 9); s.Height(r, h2);
            for (int c = 1; c <= 9; c++) s.Text(r, c, c == 6 ? ExtraHead(it) : CalcHead[c - 1], ph[c - 1]);
            r++; var units = new[] { "", "", "", MeasU(it.Kind), "", ExtraUnit(it), "", u, "" }; s.Height(r, h3);
            for (int c = 1; c <= 9; c++) s.Text(r, c, units[c - 1], ps0[c - 1]);
            r++;
            // t1 is the first data row, the top of table 1's SUM range.
            int t1 = r;
            foreach (var row in CalcRows(it))
            {
                s.Height(r, h4);
                s.Num(r, 1, row.No, pd[0]); s.Text(r, 2, row.Loc, pd[1]); s.Text(r, 3, row.Layer, pd[1]); s.Num(r, 4, Math.Round(row.Measure, 4), pd[5]);
                // A parseable factor is written as a number so the D×E formula reads a numeric
                // cell, and only otherwise as text.
                double fn; if (double.TryParse(row.Factor, NumberStyles.Float, CI, out fn)) s.Num(r, 5, fn, pd[5]); else s.Text(r, 5, row.Factor, pd[2]);
                s.Text(r, 6, row.Extra == "" ? "—" : row.Extra, pd[2]); s.Text(r, 7, row.Formula, pd[1]);
                // A formula cell also receives row.Qty as its value. Rows without a formula hold
                // the quantity rounded to four decimals.
                if (row.ExcelF != "") s.Formula(r, 8, row.ExcelF.Replace("{r}", r.ToString()), row.Qty, pd[7]); else s.Num(r, 8, Math.Round(row.Qty, 4), pd[7]);
                s.Text(r, 9, u, pd[2]); r++;
            }
            // t1e is the total row of table 1. Its value is the sum of the raw line quantities,
            // which equals the sum of the group quantities that SUM covers.
            int t1e = r; s.Height(r, h5);
            for (int c = 1; c <= 9; c++) if (c != 7 && c != 8) s.Blank(r, c, ps[c - 1]);
            s.Text(r, 7, "סה\"כ טבלה 1", ps[6]); s.Formula(r, 8, "SUM(H" + t1 + ":H" + (r - 1) + ")", it.Lines.Sum(l => l.Qty), ps[7]); r++;
            int t2e = 0;
            // Table 2 exists only when the deduction differs from zero by more than 1e-9. The
            // deduction is shown negative, and t2e stays 0 otherwise, which picks the summary
            // wording and formula below.
            if (Math.Abs(it.Deduct) > 1e-9)
            {
                r++; T("טבלה 2 – הפחתות", 9); s.Height(r, h2);
                for (int c = 1; c <= 9; c++) s.Text(r, c, new[] { "מס'", "תיאור", "", "", "", "", "", "כמות", "יחידה" }[c - 1], ph[c - 1]);
                s.Merge(r, 2, r, 7); r++; s.Height(r, h4);
                s.Num(r, 1, 1, pd[0]); s.Text(r, 2, "הפחתה", pd[1]); for (int c = 3; c <= 7; c++) s.Blank(r, c, pd[1]); s.Merge(r, 2, r, 7);
                s.Num(r, 8, -it.Deduct, pd[7]); s.Text(r, 9, u, pd[2]); r++;
                t2e = r; s.Height(r, h5);
                for (int c = 1; c <= 9; c++) if (c != 7 && c != 8) s.Blank(r, c, ps[c - 1]);
                s.Text(r, 7, "סה\"כ טבלה 2", ps[6]); s.Formula(r, 8, "H" + (r - 1), -it.Deduct, ps[7]);
                r++;
            }
            // tsum is the first summary row. The current-quantity formula subtracts the next row
            // from it, so it depends on the two SumRow calls before it filling consecutive rows.
            // With tsum 20 it reads H20-H21.
            r++; T("טבלה " + (t2e > 0 ? "3" : "2") + " – סיכום", 9); int tsum = r;
            SumRow("סה\"כ מחושב (מצטבר)" + (t2e > 0 ? " = טבלה 1 + טבלה 2" : " = טבלה 1"), t2e > 0 ? "H" + t1e + "+H" + t2e : "H" + t1e, it.Sum);
            // The previous cumulative is a plain number, because f is null, and it is 0 when
            // PrevQty is missing.
            SumRow("פחות מצטבר קודם" + (prev != "" ? " (חשבון " + prev + ")" : ""), null, it.PrevQty.GetValueOrDefault());
            SumRow("כמות נוכחית", "H" + tsum + "-H" + (tsum + 1), it.Current, true);
            // r has already moved past the last row, so the print area ends at r−1.
            s.PrintArea = "A1:I" + (r - 1); s.Dimension("A1:I" + (r - 1));
            return xt;

            // T merges columns 1..c2 into a title row. K puts the key at column c and the value at
            // c+1, merged through c2 when that lies further right. K(5,…,9) merges the value
            // across columns 6–9.
            void T(string x, int c2) { s.Height(r, h1); s.Text(r, 1, x, pt[0]); for (int c = 2; c <= c2; c++) s.Blank(r, c, pt[c - 1]); s.Merge(r, 1, r, c2); r++; }
            void K(int c, string k, string v, int c2 = 0) { s.Text(r, c, k, ph[0]); s.Text(r, c + 1, v, pd[1]); if (c2 > c + 1) { for (int cc = c + 2; cc <= c2; cc++) s.Blank(r, cc, pd[1]); s.Merge(r, c + 1, r, c2); } }
            // The label is merged across columns 1–7, the value goes in column 8 and the unit in
            // 9. tot switches to the total-row style and height.
            void SumRow(string k, string f, double v, bool tot = false)
            {
                s.Height(r, tot ? h5 : h4); s.Text(r, 1, k, tot ? ps[6] : pd[1]);
                for (int c = 2; c <= 7; c++) s.Blank(r, c, tot ? ps[6] : pd[1]); s.Merge(r, 1, r, 7);
                if (f != null) s.Formula(r, 8, f, v, tot ? ps[7] : pd[7]); else s.Num(r, 8, Math.Round(v, 4), pd[7]);
                s.Text(r, 9, u, pd[2]); r++;
            }
        }

        /// <summary>
        /// HTML counterpart of CalcBook built from the same CalcRows, with computed numbers in
        /// place of formulas. The total of table 1 is the sum of the raw line quantities.
        /// </summary>
        public static string CalcHtml(CalcHeader h, CalcItem it)
        {
            // N wraps each number in an isolated left-to-right span, the TabCss class n, so minus
            // signs and separators keep their order inside right-to-left text.
            string N(double x) { return "<span class=\"n\">" + T2(x) + "</span>"; };
            double[] w = { 7, 24, 30, 14, 9, 15, 34, 15, 9 };
            string u = U(it), prev = PrevBill(h);
            var sb = new StringBuilder(TabCss() + "<table><colgroup>");
            // Column width in pixels is weight×6+4, so weight 24 gives 148px. The same widths are
            // repeated for the second table so the columns line up.
            foreach (var x in w) sb.Append("<col style=\"width:" + (x * 6 + 4).ToString("0", CI) + "px\">");
            sb.Append("</colgroup><tr><th class=\"t\" colspan=\"9\">" + E(CalcTitle(h, it)) + "</th></tr>");
            sb.Append("<tr><th>סעיף</th><td class=\"r\">" + E(it.Code) + "</td><th>תיאור</th><td class=\"r w\" colspan=\"4\">" + E(it.Desc)
                     + "</td><th>יחידה</th><td class=\"r\">" + E(u) + "</td></tr>");
            sb.Append("<tr><th>חשבון</th><td class=\"r\">" + E(h.BillNo == "" ? "—" : h.BillNo) + "</td><th>תאריך</th><td class=\"r\">" + E(h.Date)
                     + "</td><th>סקיצה</th><td class=\"r\" colspan=\"4\">" + E(SketchRef(it)) + "</td></tr></table>");

            sb.Append("<table><colgroup>");
            foreach (var x in w) sb.Append("<col style=\"width:" + (x * 6 + 4).ToString("0", CI) + "px\">");
            sb.Append("</colgroup><tr><th class=\"t\" colspan=\"9\">טבלה 1 – אלמנטים נמדדים</th></tr><tr>");
            for (int i = 0; i < 9; i++) sb.Append("<th>" + E(i == 5 ? ExtraHead(it) : CalcHead[i]) + "</th>");
            var units = new[] { "", "", "", MeasU(it.Kind), "", ExtraUnit(it), "", u, "" };
            sb.Append("</tr><tr>"); foreach (var x in units) sb.Append("<th>" + E(x) + "</th>");
            sb.Append("</tr>");
            double t1 = it.Lines.Sum(l => l.Qty);
            foreach (var row in CalcRows(it))
                sb.Append("<tr><td class=\"c\">" + row.No + "</td><td class=\"r w\">" + E(row.Loc) + "</td><td class=\"r w\">" + E(row.Layer)
                         + "</td><td class=\"c\">" + N(row.Measure) + "</td><td class=\"c\">" + E(row.Factor) + "</td><td class=\"c\">" + E(row.Extra == "" ? "—" : row.Extra)
                         + "</td><td class=\"c w\"><span class=\"n\">" + E(row.Formula) + "</span></td><td class=\"c b\">" + N(row.Qty) + "</td><td class=\"c\">" + E(u) + "</td></tr>");
            sb.Append("<tr><td class=\"nb\" colspan=\"6\"></td><td class=\"b r\">סה\"כ טבלה 1</td><td class=\"c y\">" + N(t1) + "</td><td class=\"nb\"></td></tr></table>");
            // The deduction threshold matches CalcBook's, so the table numbering agrees between
            // workbook and PDF.
            bool has2 = Math.Abs(it.Deduct) > 1e-9;
            if (has2) sb.Append("<table class=\"d\"><tr><th class=\"t\" colspan=\"4\">טבלה 2 – הפחתות</th></tr><tr><th style=\"width:8%\">מס'</th><th>תיאור</th><th style=\"width:18%\">כמות</th><th style=\"width:10%\">יחידה</th></tr>"
                     + "<tr><td class=\"c\">1</td><td class=\"r\">הפחתה</td><td class=\"c\">" + N(-it.Deduct) + "</td><td class=\"c\">" + E(u) + "</td></tr>"
                     + "<tr><td class=\"nb\"></td><td class=\"b r\">סה\"כ טבלה 2</td><td class=\"c y\">" + N(-it.Deduct) + "</td><td class=\"nb\"></td></tr></table>");
            sb.Append("<table class=\"d\"><tr><th class=\"t\" colspan=\"3\">טבלה " + (has2 ? 3 : 2) + " – סיכום</th></tr>");
            sb.Append("<tr><td class=\"r\">סה\"כ מחושב (מצטבר)" + (has2 ? " = טבלה 1 + טבלה 2" : " = טבלה 1") + "</td><td class=\"c\" style=\"width:20%\">" + N(it.Sum) + "</td><td class=\"c\" style=\"width:10%\">" + E(u) + "</td></tr>");
            sb.Append("<tr><td class=\"r\">פחות מצטבר קודם" + (prev != "" ? " (חשבון " + E(prev) + ")" : "") + "</td><td class=\"c\">" + N(it.PrevQty.GetValueOrDefault()) + "</td><td class=\"c\">" + E(u) + "</td></tr>");
            sb.Append("<tr><td class=\"r b\">כמות נוכחית</td><td class=\"c y\">" + N(it.Current) + "</td><td class=\"c\">" + E(u) + "</td></tr></table></body></html>");
            return sb.ToString();
        }
        /// <summary>
        /// Opens the document and its head with an A4 landscape style. The callers close body and
        /// html.
        /// </summary>
        private static string TabCss()
        {
            return "<!DOCTYPE html><html dir=\"rtl\" lang=\"he\"><head><meta charset=\"utf-8\"><style>@page{size:A4 landscape;margin:12mm 12mm}"
                   + "body{font-family:David,'David Libre',Arial;font-size:11pt;direction:rtl}table{border-collapse:collapse;table-layout:fixed;margin-bottom:12pt;width:100%}.d{width:60%}"
                   + "td,th{border:0.5pt solid #000;padding:2px 4px;white-space:nowrap;overflow:hidden}"
                   + "th{font-size:11.5pt;font-weight:bold;text-align:center;background:#C1F0C8;white-space:normal}"
                   + ".t{font-size:14pt;font-weight:bold;text-align:center;background:none}.r{text-align:right}.c{text-align:center}.l{text-align:left}"
                   + ".b{font-weight:bold}.y{background:#FFFF00;font-weight:bold}.nb{border:none}.w{white-space:normal}.n{unicode-bidi:isolate;direction:ltr;display:inline-block}</style></head><body>";
        }
        /// <summary>
        /// Three marks or fewer are listed with commas. More collapse to first–last, so [A,B,C,D]
        /// gives "A–D", and an empty list gives "".
        /// </summary>
        static string Marks(IEnumerable<CalcLine> g)
        {
            var m = g.Select(l => l.Mark).ToList();
            return m.Count == 0 ? "" : (m.Count > 3 ? m.First() + "–" + m.Last() : string.Join(",", m));
        }

        /// <summary>
        /// Label/value pairs for the item summary. Without a price, price and both amounts show the
        /// awaiting-approval word. The current amount is Current×Price and the cumulative amount is
        /// Sum×Price. The ranges line has an empty label, and the note appears only when it is not
        /// blank.
        /// </summary>
        public static List<KeyValuePair<string, string>> SumFields(CalcHeader h, CalcItem it)
        {
            string prev = PrevBill(h);
            var f = new List<KeyValuePair<string, string>>();
            void A(string k, string v) { f.Add(new KeyValuePair<string, string>(k, v)); }
            A("סעיף", it.Code); A("תיאור", it.Desc);
            A("יחידה", UnitShort(it));
            A("מחיר נטו", it.Price.HasValue ? T2(it.Price.Value) + " ₪" : "לאישור");
            A("כמות חוזה", it.ContractQty.HasValue ? T2(it.ContractQty.Value) : "—");
            // The previous quantity is 0 when missing, followed by its source in brackets when
            // PrevSource is not empty.
            A("כמות מצטברת קודמת" + (prev != "" ? " (חשבון " + prev + ")" : ""), T2(it.PrevQty.GetValueOrDefault()) + (it.PrevSource != "" ? " [" + it.PrevSource + "]" : ""));
            A("כמות נוכחית", T2(it.Current));
            A("כמות מצטברת", T2(it.Sum));
            A("סכום נוכחי", it.Price.HasValue ? T2(it.Current * it.Price.Value) + " ₪" : "לאישור");
            A("סכום מצטבר", it.Price.HasValue ? T2(it.Sum * it.Price.Value) + " ₪" : "לאישור");
            string ranges = Ranges(it);
            if (ranges != "") A("", ranges);
            if (!string.IsNullOrWhiteSpace(it.Note)) A("הערה", it.Note);
            return f;
        }

        public static string ItemSumTitle(CalcHeader h, CalcItem it)
        {
            return (h.Project != "" ? h.Project + (h.ProjectNo != "" ? " " + h.ProjectNo : "") + " – " : "") + "ריכוז סעיף " + it.Code + (h.BillNo != "" ? " – חשבון " + h.BillNo : "");
        }

        // ---- מסכמת ----

        public static XTpl SumItemBook(CalcHeader h, CalcItem it)
        {
            // Uses the same prototype-row technique as CalcBook. Rows 1–5 form the fixed header
            // table, row 6 stays empty, and the detail table starts at row 7.
            var xt = new XTpl(XTpl.Resource("itemsum_template.xlsx")); var s = xt.Sheets[0]; s.Name = Safe(it.Code);
            int[] pt = s.RowStyles(1, 9), ph = s.RowStyles(2, 9), pu = s.RowStyles(3, 9), pd = s.RowStyles(4, 9), ps = s.RowStyles(5, 9);
            double? h1 = s.RowHeight(1), h2 = s.RowHeight(2), h3 = s.RowHeight(3), h4 = s.RowHeight(4), h5 = s.RowHeight(5);
            s.CutFrom(1);
            string u = UnitShort(it);
            string prev = PrevBill(h);
            s.Height(1, h1); s.Text(1, 1, ItemSumTitle(h, it), pt[0]);
            for (int c = 2; c <= 9; c++) s.Blank(1, c, pt[c - 1]); s.Merge(1, 1, 1, 9);
            s.Height(2, h2);
            for (int c = 1; c <= 9; c++) s.Text(2, c, ItemSumHead[c - 1] + (c == 6 && prev != "" ? " (חשבון " + prev + ")" : ""), ph[c - 1]);
            var measU = new[] { "", "", "", u, "₪", u, u, u, "₪" };
            s.Height(3, h3); for (int c = 1; c <= 9; c++) s.Text(3, c, measU[c - 1], pu[c - 1]);
            s.Height(4, h4);
            s.Text(4, 1, it.Code, pd[0]); s.Text(4, 2, it.Desc, pd[1]); s.Text(4, 3, u, pd[2]);
            if (it.ContractQty.HasValue) s.Num(4, 4, it.ContractQty.Value, pd[3]); else s.Blank(4, 4, pd[3]);
            if (it.Price.HasValue) s.Num(4, 5, it.Price.Value, pd[4]); else s.Text(4, 5, "לאישור", pd[4]);
            s.Num(4, 6, Math.Round(it.PrevQty.GetValueOrDefault(), 4), pd[5]);
            // Current quantity is the formula H4-F4, cumulative minus previous, with Current as
            // its value. The amount I4 = H4×E4 exists only when a price is set.
            s.Formula(4, 7, "H4-F4", it.Current, pd[6]);
            s.Num(4, 8, Math.Round(it.Sum, 4), pd[7]);
            if (it.Price.HasValue) s.Formula(4, 9, "H4*E4", it.Sum * it.Price.Value, pd[8]); else s.Blank(4, 9, pd[8]);
            s.Height(5, h5); for (int c = 1; c <= 7; c++) s.Blank(5, c, ps[c - 1]);
            s.Text(5, 7, "סה\"כ", ps[6]); s.Formula(5, 8, "H4", it.Sum, ps[7]);
            if (it.Price.HasValue) s.Formula(5, 9, "I4", it.Sum * it.Price.Value, ps[8]); else s.Blank(5, 9, ps[8]);

            int r = 7;
            s.Height(r, h1); s.Text(r, 1, "פירוט החישוב – " + it.Code, pt[0]);
            for (int c = 2; c <= 4; c++) s.Blank(r, c, pt[c - 1]); s.Merge(r, 1, r, 4); r++;
            var dhead = new[] { "מס\"ד", "פירוט (חתכים / שכבה)", "יחידה", "כמות" };
            s.Height(r, h2); for (int c = 1; c <= 4; c++) s.Text(r, c, dhead[c - 1], ph[c - 1]); r++;
            // first marks the top of the detail SUM. Rows are the group quantities plus an
            // optional negative deduction row, and the total row sums them with it.Sum as its
            // value.
            int first = r, no = 1;
            foreach (var g in Groups(it))
            {
                s.Height(r, h4);
                s.Num(r, 1, no++, pd[0]); s.Text(r, 2, CellText(it, g), pd[1]); s.Text(r, 3, u, pd[2]); s.Num(r, 4, Math.Round(g.Qty, 4), pd[5]); r++;
            }
            if (Math.Abs(it.Deduct) > 1e-9)
            { s.Height(r, h4); s.Num(r, 1, no++, pd[0]); s.Text(r, 2, "הפחתה", pd[1]); s.Text(r, 3, u, pd[2]); s.Num(r, 4, -it.Deduct, pd[5]); r++; }
            s.Height(r, h5); s.Blank(r, 1, ps[0]); s.Blank(r, 2, ps[1]); s.Text(r, 3, "סה\"כ", ps[6]); s.Formula(r, 4, "SUM(D" + first + ":D" + (r - 1) + ")", it.Sum, ps[7]);
            // r is not advanced after the total row here, unlike CalcBook, so the print area ends
            // at r itself.
            s.PrintArea = "A1:I" + r; s.Dimension("A1:I" + r);
            return xt;
        }

        public static string ItemSumHtml(CalcHeader h, CalcItem it)
        {
            string N(double v) { return "<span class=\"n\">" + T2(v) + "</span>"; }
            string Cur(double v) { return "<span class=\"n\">₪ " + T2(v) + "</span>"; }
            double[] w = { 11.5, 52, 10, 12, 13.5, 15, 15, 15, 17.5 };
            string u = UnitShort(it);
            string prev = PrevBill(h);
            var sb = new StringBuilder("<!DOCTYPE html><html dir=\"rtl\" lang=\"he\"><head><meta charset=\"utf-8\"><style>@page{size:A4 landscape;margin:12mm 12mm}"
                + "body{font-family:David,'David Libre',Arial;font-size:11pt;direction:rtl}table{border-collapse:collapse;table-layout:fixed;margin-bottom:16pt;width:100%}.d{width:55%}"
                + "td,th{border:0.5pt solid #000;padding:1px 4px;white-space:nowrap;overflow:hidden}"
                + "th{font-size:12pt;font-weight:bold;text-align:center;background:#C1F0C8;white-space:normal}"
                + ".t{font-size:14pt;font-weight:bold;text-align:center;background:none}.r{text-align:right}.c{text-align:center}.l{text-align:left}"
                + ".b{font-weight:bold}.y{background:#FFFF00;font-weight:bold}.nb{border:none}.w{white-space:normal}"
                + ".pos{background:#C6EFCE;color:#006100}.neg{background:#FFC7CE;color:#9C0006}.n{unicode-bidi:isolate;direction:ltr;display:inline-block}</style></head><body><table><colgroup>");
            // Column width in pixels is weight×5.4+4, so 52 gives 285px. The detail table below
            // reuses the first four weights.
            foreach (var x in w) sb.Append("<col style=\"width:" + (x * 5.4 + 4).ToString("0", CI) + "px\">");
            sb.Append("</colgroup><tr><th class=\"t\" colspan=\"9\">" + E(ItemSumTitle(h, it)) + "</th></tr><tr>");
            for (int c = 0; c < 9; c++) sb.Append("<th>" + E(ItemSumHead[c] + (c == 5 && prev != "" ? " (חשבון " + prev + ")" : "")) + "</th>");
            sb.Append("</tr><tr><th></th><th></th><th></th><th>" + E(u) + "</th><th>₪</th><th>" + E(u) + "</th><th>" + E(u) + "</th><th>" + E(u) + "</th><th>₪</th></tr>");
            // The current-quantity cell is coloured by its sign, with a 1e-9 dead band, so values
            // near zero stay uncoloured.
            string cls = it.Current < -1e-9 ? "neg" : it.Current > 1e-9 ? "pos" : "";
            sb.Append("<tr><td class=\"r\">" + E(it.Code) + "</td><td class=\"r w\">" + E(it.Desc) + "</td><td class=\"r\">" + E(u) + "</td>"
                + "<td class=\"l\">" + (it.ContractQty.HasValue ? N(it.ContractQty.Value) : "") + "</td>"
                + "<td class=\"l\">" + (it.Price.HasValue ? Cur(it.Price.Value) : "לאישור") + "</td>"
                + "<td class=\"c\">" + N(it.PrevQty.GetValueOrDefault()) + "</td><td class=\"c b " + cls + "\">" + N(it.Current) + "</td>"
                + "<td class=\"c\">" + N(it.Sum) + "</td><td class=\"l\">" + (it.Price.HasValue ? Cur(it.Sum * it.Price.Value) : "") + "</td></tr>");
            sb.Append("<tr><td class=\"nb\"></td><td class=\"nb\"></td><td class=\"nb\"></td><td class=\"nb\"></td><td class=\"nb\"></td><td class=\"nb\"></td><td class=\"b r\">סה\"כ</td>"
                + "<td class=\"c y\">" + N(it.Sum) + "</td><td class=\"l y\">" + (it.Price.HasValue ? Cur(it.Sum * it.Price.Value) : "") + "</td></tr></table>");

            double[] w2 = { 11.5, 52, 10, 12 };
            sb.Append("<table class=\"d\"><colgroup><col style=\"width:" + (w2[0] * 5.4 + 4).ToString("0", CI) + "px\">" + "<col style=\"width:" + (w2[1] * 5.4 + 4).ToString("0", CI) + "px\">" + "<col style=\"width:" + (w2[2] * 5.4 + 4).ToString("0", CI) + "px\">" + "<col style=\"width:" + (w2[3] * 5.4 + 4).ToString("0", CI) + "px\"></colgroup>");
            sb.Append("<tr><th class=\"t\" colspan=\"4\">" + E("פירוט החישוב – " + it.Code) + "</th></tr><tr><th>מס\"ד</th><th>פירוט (חתכים / שכבה)</th><th>יחידה</th><th>כמות</th></tr>");
            int no = 1;
            foreach (var g in Groups(it))
                sb.Append("<tr><td class=\"c\">" + (no++) + "</td><td class=\"r w\">" + E(CellText(it, g)) + "</td><td class=\"r\">" + E(u) + "</td><td class=\"c\">" + N(g.Qty) + "</td></tr>");
            if (Math.Abs(it.Deduct) > 1e-9)
                sb.Append("<tr><td class=\"c\">" + (no++) + "</td><td class=\"r\">הפחתה</td><td class=\"r\">" + E(u) + "</td><td class=\"c\">" + N(-it.Deduct) + "</td></tr>");
            sb.Append("<tr><td class=\"nb\"></td><td class=\"nb\"></td><td class=\"b r\">סה\"כ</td><td class=\"c y\">" + N(it.Sum) + "</td></tr></table></body></html>");
            return sb.ToString();
        }

        public static XTpl SummaryBook(CalcHeader h, IList<CalcItem> items, Dictionary<string, string> dirs, string root)
        {
            // Template row 1 stays as the header, and rows 2 and 3 are the data and total
            // prototypes. Items are written from row 2 onward.
            var xt = new XTpl(XTpl.Resource("summary_template.xlsx")); var s = xt.Sheets[0];
            int[] pd = s.RowStyles(2, 8), ps = s.RowStyles(3, 8);
            double? hd = s.RowHeight(2), hs = s.RowHeight(3);
            s.CutFrom(2);
            int r = 2;
            foreach (var it in items)
            {
                s.Height(r, hd);
                s.Text(r, 1, it.Code, pd[0]); s.Text(r, 2, it.Desc, pd[1]);
                if (it.Price.HasValue) s.Num(r, 3, it.Price.Value, pd[2]); else s.Text(r, 3, "לאישור", pd[2]);
                if (it.ContractQty.HasValue) s.Num(r, 4, it.ContractQty.Value, pd[3]); else s.Blank(r, 4, pd[3]);
                s.Text(r, 5, UnitShort(it), pd[4]);
                // Column F is G−D, cumulative minus contract quantity. Its value uses 0 for a
                // missing contract quantity, matching a formula over the blank D cell.
                s.Formula(r, 6, "G" + r + "-D" + r, it.Sum - it.ContractQty.GetValueOrDefault(), pd[5]);
                s.Num(r, 7, Math.Round(it.Sum, 4), pd[6]);
                if (it.Price.HasValue) s.Formula(r, 8, "G" + r + "*C" + r, it.Sum * it.Price.Value, pd[7]); else s.Blank(r, 8, pd[7]);
                r++;
            }
            s.Height(r, hs);
            for (int c = 1; c <= 8; c++) if (c != 5 && c != 8) s.Blank(r, c, ps[c - 1]);
            s.Text(r, 5, "סה\"כ ", ps[4]);
            // The grand total's value counts a missing price as 0, matching SUM over the blank H
            // cells of unpriced items.
            s.Formula(r, 8, "SUM(H2:H" + (r - 1) + ")", items.Sum(i => i.Sum * i.Price.GetValueOrDefault()), ps[7]);
            s.PrintArea = "A1:H" + r; s.Dimension("A1:H" + r);
            return xt;
        }

        /// <summary>
        /// Embeds two font files as base64 data URIs under one family name, one per weight. A
        /// resource that fails to load gives "" for that weight, and the joined result is cached
        /// even if empty.
        /// </summary>
        static string FontCss()
        {
            string ff(string file, string w)
            {
                try { return "@font-face{font-family:'HR3 DejaVu';font-weight:" + w + ";src:url(data:font/ttf;base64," + Convert.ToBase64String(XTpl.Resource(file)) + ") format('truetype')}"; }
                catch (Exception) { return ""; }
            }
            if (fontCss != null) return fontCss;
            return fontCss = ff("DejaVuSans.ttf", "normal") + ff("DejaVuSans-Bold.ttf", "bold");
        }

        /// <summary>
        /// Lays lines out on absolutely positioned A4 pages measured in points, starting at 72pt.
        /// Each line's wrapped rows are estimated at 5pt per character over 505pt, so a
        /// 250-character line counts ceil(1250/505) = 3 rows. A new page starts when top +
        /// 11.8×rows would pass 800. Top advances by 23.55 plus 11.8 for each extra row.
        /// </summary>
        public static string LinePage(string title, IEnumerable<string> lines)
        {
            var sb = new StringBuilder("<!DOCTYPE html><html dir=\"rtl\" lang=\"he\"><head><meta charset=\"utf-8\"><style>" + FontCss()
                + "@page{size:595.3pt 841.9pt;margin:0}html,body{margin:0;padding:0}body{font-family:'HR3 DejaVu','DejaVu Sans',Arial;direction:rtl;color:#000}"
                + ".pg{position:relative;width:595.3pt;height:841.9pt;overflow:hidden;page-break-after:always}.pg:last-child{page-break-after:auto}"
                + ".t{position:absolute;right:47.6pt;top:27.05pt;font-size:14pt;font-weight:bold;line-height:14pt;white-space:nowrap}"
                + ".l{position:absolute;right:47.6pt;left:40pt;font-size:9.5pt;line-height:11.8pt;text-align:right}.n{unicode-bidi:isolate;direction:ltr}</style></head><body>");
            string pageHead = "<div class=\"pg\"><div class=\"t\">" + E(title) + "</div>";
            double top = 72;
            sb.Append(pageHead);
            foreach (var line in lines)
            {
                int rows = Math.Max(1, (int)Math.Ceiling(line.Length * 5.0 / 505));
                if (top + 11.8 * rows > 800) { sb.Append("</div>").Append(pageHead); top = 72; }
                // Encoding comes before Neg, so the spans Neg adds stay markup while the line text
                // itself is escaped.
                sb.Append("<div class=\"l\" style=\"top:" + (top + 0.65).ToString("0.##", CI) + "pt\">" + Neg(E(line)) + "</div>");
                top += 23.55 + (rows - 1) * 11.8;
            }
            return sb.Append("</div></body></html>").ToString();
        }
        static string Neg(string s) { return NegNum.Replace(s, m => "<span class=\"n\">" + m.Value + "</span>"); }

        /// <summary>
        /// Ordered input for LinePage: the source line, one line per group, an optional deduction
        /// line, then the cumulative, previous and current totals.
        /// </summary>
        public static List<string> CalcLines(CalcHeader h, CalcItem it)
        {
            var list = new List<string> { SourceLine(h, it) };
            string u = U(it);
            foreach (var g in Groups(it)) list.Add(LineText(it, g));
            if (Math.Abs(it.Deduct) > 1e-9) list.Add("הפחתה = " + N2(-it.Deduct) + " " + u);
            list.Add("סה\"כ מצטבר מחושב = " + N2(it.Sum) + " " + u);
            list.Add("מצטבר מחושב = " + N2(it.Sum));
            list.Add("פחות מצטבר קודם = " + N2(it.PrevQty.GetValueOrDefault()));
            list.Add("כמות נוכחית = " + N2(it.Current));
            return list;
        }

        public static string Html(CalcHeader h, CalcItem it, bool summary) { return summary ? ItemSumHtml(h, it) : CalcHtml(h, it); }

        public static string SummaryHtml(CalcHeader h, IList<CalcItem> items)
        {
            // Negative amounts turn red and show their minus after the currency sign, with the
            // absolute value formatted by T2.
            string Cur(double v) { return "<span class=\"n" + (v < 0 ? " red" : "") + "\">₪ " + (v < 0 ? "-" : "") + T2(Math.Abs(v)) + "</span>"; }
            double[] w = { 9.88, 83.5, 13.38, 20, 11.38, 16.12, 13, 15.62 };
            var sb = new StringBuilder("<!DOCTYPE html><html dir=\"rtl\" lang=\"he\"><head><meta charset=\"utf-8\"><style>@page{size:A3 landscape;margin:19mm 18mm}"
                + "body{font-family:David,'David Libre',Arial;font-size:11pt;direction:rtl}table{border-collapse:collapse;table-layout:fixed}"
                + "td{border:0.5pt solid #000;padding:1px 3px;vertical-align:bottom;white-space:nowrap;overflow:hidden}th{border:0.5pt solid #000;font-size:12pt;font-weight:bold;padding:1px 3px;text-align:center;white-space:nowrap}"
                + ".c{text-align:center}.r{text-align:right}.l{text-align:left}.b{font-weight:bold}.n{unicode-bidi:isolate;direction:ltr;display:inline-block}.red{color:#f00}.nb{border:none}</style></head><body><table><colgroup>");
            // Column width in pixels is weight×7+5, so 83.5 gives 590px for the description.
            foreach (var x in w) sb.Append("<col style=\"width:" + (x * 7 + 5).ToString("0", CI) + "px\">");
            sb.Append("</colgroup>"
                + "<tr><th>מס' סעיף</th><th>תיאור</th><th>מחיר ליחידה</th><th>כמות מקורית</th><th>יח' מידה</th><th>תוספת כמות </th><th>כמות עדכנית </th><th>סה\"כ מצטבר נוכחי</th></tr>");
            foreach (var it in items)
            {
                // Difference between cumulative and contract quantity, using 0 when no contract
                // quantity is set.
                double d = it.Sum - it.ContractQty.GetValueOrDefault();
                sb.Append("<tr><td class=\"r\">" + E(it.Code) + "</td><td class=\"r\">" + E(it.Desc) + "</td>"
                    + "<td class=\"l\">" + (it.Price.HasValue ? Cur(it.Price.Value) : "לאישור") + "</td>"
                    + "<td class=\"r\">" + (it.ContractQty.HasValue ? "<span class=\"n\">" + F(it.ContractQty.Value) + "</span>" : "") + "</td>"
                    + "<td class=\"r\">" + E(UnitShort(it)) + "</td>"
                    + "<td class=\"l\">" + Seg(d) + "</td><td class=\"l\">" + Seg(it.Sum, true) + "</td>"
                    + "<td class=\"l\">" + (it.Price.HasValue ? Cur(it.Sum * it.Price.Value) : "") + "</td></tr>");
            }
            sb.Append("<tr><td class=\"nb\"></td><td class=\"nb\"></td><td class=\"nb\"></td><td class=\"nb\"></td><td class=\"b r\">סה\"כ </td><td class=\"nb\"></td><td class=\"nb\"></td>"
                + "<td class=\"b l\">" + Cur(items.Sum(i => i.Sum * i.Price.GetValueOrDefault())) + "</td></tr></table></body></html>");
            return sb.ToString();
        }
        /// <summary>
        /// Wraps a number in an isolated left-to-right span, bold when b is true.
        /// </summary>
        internal static string Seg(double v, bool b = false) { return "<span class=\"n" + (b ? " b" : "") + "\">" + T2(v) + "</span>"; }

        /// <summary>
        /// Matches a td with at most a class attribute whose content is a number, optionally in
        /// &lt;b&gt;, followed by an optional space and a suffix of up to 20 characters without
        /// '&lt;'.
        /// </summary>
        static readonly Regex NumTd = new Regex("<td(?<a>(?: class=\"[^\"]*\")?)>(?<b><b>)?(?<n>-?[\\d,]+(?:\\.\\d+)?)(?<u>(?: [^<]{1,20})?)(?<c></b>)?</td>");

        /// <summary>
        /// Wraps the number, with any bold tags, in an isolated left-to-right span and leaves the
        /// unit suffix outside it. Cells that do not match the pattern are left unchanged.
        /// </summary>
        public static string Ltr(string html) { return NumTd.Replace(html, m => "<td" + m.Groups["a"].Value + "><span dir=\"ltr\" style=\"unicode-bidi:isolate\">"
            + m.Groups["b"].Value + m.Groups["n"].Value + m.Groups["c"].Value + "</span>" + m.Groups["u"].Value + "</td>"); }
        /// <summary>
        /// Null-safe HTML encoding: null becomes "".
        /// </summary>
        static string E(string x) { return WebUtility.HtmlEncode(x ?? ""); }
        /// <summary>
        /// Portrait page header with project, contractor and bill lines that are added only when
        /// non-empty, plus item code, description and basis.
        /// </summary>
        static string Head(CalcHeader h, CalcItem it, string kind)
        {
            return "<!DOCTYPE html><html dir=\"rtl\" lang=\"he\"><head><meta charset=\"utf-8\">" + Css + "</head><body>"
                 + "<h1>פרויקט : " + E(h.Project) + (h.ProjectNo != "" ? " (" + E(h.ProjectNo) + ")" : "") + "</h1>"
                 + "<h2>חישובי כמויות - " + kind + "</h2>"
                 + "<table class=\"hd\"><tr><td>" + (h.Contractor != "" ? "קבלן: " + E(h.Contractor) : "") + "</td><td>"
                 + (h.BillNo != "" ? "חשבון: " + E(h.BillNo) : "") + "</td><td>תאריך: " + E(h.Date)
                 + "</td></tr><tr><td>מס' סעיף: <b>" + E(it.Code) + "</b></td><td colspan=\"2\" class=\"r\">תיאור סעיף: <b>" + E(it.Desc)
                 + "</b></td></tr><tr><td colspan=\"3\" class=\"r\">מבוססת על: " + E(it.BasedOn) + "</td></tr></table><br>";
        }
        /// <summary>
        /// Signature footer that also closes body and html, so it must be the last thing appended.
        /// </summary>
        static string Sig(CalcHeader h)
        {
            return "<div class=\"sig\"><span>הוכן ע\"י: " + E(h.Prepared) + " &nbsp; חתימה: ____________</span>"
                 + "<span>נבדק ע\"י המפקח: ____________ &nbsp; תאריך: ________</span></div></body></html>";
        }

        /// <summary>
        /// Runs the Ltr pass over the finished sketch page so bare numbers in table cells keep
        /// left-to-right order.
        /// </summary>
        public static string SketchHtml(CalcHeader h, CalcItem it)
        {
            return Ltr(SketchHtmlCore(h, it));
        }
        static string LogoUri()
        {
            // Cached after the first call. A failed load is stored as "", so it is neither retried
            // nor thrown to the caller.
            if (logoUri != null) return logoUri;
            try { return logoUri = "data:image/png;base64," + Convert.ToBase64String(XTpl.Resource("ELTAVEX_LOGO_header.png")); }
            catch (Exception) { return logoUri = ""; }
        }
        /// <summary>קנ"מ נקי (תקני) הגדול ביותר שבו התוכנית נכנסת על גיליון.</summary>
        public static int SketchScale(CalcItem it, double wmm, double hmm)
        {
            // Coordinates are read as metres: an extent of w metres at 1:s takes w×1000/s mm. For
            // a 40×10 plan on 257×140 mm, need is max(155.6, 71.4), giving 1:200. No geometry
            // gives 100. A need of 63000 gives 70000. Zero extents are clamped to 1e-6.
            var pts = it.Lines.SelectMany(l => l.Geo).ToList();
            if (pts.Count == 0) return 100;
            double w = Math.Max(1e-6, pts.Max(p => p.X) - pts.Min(p => p.X)), h = Math.Max(1e-6, pts.Max(p => p.Y) - pts.Min(p => p.Y));
            double need = Math.Max(w * 1000 / wmm, h * 1000 / hmm);
            foreach (int s in Scales) if (s >= need) return s;
            return (int)(Math.Ceiling(need / 10000) * 10000);
        }
        /// <summary>פרטי שער הסקיצה (תווית, ערך).</summary>
        public static List<KeyValuePair<string, string>> CoverFields(CalcHeader h, CalcItem it)
        {
            var f = new List<KeyValuePair<string, string>>();
            // Blank values are replaced by a dash, so every label always has a row.
            void A(string k, string v) { f.Add(new KeyValuePair<string, string>(k, string.IsNullOrWhiteSpace(v) ? "—" : v)); }
            A("פרויקט", h.Project); A("מס' פרויקט", h.ProjectNo);
            A("סעיף", it.Code); A("תיאור הסעיף", it.Desc); A("יחידה", UnitShort(it));
            A("חשבון", h.BillNo); A("תאריך", h.Date); A("הוכן ע\"י", h.Prepared);
            return f;
        }
        /// <summary>פרטי השער באנגלית.</summary>
        public static List<KeyValuePair<string, string>> CoverFieldsEn(CalcHeader h, CalcItem it)
        {
            var f = new List<KeyValuePair<string, string>>();
            void A(string k, string v) { f.Add(new KeyValuePair<string, string>(k, string.IsNullOrWhiteSpace(v) ? "-" : v)); }
            A("Project", h.Project); A("Project no.", h.ProjectNo);
            A("Item", it.Code); A("Description", it.Desc); A("Unit", UnitShort(it));
            A("Bill", h.BillNo); A("Date", h.Date); A("Prepared by", h.Prepared);
            // A blank contractor gets a fixed placeholder text instead of the dash.
            A("Contractor", string.IsNullOrWhiteSpace(h.Contractor) ? "קבלן לדוגמה" : h.Contractor);
            return f;
        }
        static string SketchHtmlCore(CalcHeader h, CalcItem it)
        {
            // The scale is chosen to fit 257×140 mm, inside the 257×144 mm drawing box.
            int sc = SketchScale(it, DRW_W, 140);
            string STYLE =
                "<!DOCTYPE html><html dir=\"rtl\" lang=\"he\"><head><meta charset=\"utf-8\"><style>@page{size:A4 landscape;margin:12mm}html,body{margin:0}"
                + "body{font-family:David,'David Libre',Arial;direction:rtl}"
                + ".pg{position:relative;width:273mm;height:186mm;border:0.6mm solid #000;box-sizing:border-box;page-break-after:always;overflow:hidden}.pg:last-child{page-break-after:auto}"
                + ".logo{position:absolute;top:14mm;right:14mm;height:40mm}"
                + ".ct{position:absolute;top:66mm;right:14mm;left:14mm;text-align:center;font-size:24pt;font-weight:bold}"
                + ".cf{position:absolute;top:84mm;right:40mm;left:40mm;border-collapse:collapse;font-size:13pt}"
                + ".cf td,.cf th{border:0.4mm solid #000;padding:2mm 3mm;text-align:right}.cf th{background:#C1F0C8;width:30%}"
                + ".tb{position:absolute;bottom:0;right:0;left:0;height:30mm;border-collapse:collapse;border-top:0.6mm solid #000;font-size:10.5pt;table-layout:fixed}"
                + ".tb td{border:0.3mm solid #000;padding:0.6mm 2mm;vertical-align:top}"
                + ".tb .k{font-size:8pt;color:#333;display:block}.tb .v{font-weight:bold}"
                + ".sv{position:absolute;top:6mm;right:8mm;left:8mm;height:" + DRW_H.ToString("0", CI) + "mm;text-align:center}"
                + ".n{unicode-bidi:isolate;direction:ltr}</style></head><body>";
            var sb = new StringBuilder(STYLE);
            // --- עמוד 1: שער — לוגו, כותרת וטבלת פרטים ---
            sb.Append("<div class=\"pg\">");
            string lg = LogoUri();
            // Without a logo, a text placeholder takes its place on the cover and in the title
            // block.
            if (lg != "") sb.Append("<img class=\"logo\" src=\"" + lg + "\">");
            else sb.Append("<div class=\"logo\" style=\"font-size:22pt;font-weight:bold\">חברת דוגמה</div>");
            sb.Append("<div class=\"ct\">סקיצת חישוב כמויות – סעיף <span class=\"n\">" + E(it.Code) + "</span></div>");
            sb.Append("<table class=\"cf\">");
            foreach (var f in CoverFields(h, it)) sb.Append("<tr><th>" + E(f.Key) + "</th><td>" + E(f.Value) + "</td></tr>");
            sb.Append("</table></div>");
            // --- עמוד 2: שרטוט בקנ"מ + טבלת כותרת ---
            const double MM = 96.0 / 25.4;
            double svgW = DRW_W * MM, svgH = DRW_H * MM;
            // Pixels per drawing unit at scale 1:sc. At 1:200 one metre is 5 mm, 1000/200×3.78,
            // about 18.9 px.
            sb.Append("<div class=\"pg\"><div class=\"sv\">" + Svg(it, svgW, svgH, 1000.0 / sc * MM) + "</div>");
            sb.Append("<table class=\"tb\"><tr>");
            sb.Append("<td style=\"width:24%\" rowspan=\"2\">" + (lg != "" ? "<img src=\"" + lg + "\" style=\"height:24mm;max-width:100%\">" : "חברת דוגמה") + "</td>");
            sb.Append("<td style=\"width:30%\"><span class=\"k\">פרויקט</span><span class=\"v\">" + E(h.Project) + (h.ProjectNo != "" ? " " + E(h.ProjectNo) : "") + "</span></td>");
            sb.Append("<td><span class=\"k\">סעיף</span><span class=\"v n\">" + E(it.Code) + "</span></td><td><span class=\"k\">חשבון</span><span class=\"v\">" + E(h.BillNo == "" ? "—" : h.BillNo) + "</span></td><td><span class=\"k\">תאריך</span><span class=\"v n\">" + E(h.Date) + "</span></td></tr>");
            sb.Append("<tr><td><span class=\"k\">תיאור</span><span class=\"v\">" + E(it.Desc) + "</span></td><td><span class=\"k\">קנ\"מ</span><span class=\"v n\">1:" + sc + "</span></td><td><span class=\"k\">גיליון</span><span class=\"v\">2 מתוך 2</span></td><td><span class=\"k\">הוכן ע\"י</span><span class=\"v\">" + E(h.Prepared == "" ? "—" : h.Prepared) + "</span></td></tr></table></div>");
            return sb.Append("</body></html>").ToString();
        }
        /// <summary>
        /// With no fixedScale, the drawing is fitted into W×H with 40 px margins on every side. It
        /// is then centred using ox and oy. sy flips Y because SVG y grows downward.
        /// </summary>
        public static string Svg(CalcItem it, double W = 1000, double H = 400, double fixedScale = 0)
        {
            var CI = CultureInfo.InvariantCulture;
            var pts = it.Lines.SelectMany(l => l.Geo).ToList(); if (pts.Count == 0) return "";
            double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
            double sc = fixedScale > 0 ? fixedScale : Math.Min((W - 80) / Math.Max(1e-6, x1 - x0), (H - 80) / Math.Max(1e-6, y1 - y0));
            double ox = (W - (x1 - x0) * sc) / 2, oy = (H - (y1 - y0) * sc) / 2;
            var sb = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"" + W.ToString(CI) + "\" height=\"" + H.ToString(CI) + "\" style=\"direction:ltr\" font-family=\"David,Arial\">");
            int len = 0;
            var dimPlaced = new List<double[]>();
            foreach (var l in it.Lines)
            {
                if (l.Geo.Count == 0) continue;
                bool neg = l.Qty < 0;
                // Lines with negative quantity are drawn red. Length and count items are unfilled,
                // and others get a light blue fill.
                sb.Append("<polyline fill=\"" + (neg ? "rgba(255,0,0,0.12)" : it.Kind == QtyKind.Length || it.Kind == QtyKind.Count ? "none" : "rgba(0,120,255,0.12)") + "\" stroke=\"" + (neg ? "#c00" : "#0050c8") + "\" stroke-width=\"2\" points=\""
                    + string.Join(" ", l.Geo.Select(p => sx(p.X) + "," + sy(p.Y))) + "\"/>");
                // מידות אורך על המקטעים — רק למקטעים ארוכים דיים ועד 300 מידות בסקיצה.
                if (it.Kind != QtyKind.Count && l.Geo.Count <= 60)
                    for (int i = 0; i + 1 < l.Geo.Count && len < 300; i++)
                    {
                        var a = l.Geo[i]; var d = l.Geo[i + 1];
                        double L = (d - a).Len; if (L * sc < 30) continue;
                        len++;
                        double mx = (a.X + d.X) / 2, my = (a.Y + d.Y) / 2;
                        sb.Append("<text x=\"" + sx(mx) + "\" y=\"" + sy(my) + "\" font-size=\"12\" fill=\"#a07000\" text-anchor=\"middle\" dy=\"-4\">" + L.ToString("0.00", CI) + "</text>");
                    }
                // The mark label starts at the average of the line's points. LabelSpot works in
                // scaled units and may move it, then the result is divided back by sc. Its box is
                // estimated at 9 per character plus 8 wide and 18 high.
                var cx = l.Geo.Average(p => p.X); var cy = l.Geo.Average(p => p.Y);
                var s = LabelSpot(dimPlaced, cx * sc, cy * sc, l.Mark.Length * 9 + 8, 18);
                cx = s.X / sc; cy = s.Y / sc;
                sb.Append("<text x=\"" + sx(cx) + "\" y=\"" + sy(cy) + "\" font-size=\"14\" font-weight=\"bold\" fill=\"#c00000\" text-anchor=\"middle\" dy=\"17\" stroke=\"#fff\" stroke-width=\"3\" paint-order=\"stroke\">" + E(l.Mark) + "</text>");
            }
            return sb.Append("</svg>").ToString();
            // Local functions reach sc, ox, oy, x0, y0 and H, which are set before the first call.
            // They output one decimal.
            string sx(double x) { return (ox + (x - x0) * sc).ToString("0.#", CI); }
            string sy(double y) { return (H - oy - (y - y0) * sc).ToString("0.#", CI); }
        }
        /// <summary>מיקום לתגית — סליל סביב המקור עד שאין חפיפה.</summary>
        public static V2 LabelSpot(List<double[]> placed, double x, double y, double w, double h)
        {
            // Try i sits at angle 0.9·i radians and radius h·(1+i/4), with radius 0 on the first
            // try. A spot is free when its box does not overlap any placed box on both axes, and
            // the first free spot is recorded and returned.
            for (int i = 0; i < 64; i++)
            {
                double a = i * 0.9, r = i == 0 ? 0 : h * (1 + i / 4.0);
                double px = x + Math.Cos(a) * r, py = y + Math.Sin(a) * r;
                bool hit = placed.Any(b => Math.Abs(b[0] - px) < (b[2] + w) / 2 && Math.Abs(b[1] - py) < (b[3] + h) / 2);
                if (!hit) { placed.Add(new[] { px, py, w, h }); return new V2(px, py); }
            }
            // After 64 failed tries the original spot is used anyway, and it is still recorded so
            // later labels avoid it.
            placed.Add(new[] { x, y, w, h }); return new V2(x, y);
        }
    }
}
