/*
 * Opens an .xlsx template held as bytes, keeps every zip entry's raw bytes in their original
 * order, and parses the workbook and each sheet part found through the workbook relationships.
 * Callers edit sheets through XSheet, which writes cells, styles, row heights, merges and print
 * areas straight into each sheet's XML. Save serializes the edited sheet documents and the
 * workbook over their part bytes, rewrites the print-area defined names, drops the calculation
 * chain and zips every part, in the kept order, into a file that must not exist yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace SelteRio.V3;

/// <summary>
/// Template-driven report writer. A workbook authored in Excel is read, its sheet parts are
/// edited in memory, and the result is saved as a NEW file. Parts that are not touched
/// (formulas, conditional formatting, validations, charts, styles) are written back unchanged.
/// Never overwrites: if the target exists it is an error.
/// </summary>
public class XTpl
{
    /// <summary>
    /// SpreadsheetML main namespace used for every workbook and worksheet element looked up or
    /// created here.
    /// </summary>
    static readonly XNamespace N = (XNamespace)
        "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>Reads a template from the assembly resources; if it is not embedded, falls back
    /// to Resources/BOQ3 beside the assembly.</summary>
    public static byte[] Resource(string name)
    {
        var asm = typeof(XTpl).Assembly;
        // Manifest names carry the assembly's namespace and folder path as a prefix, so the match
        // is on the "BOQ3.name" suffix.
        string res = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("BOQ3." + name, StringComparison.OrdinalIgnoreCase));
        if (res == null)
        {
            string side = Path.Combine(Path.GetDirectoryName(asm.Location) ?? "", "Resources", "BOQ3", name);
            if (File.Exists(side)) return File.ReadAllBytes(side);
            throw new FileNotFoundException("template " + name);
        }
        using var s = asm.GetManifestResourceStream(res)!; using var ms = new MemoryStream();
        s.CopyTo(ms); return ms.ToArray();
    }

    /// <summary>
    /// Raw bytes of every zip entry keyed by its full name; Save overwrites only the parts it
    /// regenerates.
    /// </summary>
    private readonly Dictionary<string, byte[]> parts = new(StringComparer.Ordinal);
    private readonly List<string> order = new();
    /// <summary>
    /// The sheet elements handed to each XSheet live inside this document, so a rename through Name
    /// reaches workbook.xml when Save serializes it.
    /// </summary>
    private XDocument wb;

    public XTpl(byte[] xlsx)
    {
        using var zip = new ZipArchive(new MemoryStream(xlsx), ZipArchiveMode.Read);
        foreach (var e in zip.Entries)
        {
            using var s = e.Open(); using var ms = new MemoryStream();
            s.CopyTo(ms); parts[e.FullName] = ms.ToArray(); order.Add(e.FullName);
        }
        wb = XDocument.Load(new MemoryStream(parts["xl/workbook.xml"]));
        // map sheet -> part path
        var rels = XDocument.Load(new MemoryStream(parts["xl/_rels/workbook.xml.rels"]));
        var R = (XNamespace)"http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        foreach (var sh in wb.Root!.Element(N + "sheets")!.Elements(N + "sheet"))
        {
            string rid = (string)sh.Attribute(R + "id")!;
            // First throws if no relationship has the sheet's id.
            string target = (string)rels.Root!.Elements().First(r => (string)r.Attribute("Id") == rid)
                .Attribute("Target")!;
            // Relative targets are resolved against xl/: "worksheets/sheet1.xml" becomes
            // "xl/worksheets/sheet1.xml", while "/xl/worksheets/sheet2.xml" loses its leading
            // slash.
            string part = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
            // Sheets follow the order of the workbook's sheets element, so list index i is the
            // localSheetId that Save writes.
            Sheets.Add(new XSheet(this, sh, part,
                XDocument.Load(new MemoryStream(parts[part]))));
        }
    }

    public readonly List<XSheet> Sheets = new();

    public void Save(string path)
    {
        // The check comes before any part is rewritten, so a refused save leaves the in-memory
        // state unchanged.
        if (File.Exists(path)) throw new IOException("exists (never overwrite): " + path);
        // Until this point sheet edits exist only in the XDocuments.
        foreach (var s in Sheets) parts[s.Part] = Bytes(s.Doc);
        // print areas (definedNames) carried by local sheetIds
        var defined = wb.Root!.Element(N + "definedNames");
        // A new definedNames goes directly after sheets, the place the workbook schema gives it.
        if (defined == null) { defined = new XElement(N + "definedNames"); wb.Root.Element(N + "sheets")!.AddAfterSelf(defined); }
        // All existing print areas are removed first, so a sheet whose PrintArea is null ends up
        // with none, even if the template had one.
        defined.Elements().Where(e => (string)e.Attribute("name") == "_xlnm.Print_Area").Remove();
        // Each reference is made absolute and prefixed with the quoted sheet name: "A1:H40" on
        // sheet Q'1 becomes 'Q''1'!$A$1:$H$40 ("$$" is a literal dollar, "$1" and "$2" the
        // groups).
        for (int i = 0; i < Sheets.Count; i++)
            if (Sheets[i].PrintArea != null)
                defined.Add(new XElement(N + "definedName",
                    new XAttribute("name", "_xlnm.Print_Area"), new XAttribute("localSheetId", i),
                    "'" + Sheets[i].Name.Replace("'", "''") + "'!" +
                    System.Text.RegularExpressions.Regex.Replace(Sheets[i].PrintArea, @"([A-Z]+)(\d+)", "$$$1$$$2")));
        // If no print area was added, the empty element is dropped rather than written.
        if (!defined.HasElements) defined.Remove();
        parts["xl/workbook.xml"] = Bytes(wb);
        // The calculation chain lists the template's formula cells, some of which the edits may
        // have removed; it is dropped with its relationship and content type, and Excel rebuilds it.
        if (parts.Remove("xl/calcChain.xml"))
        {
            order.Remove("xl/calcChain.xml");
            foreach (string p in new[] { "xl/_rels/workbook.xml.rels", "[Content_Types].xml" })
            {
                var d = XDocument.Load(new MemoryStream(parts[p]));
                // This matches the relationship whose Target, or the content-type Override whose
                // PartName, ends in calcChain.xml.
                d.Root!.Elements().Where(e => ((string?)e.Attribute("Target") ?? (string?)e.Attribute("PartName") ?? "").EndsWith("calcChain.xml")).Remove();
                parts[p] = Bytes(d);
            }
        }
        using var fs = new FileStream(path, FileMode.CreateNew);   // CreateNew = never overwrite
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create);
        foreach (string name in order)                 // part order preserved => byte-identical where untouched
        {
            using var s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            s.Write(parts[name], 0, parts[name].Length);
        }
    }

    /// <summary>
    /// DisableFormatting writes no added indentation, so text in cells gains no whitespace.
    /// </summary>
    static byte[] Bytes(XDocument d)
    { using var ms = new MemoryStream(); d.Save(ms, SaveOptions.DisableFormatting); return ms.ToArray(); }

    /// <summary>
    /// Wraps one worksheet part; every write goes directly into Doc, which Save serializes.
    /// </summary>
    public class XSheet
    {
        public readonly string Part;
        public readonly XDocument Doc;
        public string? PrintArea;
        /// <summary>
        /// data caches the sheetData element that every row lookup scans.
        /// </summary>
        private readonly XElement sheetEl, data;

        public XSheet(XTpl t, XElement sh, string part, XDocument doc)
        {
            sheetEl = sh; Part = part; Doc = doc; data = doc.Root!.Element(N + "sheetData")!;
        }
        public string Name
        {
            get => (string)sheetEl.Attribute("name")!;
            // Names are cut to 31 characters, Excel's limit for a sheet name.
            set => sheetEl.SetAttributeValue("name", value.Length > 31 ? value[..31] : value);
        }

        // ---- low level geometry ----
        private XElement Row(int r, bool create = true)
        {
            // Rows are kept ascending by r: a new row goes after the last row with a smaller
            // number, or first if there is none (rows 2 and 5, new row 4 goes after 2).
            var row = data.Elements(N + "row")
                          .FirstOrDefault(e => (int)e.Attribute("r")! == r);
            if (row == null && create)
            {
                row = new XElement(N + "row", new XAttribute("r", r));
                var first = data.Elements(N + "row")
                                .LastOrDefault(e => (int)e.Attribute("r")! < r);
                if (first == null) data.AddFirst(row); else first.AddAfterSelf(row);
            }
            // With create false this returns null for a missing row; the null-forgiving operator
            // does not prevent that.
            return row!;
        }
        public static string Ref(int r, int c)
        {
            string letters = ""; int col = c;
            while (col > 0)
            {
                // Bijective base 26: for c=28, rem 1 gives 'B', col becomes 1, rem 0 gives 'A', so
                // Ref(3,28) is "AB3".
                int rem = (col - 1) % 26; letters = ((char)('A' + rem)) + letters; col = (col - 1) / 26;
            }
            return letters + r;
        }
        private static int Col(string rf)
        {
            // Reads the leading capital letters back: "AB3" gives 1*26+2 = 28.
            int c = 0;
            foreach (char ch in rf)
                if (ch >= 'A' && ch <= 'Z') c = c * 26 + (ch - 'A' + 1); else break;
            return c;
        }
        private XElement Cell(int r, int c)
        {
            var row = Row(r);
            string rf = Ref(r, c);
            var cell = row.Elements(N + "c").FirstOrDefault(e => (string)e.Attribute("r") == rf);
            if (cell == null)
            {
                cell = new XElement(N + "c", new XAttribute("r", rf));
                // Cells are kept ascending by column inside the row, just as rows are inside
                // sheetData.
                var first = row.Elements(N + "c")
                    .LastOrDefault(e => Col((string)e.Attribute("r")!) < c);
                if (first == null) row.AddFirst(cell); else first.AddAfterSelf(cell);
            }
            return cell;
        }
        /// <summary>
        /// Returns the cell's style index, or 0 when the row, the cell or its s attribute is
        /// missing; it creates nothing.
        /// </summary>
        public int S(int r, int c) =>
            (int?)Row(r, false)?.Elements(N + "c")
                .FirstOrDefault(e => (string)e.Attribute("r") == Ref(r, c))?.Attribute("s") ?? 0;

        // ---- reads ----
        public int[] RowStyles(int r, int n)
        { var s = new int[n]; for (int c = 1; c <= n; c++) s[c - 1] = S(r, c); return s; }
        /// <summary>
        /// Null when the row or its ht attribute is missing, which matches Height's pass-through
        /// case.
        /// </summary>
        public double? RowHeight(int r) => (double?)Row(r, false)?.Attribute("ht");

        /// <summary>Data truncation: removes all rows from r on, and the merges that start there.</summary>
        public void CutFrom(int r)
        {
            // For merges, only the first number in the range (the start row) is tested, so "A3:C7"
            // survives CutFrom(5).
            data.Elements(N + "row").Where(e => (int)e.Attribute("r")! >= r).Remove();
            var m = Doc.Root!.Element(N + "mergeCells");
            if (m != null)
            {
                m.Elements().Where(e =>
                    int.Parse(System.Text.RegularExpressions.Regex.Match((string)e.Attribute("ref")!, @"\d+").Value) >= r).Remove();
                m.SetAttributeValue("count", m.Elements().Count());
            }
        }
        public void Height(int r, double? ht)
        {
            if (ht != null)
            {
                var row = Row(r);
                row.SetAttributeValue("ht", ht.Value.ToString(CultureInfo.InvariantCulture));
                // Marks the height as set by hand, not derived from content.
                row.SetAttributeValue("customHeight", 1);
            }
            // ht==null: pass-through, keep the source row's own height/custom flag.
        }

        private void Clear(XElement c, int s)
        {
            // Removes value, formula, inline string and type and sets the style, so Blank leaves a
            // styled empty cell.
            c.RemoveNodes(); c.Attribute("t")?.Remove(); c.SetAttributeValue("s", s);
        }
        public void Text(int r, int c, string? v, int s)
        {
            var cell = Cell(r, c); Clear(cell, s);
            if (string.IsNullOrEmpty(v)) return;      // empty-valued cells carry no node (validator-safe)
            // The string is stored inline, leaving the shared-strings part untouched; xml:space
            // preserve keeps leading and trailing spaces.
            cell.SetAttributeValue("t", "inlineStr");
            cell.Add(new XElement(N + "is", new XElement(N + "t",
                new XAttribute(XNamespace.Xml + "space", "preserve"), v)));
        }
        public void Num(int r, int c, double v, int s)
        {
            var cell = Cell(r, c); Clear(cell, s);
            // "R" round-trips the double, and the invariant culture keeps '.' as the decimal
            // separator.
            cell.Add(new XElement(N + "v", v.ToString("R", CultureInfo.InvariantCulture)));
        }
        public void Formula(int r, int c, string f, double cached, int s)
        {
            var cell = Cell(r, c); Clear(cell, s);
            // The formula comes before its cached value, as the schema orders them; Excel shows
            // the cached value until it recalculates.
            cell.Add(new XElement(N + "f", f));
            cell.Add(new XElement(N + "v", cached.ToString("R", CultureInfo.InvariantCulture)));
        }
        public void Blank(int r, int c, int s) => Clear(Cell(r, c), s);

        // ---- formatting ----
        public void Merge(int r1, int c1, int r2, int c2)
        {
            var mc = Doc.Root!.Element(N + "mergeCells");
            // A new mergeCells goes after the last element the schema puts before it (sheetData,
            // sheetProtection, autoFilter, ...), so the sheet keeps its required order.
            string[] before = { "sheetData", "sheetCalcPr", "sheetProtection", "protectedRanges", "scenarios", "autoFilter", "sortState", "dataConsolidate", "customSheetViews" };
            if (mc == null) { mc = new XElement(N + "mergeCells"); Doc.Root.Elements().Last(e => before.Contains(e.Name.LocalName)).AddAfterSelf(mc); }
            mc.Add(new XElement(N + "mergeCell", new XAttribute("ref", Ref(r1, c1) + ":" + Ref(r2, c2))));
            mc.SetAttributeValue("count", mc.Elements().Count());
        }
        /// <summary>
        /// Does nothing when the template sheet has no dimension element.
        /// </summary>
        public void Dimension(string rf) => Doc.Root!.Element(N + "dimension")?.SetAttributeValue("ref", rf);
    }
}
