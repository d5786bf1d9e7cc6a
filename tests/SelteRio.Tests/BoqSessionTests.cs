using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelteRio.Boq;
using SelteRio.V3;
using Xunit;

namespace SelteRio.Tests;

/// <summary>Session quantities (JOBS B1-B9) through the console host, in English, and the rules under them.</summary>
public sealed class BoqSessionTests
{
    static readonly string[] Site =
    {
        "LayerTableRecord h=90 o=2 name=\"Elralia_Curb\"",
        "LayerTableRecord h=91 o=2 name=\"Elralia_Signs\"",
        "LayerTableRecord h=92 o=2 name=\"Elralia_Tactile_Yellow\"",
        "Line h=100 o=13 layer=\"Elralia_Curb\" start=0,-5 end=30,-5",
        "Polyline h=101 o=13 layer=\"Elralia_Curb\" vertices=[0,-8 10,-8 10,-12]",
        "Circle h=102 o=13 layer=\"Elralia_Signs\" center=40,0 radius=0.5",
        "DBText h=103 o=13 layer=\"Elralia_Signs\" text=\"301\" position=40,2 height=0.5",
        "Polyline h=104 o=13 layer=\"Elralia_Tactile_Yellow\" closed=1 vertices=[50,0 54,0 54,2 50,2]",
        "Hatch h=106 o=13 layer=\"Elralia_Tactile_Yellow\" loops=[\"1|56,0;59,0;59,2;56,2\"]",
        "Polyline h=105 o=13 layer=\"0\" closed=1 vertices=[60,0 70,0 70,10 60,10]",
    };
    static string Run(string home, params string[] lines) =>
        Host.Run(home, new[] { "DDP_LANG" }.Concat(lines), Drawing.Write(home, "site.dwg", Site));

    [Fact]
    public void TemplateExportsLoadsAndChoosesItems()
    {
        string home = Host.NewHome(), bad = Path.Combine(home, "bad.json");
        File.WriteAllText(bad, "{broken");
        string json = Path.Combine(home, ".config", "SelteRio", "boq_template.json");
        string o = Run(home, "HRQM", "Export", "DDP_BOQ_TEMPLATE", "Load", json, "HRQM", "Item", "02.02",
                       "HRQM", "Item", "99.99", "HRQM", "Load", bad, "HRQM", "Load", Path.Combine(home, "none.json"));
        Assert.Contains("[OK] Sample template saved for editing: " + json, o);
        Assert.Contains("[OK] 9 items loaded.", o);
        Assert.Contains("[OK] 02.02", o);
        Assert.Contains("[!] Item code not in template.", o);
        Assert.Contains("[!] BOQ template is not valid JSON: bad.json", o);
        Assert.Contains("[!] BOQ template not found: ", o);
        Assert.Equal(BoqTemplate.Default().Items.Select(i => i.Code), BoqTemplate.Load(json).Items.Select(i => i.Code));
    }

    [Fact]
    public void RunMeasuresEveryItemAndTagsEachElement()
    {
        string o = Run(Host.NewHome(), "HRPL", "80,0", "85,0", "HRBK", "2", "0,300", "0", "HRQR", "Site A");
        Assert.Contains("  01.01                  2.00 pcs  x2", o);     // the stalls, not their fills
        Assert.Contains("  01.04                  3.20 m2   x1", o);     // the two-wheeler row, not its fill
        Assert.Contains("  02.02                 44.00 m    x2", o);     // 30 + 14 of kerb
        Assert.Contains("  03.01                  1.00 pcs  x1", o);     // the sign, not its label
        Assert.Contains("  04.01                 14.00 m2   x2", o);     // 8 of outline + 6 of hatch with no outline
        Assert.Contains("pending items: 9", o);
        Assert.Equal(2 + 4 + 1 + 1, Drawing.Objects(o, "DBText", BoqEngine.TagLayer).Count);
        Assert.Contains("text=\"02.02#2\"", string.Join("\n", Drawing.Objects(o, "DBText", BoqEngine.TagLayer)));
    }

    [Fact]
    public void ManualLengthAddsToTheItemResult()
    {
        string o = Run(Host.NewHome(), "HRQL", "05.01", "0,-5", "5,-8", "", "HRQT", "100,0");
        Assert.Contains("  05.01 #1: 30.00 m", o);
        Assert.Contains("  05.01 #2: 14.00 m", o);
        Assert.Contains("[OK] 2 elements, 44.00 m -> 05.01", o);
        Assert.Contains("\"05.01\" \"קירות רמפה\" \"m\" \"44.00\" \"לאישור\"", Drawing.Objects(o, "Table").Single());
    }

