/*
 * Reads .xlsx files directly as a zip of XML parts. Open loads the workbook, maps each sheet to
 * its zip entry through the workbook relationships, and loads the shared string table. Read then
 * reopens the file and parses one sheet into a SheetData. Open must come first, because
 * shared-string cells in Read index into Shared. A SheetData stores only non-empty cells, keyed by
 * 1-based row and column, together with its merged ranges.
 */
using System.Globalization;
namespace SelteRio.V3;

/// <summary>
/// Text always holds a display string. Num is set only for cells parsed as numbers.
/// </summary>
public class XCellV { public int R, C; public string Text = "", Formula, Style; public double? Num; }

public class SheetData
{
    public string Name, Part;
    public bool Rtl;
    public Dictionary<long, XCellV> Cells = new();
    public List<int[]> Merges = new(); // r1,c1,r2,c2
    public int MaxRow, MaxCol;
    /// <summary>
    /// Packs the row above 20 bits and the column into the low bits. For example, (3,2) gives
    /// 3&lt;&lt;20|2, which is 3145730. Columns must stay below 2^20 for keys to stay distinct.
    /// </summary>
    public static long Key(int r, int c) => (long)r << 20 | (uint)c;
    public XCellV Get(int r, int c) => Cells.TryGetValue(Key(r, c), out var v) ? v : null;
    public string T(int r, int c)
    {
        var v = Get(r, c);
        // When a cell is empty, T looks through the merge list for a range covering it and returns
        // that range's top-left text.
        if (v != null && (v.Text ?? "") != "") return v.Text;
        foreach (var m in Merges)                       // merged shares anchor text
            if (r >= m[0] && r <= m[2] && c >= m[1] && c <= m[3] && (m[0] != r || m[1] != c))
                return Get(m[0], m[1])?.Text ?? "";
        return "";
    }
}

public static class XRef
{
    /// <summary>
    /// Converts a number to bijective base-26 letters. For 28, the remainder 1 gives 'B', then 1
    /// gives 'A', so the result is "AB".
    /// </summary>
    public static string Col(int c) { string s = ""; while (c > 0) { int r = (c - 1) % 26; s = (char)('A' + r) + s; c = (c - 1) / 26; } return s; }
    public static string A1(int r, int c) => Col(c) + r;
    /// <summary>
    /// Leading letters build the column and the rest is read as the row. "AB12" gives c=28 and
    /// r=12. A reference with no digits gives r=0.
    /// </summary>
    public static void Parse(string a1, out int r, out int c)
    { int i = 0; c = 0; while (i < a1.Length && char.IsLetter(a1[i])) { c = c * 26 + (char.ToUpperInvariant(a1[i]) - 'A' + 1); i++; } r = i < a1.Length ? int.Parse(a1[i..], CultureInfo.InvariantCulture) : 0; }
}

/// <summary>OpenXML (.xlsx) reader — no Excel.</summary>
public class XlsxDoc
{
    static readonly System.Xml.Linq.XNamespace NS = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly System.Xml.Linq.XNamespace RNS = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public string Path;
    public List<string[]> Sheets = new();     // name, part
    public List<string> Shared = new();

    static System.Xml.Linq.XDocument Load(System.IO.Compression.ZipArchive z, string part)
    {
        // A missing part makes GetEntry return null, so Open throws.
        using var s = z.GetEntry(part).Open();
        return System.Xml.Linq.XDocument.Load(s);
    }

    public static XlsxDoc Open(string path)
    {
        var doc = new XlsxDoc { Path = path };
        // ReadWrite sharing lets the file open while another process still holds it for writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var z = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read);

        var wb = Load(z, "xl/workbook.xml");
        var rels = Load(z, "xl/_rels/workbook.xml.rels");
        var relMap = new Dictionary<string, string>();
        foreach (var r in rels.Root.Elements())
        {
            string t = (string)r.Attribute("Target");
            // Maps relationship targets to zip entry names. "/xl/worksheets/sheet1.xml" loses its
            // leading slash, and "worksheets/sheet1.xml" gets "xl/" added.
            t = t.StartsWith("/") ? t[1..] : t.StartsWith("xl/") ? t : "xl/" + t;
            relMap[(string)r.Attribute("Id")] = t;
        }
        // Sheets keep workbook order, and this index is what Read and ColMap.SheetIndex use.
        foreach (var s in wb.Root.Element(NS + "sheets").Elements(NS + "sheet"))
            doc.Sheets.Add(new[] { (string)s.Attribute("name"), relMap[(string)s.Attribute(RNS + "id")] });

        if (z.GetEntry("xl/sharedStrings.xml") != null)
        {
            var ss = Load(z, "xl/sharedStrings.xml");
            foreach (var si in ss.Root.Elements(NS + "si"))
                doc.Shared.Add(string.Concat(si.Descendants(NS + "t").Select(t => t.Value)));
        }
        return doc;
    }

    public SheetData Read(int idx)
    {
        var sd = new SheetData { Name = Sheets[idx][0], Part = Sheets[idx][1] };
        using var fs = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var z = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read);
        var x = Load(z, sd.Part);
        // Only the first sheetView is checked for right-to-left display.
        string rtl = (string)x.Root.Element(NS + "sheetViews")?.Element(NS + "sheetView")?.Attribute("rightToLeft");
        sd.Rtl = rtl == "1" || rtl == "true";
        foreach (var c in x.Root.Descendants(NS + "c"))
        {
            XRef.Parse((string)c.Attribute("r"), out int r, out int col);
            var v = new XCellV { R = r, C = col, Style = (string)c.Attribute("s"), Formula = c.Element(NS + "f")?.Value };
            string t = (string)c.Attribute("t");
            string raw = c.Element(NS + "v")?.Value;
            // Cells are handled by type: shared string, inline string, formula string or error,
            // and otherwise numeric. Boolean cells fall into the numeric branch. Numbers also get
            // text with up to eight decimals, so "3.50000000001" becomes "3.5".
            if (t == "s" && raw != null) v.Text = Shared[int.Parse(raw, CultureInfo.InvariantCulture)];
            else if (t == "inlineStr") v.Text = string.Concat(c.Descendants(NS + "t").Select(e => e.Value));
            else if (t == "str" || t == "e") v.Text = raw ?? "";
            else if (raw != null && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) { v.Num = d; v.Text = d.ToString("0.########", CultureInfo.InvariantCulture); }
            v.Text = (v.Text ?? "").Trim();
            // Cells with no text, number or formula are not stored and do not extend MaxRow or
            // MaxCol.
            if (v.Text == "" && v.Num == null && v.Formula == null) continue;
            sd.Cells[SheetData.Key(r, col)] = v;
            sd.MaxRow = Math.Max(sd.MaxRow, r); sd.MaxCol = Math.Max(sd.MaxCol, col);
        }
        var mc = x.Root.Element(NS + "mergeCells");
        if (mc != null) foreach (var m in mc.Elements(NS + "mergeCell"))
            {
                string[] pr = ((string)m.Attribute("ref")).Split(':');
                // A single-cell reference without a colon uses the same cell for both corners.
                XRef.Parse(pr[0], out int a, out int b); XRef.Parse(pr.Length > 1 ? pr[1] : pr[0], out int c, out int d);
                sd.Merges.Add(new[] { a, b, c, d });
            }
        return sd;
    }
}
