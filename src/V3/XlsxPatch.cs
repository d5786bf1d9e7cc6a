/*
 * Writes quantities into a copy of a workbook. The source is copied to dst, the sheet part is
 * resolved from the copy, and the zip is opened for update. Each requested row gets a number in
 * the Qty column, and a Qty*Price formula in the Total column where one is missing. Then the
 * cached values of all formula cells are removed, full recalculation on load is set, and
 * calcChain.xml is deleted along with its references. Cell finds or inserts rows and cells in
 * sorted order.
 */
using System.IO.Compression;
using System.Xml.Linq;
namespace SelteRio.V3;

/// <summary>
/// QTO write-back into a .xlsx COPY (never the original).
/// Writes only quantities (numeric) on chosen rows; adds a total formula where missing, sets
/// <c>fullCalcOnLoad=1</c>; removes cached calcChain.xml.
/// </summary>
public static class XlsxPatch
{
    static readonly System.Xml.Linq.XNamespace NS = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    static System.Xml.Linq.XDocument Get(ZipArchive z, string p)
    {
        using var s = z.GetEntry(p).Open();
        return System.Xml.Linq.XDocument.Load(s);
    }
    static void Put(ZipArchive z, string p, System.Xml.Linq.XDocument x)
    {
        // An entry is replaced by deleting it and creating a fresh one.
        z.GetEntry(p)?.Delete();
        using var s = z.CreateEntry(p, CompressionLevel.Optimal).Open();
        x.Save(s);
    }

    /// <summary>qtyByRow: spreadsheet row → quantity. Returns cells written.</summary>
    public static int Write(string src, string dst, ColMap m, IDictionary<int, double> qtyByRow)
    {
        // Paths are compared in full and case-insensitively, so dst cannot name the source file.
        if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("destination must differ from source");
        if (File.Exists(dst)) throw new IOException("destination exists (never overwrite): " + dst);
        File.Copy(src, dst);

        // m.SheetIndex must come from a ColMap detected on this same workbook, or the wrong part
        // is patched.
        var doc = XlsxDoc.Open(dst);              // resolve sheet part from the copy
        string part = doc.Sheets[m.SheetIndex][1];

        int written = 0;
        using (var z = ZipFile.Open(dst, ZipArchiveMode.Update))
        {
            var x = Get(z, part);
            var sd = x.Root.Element(NS + "sheetData");
            foreach (var kv in qtyByRow)
            {
                var cell = Cell(sd, kv.Key, m.Qty, create: true);
                // Removing the child nodes and the type attribute turns the cell into a plain
                // number and drops any formula or shared-string reference. The style attribute is
                // kept.
                cell.RemoveNodes(); cell.Attribute("t")?.Remove();
                // The value is rounded to four decimals, so 12.345678 is written as "12.3457" and
                // 5.0 as "5".
                cell.Add(new System.Xml.Linq.XElement(NS + "v", Math.Round(kv.Value, 4).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)));
                written++;

                // total stays formula-driven; ensure it exists as formula if column present and cell missing or not a formula
                if (m.Total > 0 && m.Price > 0)
                {
                    var tot = Cell(sd, kv.Key, m.Total, create: false);
                    // An existing formula is left alone. A constant or missing total becomes, for
                    // row 15 with Qty in F and Price in E, "F15*E15".
                    if (tot == null || tot.Element(NS + "f") == null)
                    {
                        tot = Cell(sd, kv.Key, m.Total, create: true);
                        tot.RemoveNodes(); tot.Attribute("t")?.Remove();
                        tot.Add(new System.Xml.Linq.XElement(NS + "f", XRef.A1(kv.Key, m.Qty) + "*" + XRef.A1(kv.Key, m.Price)));
                    }
                }
            }

            // formula cells: drop cached values so they are recalculated on load
            foreach (var c in sd.Descendants(NS + "c").Where(c => c.Element(NS + "f") != null).ToList())
                c.Element(NS + "v")?.Remove();
            // The edited sheet XML is written back before the workbook part is touched.
            Put(z, part, x);

            var wbx = Get(z, "xl/workbook.xml");
            var calcPr = wbx.Root.Element(NS + "calcPr");
            // If the workbook has no calcPr element, one is appended at the end of its root.
            if (calcPr == null) { calcPr = new System.Xml.Linq.XElement(NS + "calcPr"); wbx.Root.Add(calcPr); }
            calcPr.SetAttributeValue("fullCalcOnLoad", "1");
            Put(z, "xl/workbook.xml", wbx);

            // Besides deleting the calcChain part, its content-type override and relationship are
            // removed so the package has no references to a deleted part.
            if (z.GetEntry("xl/calcChain.xml") != null)
            {
                z.GetEntry("xl/calcChain.xml").Delete();
                var ct = Get(z, "[Content_Types].xml");
                ct.Root.Elements().Where(o => ((string)o.Attribute("PartName") ?? "").EndsWith("calcChain.xml")).Remove();
                Put(z, "[Content_Types].xml", ct);
                var rels = Get(z, "xl/_rels/workbook.xml.rels");
                rels.Root.Elements().Where(o => ((string)o.Attribute("Target") ?? "").EndsWith("calcChain.xml")).Remove();
                Put(z, "xl/_rels/workbook.xml.rels", rels);
            }
        }
        return written;
    }

    static System.Xml.Linq.XElement Cell(System.Xml.Linq.XElement sd, int r, int c, bool create)
    {
        var row = sd.Elements(NS + "row").FirstOrDefault(e => (int)e.Attribute("r") == r);
        if (row == null)
        {
            if (!create) return null;
            row = new System.Xml.Linq.XElement(NS + "row", new System.Xml.Linq.XAttribute("r", r));
            // A new row is placed after the last row with a lower number, or first if there is
            // none.
            var after = sd.Elements(NS + "row").LastOrDefault(e => (int)e.Attribute("r") < r);
            if (after == null) sd.AddFirst(row); else after.AddAfterSelf(row);
        }
        string rf = XRef.A1(r, c);
        var cell = row.Elements(NS + "c").FirstOrDefault(e => (string)e.Attribute("r") == rf);
        if (cell != null || !create) return cell;
        cell = new System.Xml.Linq.XElement(NS + "c", new System.Xml.Linq.XAttribute("r", rf));
        // keep cells ordered by column
        var after2 = row.Elements(NS + "c").LastOrDefault(e => { XRef.Parse((string)e.Attribute("r"), out _, out int cc); return cc < c; });
        // A new cell goes after the last cell with a lower column, or first in the row.
        if (after2 == null) row.AddFirst(cell); else after2.AddAfterSelf(cell);
        // The spans hint is dropped because the new cell may lie outside the declared range.
        row.Attribute("spans")?.Remove();
        return cell;
    }
}