    [Fact]
    public void AreaTracesTheBoundaryAroundThePoint()
    {
        string o = Run(Host.NewHome(), "HRQA", "04.01", "65,5", "DDP_BOQ_AREA", "04.01", "-50,-50");
        Assert.Contains("[OK] 04.01: 100.00 m2", o);
        Assert.Contains("closed=1 vertices=[60,0 70,0 70,10 60,10]", Drawing.Objects(o, "Polyline", "ELTAVEX_BOQ_AREAS").Single());
        Assert.Contains("[!] No closed boundary found around the point.", o);
    }

    [Fact]
    public void LayerMeasuresEveryElementOnThePickedLayer()
    {
        string o = Run(Host.NewHome(), "HRQY", "02.02", "15,-5");
        Assert.Contains("[OK] layer Elralia_Curb: 2 elements, 44.00 m (raw) -> 02.02", o);
    }

    [Fact]
    public void TableNeedsResultsThenListsThemWithATotal()
    {
        string o = Run(Host.NewHome(), "HRQT", "0,0", "HRQR", "", "DDP_BOQ_TABLE", "100,0");
        Assert.Contains("[!] No results. Run DDP_BOQ_RUN first.", o);
        string t = Drawing.Objects(o, "Table").Single();
        Assert.Contains("\"ELTAVEX - BOQ  |  site\"", t);
        Assert.Contains("\"TOTAL (priced, before VAT)\"", t);
        Assert.Contains("[OK] BOQ table inserted (9 items).", o);
    }

    [Fact]
    public void ExportWritesWorkbookCsvAndCalcBook()
    {
        string home = Host.NewHome(), dir = Path.Combine(home, "out");
        string o = Run(home, "HRQX", dir, "HRQR", "Site A", "HRQX", dir);
        Assert.Contains("[!] No results. Run DDP_BOQ_RUN first.", o);
        Assert.Contains("[!] PDF not created (Edge/Chrome not found).", o);
        var doc = XlsxDoc.Open(Path.Combine(dir, "site_BOQ.xlsx"));
        Assert.Equal(new[] { "כתב כמויות", "חישובי כמויות" }, doc.Sheets.Select(s => s[0]));
        var s1 = doc.Read(0);
        Assert.True(s1.Rtl);
        Assert.Equal("02.02", s1.Cells[SheetData.Key(11, 1)].Text);
        Assert.Equal(44, s1.Cells[SheetData.Key(11, 4)].Num);
        Assert.StartsWith("SUM(H6:H14)", s1.Cells[SheetData.Key(15, 8)].Formula);
        Assert.Contains(doc.Read(1).Cells.Values, c => c.Text == "L=30.00×1");
        Assert.Contains("\"02.02\",\"אבני שפה\",\"מ'\",44.00,לאישור,לאישור,2", File.ReadAllText(Path.Combine(dir, "site_BOQ.csv")));
        Assert.Contains("Site A", File.ReadAllText(Path.Combine(dir, "site_CALC-BOOK.html")));
    }

    [Fact]
    public void ClearErasesTagsAndResults()
    {
        string o = Run(Host.NewHome(), "HRQR", "", "HRQL", "05.01", "0,-5", "", "HRQC", "HRQT", "0,0");
        Assert.Contains("[OK] Results cleared, 6 tags erased.", o);
        Assert.Empty(Drawing.Objects(o, "DBText", BoqEngine.TagLayer));
        Assert.Contains("[!] No results. Run DDP_BOQ_RUN first.", o.Substring(o.LastIndexOf("Command: HRQT")));
    }

    [Fact]
    public void PaletteIsForFullAutoCadOnly() =>
        Assert.Contains("The palette is available in full AutoCAD only.", Run(Host.NewHome(), "HRQP"));

    // ---- rules ----

    [Fact]
    public void VolumeTakesTheDepthAndAnOpenCurveHasNoArea()
    {
        var pl = new Polyline(); pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); pl.AddVertexAt(1, new Point2d(4, 0), 0, 0, 0);
        pl.AddVertexAt(2, new Point2d(4, 3), 0, 0, 0); pl.Closed = true;
        Assert.False(BoqEngine.Raw(new Line(Point3d.Origin, new Point3d(1, 0, 0)), "AREA", out _));
        var vol = BoqEngine.Make(pl, new BoqItem { Code = "X", Calc = "volume", Depth = 0.2 }, 1, 6, manual: false);
        Assert.Equal(1.2, vol.Final, 9);
        Assert.Equal("A=6.00×t=0.2×1", vol.Formula);
    }
}
