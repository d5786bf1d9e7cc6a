/*
 * Drives the bill-of-quantities commands end to end: each host test makes a fresh home folder,
 * writes the site drawing and a Hebrew-headed workbook into it, runs a script of HR3_* answers
 * through Host.Run, and then checks the printed text, the listed entities and the files left in
 * the home folder. Work that builds on earlier steps either runs in one script (import, then
 * assign, then output) or reopens a drawing saved with SAVEAS, because the bill and the
 * assignments travel inside the drawing. The tests after the rules marker call the parser,
 * measure, QC, gate, patch and template classes directly, without the host.
 */
using SelteRio.Boq;
using SelteRio.V3;
using Xunit;

namespace SelteRio.Tests;

/// <summary>Office bill of quantities (JOBS H1-H11) through the console host, and the rules under it.</summary>
public sealed class OfficeBoqTests
{
    /// <summary>
    /// The kerb layer holds 60 m of linework: the 30 m line plus the open polyline's 20 + 10. The
    /// paving layer holds two closed rectangles of 100 and 20 m². The 0.2-radius circle on layer 0
    /// is the object counted under the sign-post item.
    /// </summary>
    static readonly string[] Site =
    {
        "LayerTableRecord h=90 o=2 name=\"KERB\"",
        "LayerTableRecord h=91 o=2 name=\"PAVE\"",
        "Line h=100 o=13 layer=\"KERB\" start=0,0 end=30,0",
        "Polyline h=101 o=13 layer=\"KERB\" vertices=[0,10 20,10 20,20]",
        "Polyline h=102 o=13 layer=\"PAVE\" closed=1 vertices=[40,0 50,0 50,10 40,10]",
        "Polyline h=103 o=13 layer=\"PAVE\" closed=1 vertices=[60,0 64,0 64,5 60,5]",
        "Circle h=104 o=13 layer=\"0\" center=70,0 radius=0.2",
    };

    /// <summary>A bill with Hebrew headers: two chapters, four items with units, contract quantities and prices.</summary>
    static string Bill(string home)
    {
        // Rows are 1-based as the later tests read them: header at row 1, chapter 01 at row 2,
        // items 01.001 and 01.002 at rows 3 and 4, chapter 02 at row 5, and items 02.001 and
        // 02.002 at rows 6 and 7. The contract quantity sits in column E, column 5.
        string path = Path.Combine(home, "bill.xlsx");
        // Local shorthands keep the rows below to one line each, as string and number cells.
        XCell S(string t) => XCell.S(t); XCell N(double v) => XCell.N(v);
        // Seven column widths, one for each header below.
        var s = new SelteRio.Boq.XSheet("כתב", new[] { 8, 10, 30, 8, 10, 10, 12 });
        s.Row(S("פרק"), S("סעיף"), S("תיאור"), S("יחידה"), S("כמות חוזה"), S("מחיר"), S("סה\"כ"));
        // A chapter row has a code in column A, a description in C and no unit, quantity or price,
        // unlike the item rows that follow it.
        s.Row(S("01"), S(""), S("עבודות עפר"));
        s.Row(S(""), S("01.001"), S("חפירה"), S("מ\"ק"), N(100), N(50), N(5000));
        s.Row(S(""), S("01.002"), S("ריצוף אבנים משתלבות"), S("מ\"ר"), N(200), N(30), N(6000));
        s.Row(S("02"), S(""), S("אבני שפה ועמודים"));
        s.Row(S(""), S("02.001"), S("אבן שפה"), S("מ'"), N(80), N(120), N(9600));
        s.Row(S(""), S("02.002"), S("עמוד תמרור"), S("יח'"), N(5), N(400), N(2000));
        XWorkbook.Save(path, new[] { s });
        return path;
    }

    /// <summary>
    /// Accept takes the column mapping that the import detected, the one printed and asserted in
    /// the first test.
    /// </summary>
    static string[] Import(string bill) => new[] { "HR3_BOQIMPORT", bill, "Accept" };
    /// <summary>
    /// Item 02.001 is assigned by layer KERB with factor 1. Item 01.002 is assigned by picking the
    /// left edges of the two paving rectangles, at 40,5 and 60,2, with factor 1.05. HR3BA gets the
    /// same answers as HR3_BOQSET; the later highlight of 5 objects (two kerbs, two paving
    /// outlines, the circle) shows it assigned the circle.
    /// </summary>
    static readonly string[] Assign =
    {
        "HR3_BOQSET", "02.001", "Layer", "KERB", "1",
        "HR3_BOQSET", "01.002", "Select", "1.05", "40,5 60,2",
        "HR3BA", "02.002", "Select", "1", "70,0.2",
    };
    /// <summary>
    /// The answer after the empty one picks the grouping: Layer here, Alignment and Ranges in a
    /// later test. The closing SAVEAS overwrites site.dwg so that a second session can reopen the
    /// drawing with its bill, assignments and totals.
    /// </summary>
    static string[] Out(string home) => new[] { "HR3_BOQOUT", "Proj", "Builder", "7701", "Dana", "", "Layer", "Auto", "No", "SAVEAS " + Path.Combine(home, "site.dwg") };

    /// <summary>
    /// Each call rewrites site.dwg from Site, so it starts from the untouched drawing. Tests that
    /// must keep an earlier session's state call Host.Run on the saved path instead.
    /// </summary>
    static string Run(string home, params string[] lines) => Host.Run(home, lines, Drawing.Write(home, "site.dwg", Site));
    /// <summary>
    /// Run folders share this prefix and differ by a time stamp, so the last one in sort order is
    /// taken as the newest.
    /// </summary>
    static string RunDir(string home) => Directory.GetDirectories(home, "חישובי כמויות HR3 *").OrderBy(d => d).Last();

    [Fact]
    public void ImportDetectsTheBillAndKeepsItInTheDrawing()
    {
        string home = Host.NewHome(), saved = Path.Combine(home, "saved.dwg");
        string o = Run(home, Import(Bill(home)).Concat(new[] { "SAVEAS " + saved }).ToArray());
        // Auto-detection maps column E to both the contract quantity and the measured quantity.
        Assert.Contains("sheet=כתב hdr=1 code=B desc=C unit=D price=F cqty=E qty=E total=G", o);
        // One item of each kind: 01.001 in m³, 01.002 in m², 02.001 in m' and 02.002 in units.
        Assert.Contains("נטען: 4 סעיפים, 2 פרקים | Volume=1, Area=1, Length=1, Count=1", o);
        // The saved drawing carries the bill under the key HR3_BOQ3, which lets the next session
        // assign without importing again.
        Assert.Contains(File.ReadAllLines(saved), l => l.Contains("key=\"HR3_BOQ3\""));
        // the next session reads the bill back from the drawing
        string again = Host.Run(home, new[] { "HR3_BOQSET", "02.002", "Select", "1", "70,0.2" }, saved);
        Assert.Contains("שויכו 1 אובייקטים לסעיף 02.002 (Count)", again);
        // The manual answers follow the order of the detection line: code B, description C, unit
        // D, price F, contract quantity E, '-' to skip the quantity column, and total G. A second
        // import then points at a file that does not exist.
        string manual = Run(home, "HR3_BOQIMPORT", Path.Combine(home, "bill.xlsx"), "Manual", "", "B", "C", "D", "F", "E", "-", "G", "HR3_BOQIMPORT", Path.Combine(home, "none.xlsx"));
        Assert.Contains("נטען: 4 סעיפים", manual);
        Assert.Contains("קובץ לא נמצא: ", manual);
    }

    [Fact]
    public void AssignWritesXDataByLayerAndSelectionAndRemovesIt()
    {
        string home = Host.NewHome();
        // After the assignments, Remove picks 62,5 on the top edge of the smaller paving
        // rectangle, and 99.99 is a code the bill does not hold.
        string o = Run(home, Import(Bill(home)).Concat(Assign).Concat(new[] { "HR3_BOQSET", "01.002", "Remove", "62,5", "HR3_BOQSET", "99.99" }).ToArray());
        // The layer rule finds both KERB entities, the line and the open polyline.
        Assert.Contains("שויכו 2 אובייקטים לסעיף 02.001 (Length)", o);
        Assert.Contains("שויכו 2 אובייקטים לסעיף 01.002 (Area)", o);
        Assert.Contains("הוסר שיוך מ1 אובייקטים לסעיף 01.002", o);
        Assert.Contains("סעיף לא קיים בכתב: 99.99", o);
        // The tag is extended data under the HR3_BOQ application name, with the item code as its
        // first string.
        Assert.Contains("xdata=[1001:\"HR3_BOQ\" 1000:\"02.001\"", Drawing.Objects(o, "Line", "KERB").Single());
        Assert.Contains("1000:\"01.002\"", Drawing.Objects(o, "Polyline", "PAVE")[0]);
        // The second paving outline (handle 103) lost its tag through Remove, while the first one
        // keeps it.
        Assert.DoesNotContain("HR3_BOQ", Drawing.Objects(o, "Polyline", "PAVE")[1]);
    }

    [Fact]
    public void HighlightTogglesAndRulesSaveLoadApply()
    {
        string home = Host.NewHome();
        // An empty answer to HR3_BOQHL highlights every assigned object, and HR3BH clears the
        // highlight. Save writes the rules, Load with an empty path reads them back, Apply runs
        // them, and the last Load names a missing file.
        string o = Run(home, Import(Bill(home)).Concat(Assign).Concat(new[] { "HR3_BOQHL", "", "HR3BH", "HR3_BOQTPL", "Save", "HR3BT", "Load", "",
                                                                               "HR3_BOQTPL", "Apply", "HR3_BOQTPL", "Load", Path.Combine(home, "none.json") }).ToArray());
        Assert.Contains("הודגשו 5 אובייקטים", o);
        Assert.Contains("ההדגשה נוקתה.", o);
        // Only the layer assignment is a rule, so the template holds 1. It lands under HOME, which
        // Host.Run sets to the test's home folder, and is named after the bill.
        Assert.Contains("נשמרה תבנית (1 כללים): " + Path.Combine(home, ".config", "ELTAVEX", "boq3_templates", "bill.json"), o);
        Assert.Contains("נטענו 1 כללים.", o);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(o, "התבנית הוחלה: 0 אובייקטים חדשים שויכו"));   // by Apply alone, not by Load; both kerbs already carry the item
        Assert.Contains("לא נמצא: " + Path.Combine(home, "none.json"), o);
    }

    [Fact]
    public void OutputWritesTheRunFolderAndTheNextBillFollows()
    {
        string home = Host.NewHome();
        string o = Run(home, Import(Bill(home)).Concat(Assign).Concat(Out(home)).ToArray());
        // The 120 m² is the two closed paving rectangles, 10 x 10 and 4 x 5.
        Assert.Contains("01.002  מ\"ר  מצטבר 126", o);                       // (100 + 20) x 1.05
        // 60 = the 30 m kerb line + 20 + 10 along the open kerb polyline, with factor 1.
        Assert.Contains("02.001  מ'  מצטבר 60", o);
        string run = RunDir(home);
        foreach (var f in new[] { "ריכוז סעיפים.xlsx", "hr3_cumulative.json", "SOP_QC_REPORT.txt", "bill - HR3 מעודכן.xlsx" })
            Assert.True(File.Exists(Path.Combine(run, f)), f);
        string item = Path.Combine(run, "02.001 - אבן שפה");
        // Each item gets its own folder named code - description, with the five numbered SOP
        // subfolders.
        foreach (var f in new[] { "01_calc/02.001_01_calc.xlsx", "02_summary/02.001_02_summary.xlsx", "03_sketch/02.001_03_sketch.dwg",
                                  "00_assumptions/assumptions_log.txt", "04_sources/SOURCES_README.txt" })
            Assert.True(File.Exists(Path.Combine(item, f)), f);
        var calc = XlsxDoc.Open(Path.Combine(item, "01_calc", "02.001_01_calc.xlsx")).Read(0);
        // The calculation sheet totals its column H with a SUM formula rather than a fixed number.
        Assert.Contains(calc.Cells.Values, c => c.Formula != null && c.Formula.StartsWith("SUM(H"));
        // The sketch is written in the host's text drawing format, so its block table shows up as
        // plain text.
        Assert.Contains("BlockTableRecord", File.ReadAllText(Path.Combine(item, "03_sketch", "02.001_03_sketch.dwg")));
        var patched = XlsxDoc.Open(Path.Combine(run, "bill - HR3 מעודכן.xlsx")).Read(0);
        Assert.Equal(60, patched.Cells[SheetData.Key(6, 5)].Num);            // the bill's own quantity cell now holds the measure

        System.Threading.Thread.Sleep(1100);                                 // a new run folder (named by the second)
        // This run reopens the drawing saved by the first run and does not import or assign again,
        // so bill and assignments come only from the drawing.
        string second = Host.Run(home, new[] { "HR3_BOQOUT", "Proj", "Builder", "7701", "Dana", "", "Layer", "Auto", "No" }, Path.Combine(home, "site.dwg"));
        Assert.Contains("מספר חשבון <2>", second);
        // The previous total of 126 is carried over from the first run, so the current bill adds 0
        // for the unchanged paving.
        Assert.Contains("01.002  מ\"ר  מצטבר 126  קודם 126  נוכחי 0", second);
    }

    [Fact]
    public void BlocksAndHatchesAreAssignedAndRunsGroupByAlignmentOrRanges()
    {
        string home = Host.NewHome();
        // Extra entities: block TREE (a circle) with one reference at 80,0, a solid hatch whose
        // loop outlines a 4 x 4 square of 16 m², and a 100 m line at y = -20 that serves as the
        // alignment.
        string[] more =
        {
            "BlockTableRecord h=110 o=1 name=\"TREE\"", "Circle h=111 o=110 radius=1",
            "BlockReference h=105 o=13 block=#110 position=80,0",
            "Hatch h=106 o=13 pattern=\"SOLID\" loops=[\"16|90,0;94,0;94,4;90,4\"]",
            "Line h=107 o=13 start=0,-20 end=100,-20",
        };
        string dwg = Drawing.Write(home, "site.dwg", Site.Concat(more).ToArray());
        // The hatch rule takes factor 1 and then 0.3 as the thickness that turns the hatch area
        // into a volume.
        string[] assign = { "HR3_BOQSET", "02.002", "Block", "TREE", "1", "HR3_BOQSET", "01.001", "Hatch", "SOLID", "1", "0.3",
                            "HR3_BOQSET", "02.001", "Layer", "KERB", "1" };
        // Alignment grouping picks the line at 50,-20 before its two numeric answers.
        string o = Host.Run(home, Import(Bill(home)).Concat(assign).Concat(new[]
            { "HR3_BOQOUT", "Proj", "Builder", "7701", "Dana", "", "Alignment", "50,-20", "10", "0", "Auto", "No" }).ToArray(), dwg);
        Assert.Contains("שויכו 1 אובייקטים לסעיף 02.002 (Count)", o);
        Assert.Contains("01.001  מ\"ק  מצטבר 4.8", o);                           // 16 m² hatch x 0.3 m
        Assert.Contains("קיבוץ Alignment", o);
        System.Threading.Thread.Sleep(1100);
        string ranges = Host.Run(home, Import(Bill(home)).Concat(assign).Concat(new[]
            { "HR3_BOQOUT", "Proj", "Builder", "7701", "Dana", "", "Ranges", "200-218", "15,0", "", "Auto", "No" }).ToArray(), dwg);
        Assert.Contains("חתכים 200–218: 1 ישויות משויכות עודכנו", ranges);            // the range is kept with an en dash
        Assert.Contains("קיבוץ Ranges", ranges);
        // Both runs made their own folder, which the sleep before the second run makes possible.
        Assert.Equal(2, Directory.GetDirectories(home, "חישובי כמויות HR3 *").Length);
    }

    [Fact]
    public void QcGateAndSketchQcWorkOnTheRunFolder()
    {
        string home = Host.NewHome();
        Run(home, Import(Bill(home)).Concat(Assign).Concat(Out(home)).ToArray());
        string run = RunDir(home);
        Assert.DoesNotContain("DELIV.SKETCH", File.ReadAllText(Path.Combine(run, "SOP_QC_REPORT.txt")));   // checked once the sketches are written
        // Prepare, then Check through the HR3GATE short name, then Await with a tab inside the
        // preparer's name, then Show. Each gate call names the run folder first.
        string o = Run(home, "HR3_BOQGATE", run, "Prepare", "Dana", "HR3GATE", run, "Check", "Dana", "Avi", "HR3_BOQGATE", run, "Await", "Dana\tLevi", "Avi", "HR3_BOQGATE", run, "Show");
        Assert.Contains("\"preparer\": \"Dana\\u0009Levi\"", o);                       // a control character is escaped in the JSON
        Assert.Contains("[HR3_BOQGATE] Status=Checked", o);
        // Only the output of the last gate command is searched, so the status seen is the one
        // after Await.
        Assert.Contains("\"status\": \"AwaitingMohammed\"", o.Substring(o.LastIndexOf("Command: HR3_BOQGATE")));
        string qc = Run(home, "HR3_SKETCHQC", run);
        Assert.Contains("[HR3_SKETCHQC] Wrote " + Path.Combine(run, "SKETCH_QC_REPORT.txt"), qc);
        Assert.Contains("Errors: 0", File.ReadAllText(Path.Combine(run, "SKETCH_QC_REPORT.txt")));
        // an ERROR finding in the report holds the gate at Prepared
        File.AppendAllText(Path.Combine(run, "SOP_QC_REPORT.txt"), "ERROR [X] open finding\n");
        // The report appended above now has one ERROR line, so this Check is refused and the gate
        // stays Prepared.
        string blocked = Run(home, "HR3_BOQGATE", run, "Check", "Dana", "Avi", "HR3_BOQGATE", run, "Status");
        Assert.Contains("Cannot advance while ERROR findings remain (1). Status stays Prepared.", blocked);
        Assert.Contains("\"status\": \"Prepared\"", blocked.Substring(blocked.LastIndexOf("Command: HR3_BOQGATE")));
        Assert.Contains("Folder not found.", Run(home, "HR3_BOQGATE", Path.Combine(home, "nowhere")));
    }

    [Fact]
    public void QcReportsBoqFindings()
    {
        string home = Host.NewHome();
        // The first HR3_BOQCHK runs before any import. The middle check follows a volume
        // assignment that picks the small paving outline with thickness 0.5. The last check
        // follows an area assignment that picks 20,15 on the open kerb polyline.
        string o = Run(home, new[] { "HR3_BOQCHK" }.Concat(Import(Bill(home))).Concat(Assign).Concat(new[]
            { "HR3_BOQSET", "01.001", "Select", "1", "0.5", "60,2", "HR3_BOQCHK", "HR3_BOQSET", "01.002", "Select", "1", "20,15", "HR3_BOQCHK" }).ToArray());
        Assert.Contains("אין כתב כמויות טעון - הרץ HR3_BOQIMPORT קודם.", o);
        // Only the final check's output goes into last; the earlier part holds the first two
        // checks.
        string last = o.Substring(o.LastIndexOf("Command: HR3_BOQCHK"));
        Assert.Contains("[HR3_BOQCHK] PASS (no ERROR findings).", o.Substring(0, o.Length - last.Length));   // the volume item's thickness is documented
        Assert.Contains("ERROR [AREA.OPEN]", last);                                  // an open polyline under an area item
        Assert.Contains("[HR3_BOQCHK] FAIL", last);
    }

    [Fact]
    public void DailyWasteAndLayerCommandsWriteTheirTemplates()
    {
        string home = Host.NewHome();
        // HR3WST and HR3TR are given the same folder answer as HR3_DAILY; the printed tag shows
        // that HR3TR runs HR3_TRLAYERS.
        string o = Run(home, "HR3_DAILY", home, "HR3WST", home, "HR3TR");
        Assert.True(File.ReadAllText(Path.Combine(home, "daily_work_template.csv")).Length > 0);
        Assert.True(File.ReadAllText(Path.Combine(home, "waste_template.csv")).Length > 0);
        Assert.Contains("[HR3_TRLAYERS] SOP traffic-layer base: TR_Block_1403050", o);
    }

    // ---- rules ----

    [Fact]
    public void DetectFindsNoBillInASheetWithoutHeaders()
    {
        string home = Host.NewHome();
        // A one-cell sheet with a single greeting word and no header row, so Detect has nothing to
        // map.
        var none = new SelteRio.Boq.XSheet("x", new[] { 10 });
        none.Row(XCell.S("שלום"));
        XWorkbook.Save(Path.Combine(home, "none.xlsx"), new[] { none });
        Assert.Null(BoqParser.Detect(XlsxDoc.Open(Path.Combine(home, "none.xlsx")), -1));
    }

    [Fact]
    public void QuantitiesFollowTheKind()
    {
        // Volume = area 12 x thickness 0.2 x factor 1.05 = 2.52. The formula text records those
        // three numbers, and the measure is the raw area of 12.
        Assert.Equal(2.52, BoqMeasure.Qty(QtyKind.Volume, 0, 12, 1.05, 0.2, 0, out string f, out double m), 9);
        Assert.Equal(("A=12.00×t=0.2×1.05", 12.0), (f, m));
        // A negative factor is not clamped: 30 m x -1 gives -30.
        Assert.Equal(-30, BoqMeasure.Qty(QtyKind.Length, 30, 0, -1, 0, 0, out _, out _), 9);
        // Weight is the volume 2.52 x density 2.4 = 6.048.
        Assert.Equal(6.048, BoqMeasure.Qty(QtyKind.Weight, 0, 12, 1.05, 0.2, 2.4, out _, out _), 9);
        // Count ignores the length and area of 5 and returns the factor 2.
        Assert.Equal(2, BoqMeasure.Qty(QtyKind.Count, 5, 5, 2, 0, 0, out _, out _), 9);
    }

    [Fact]
    public void GateAndQcRules()
    {
        string home = Host.NewHome();
        // An empty folder has none of the five SOP subfolders and no sketch, which is an ERROR
        // finding.
        var f = SopQc.CheckItemFolders(home, "X");
        Assert.Equal(5, f.Count(x => x.Code == "FOLDER.MISSING"));            // each missing SOP subfolder
        Assert.Contains(f, x => x.Code == "DELIV.SKETCH" && x.Severity == "ERROR");
        foreach (var d in new[] { "01_calc", "02_summary", "03_sketch", "04_sources", "00_assumptions" }) Directory.CreateDirectory(Path.Combine(home, d));
        // Empty files are enough: the checks look for a drawing in 03_sketch and workbooks in
        // 01_calc and 02_summary, and these files have no content.
        File.WriteAllText(Path.Combine(home, "03_sketch", "a.dwg"), "");
        File.WriteAllText(Path.Combine(home, "01_calc", "a.xlsx"), "");
        File.WriteAllText(Path.Combine(home, "02_summary", "a.xlsx"), "");
        Assert.Empty(SopQc.CheckItemFolders(home, "X"));
        Assert.True(DeliveryGate.CanMarkComplete(new string[0]));
        // A single line starting with ERROR is enough to block completion.
        Assert.False(DeliveryGate.CanMarkComplete(new[] { "ERROR x" }));
        DeliveryGate.Write(home, GateStatus.AwaitingMohammed, "A", "B", new[] { "w" });
        Assert.Contains("\"status\": \"AwaitingMohammed\"", File.ReadAllText(DeliveryGate.PathIn(home)));
        Assert.Contains("\"auto_send\": false", File.ReadAllText(DeliveryGate.PathIn(home)));
    }

    [Fact]
    public void PatchWritesQuantitiesIntoACopyOnly()
    {
        string home = Host.NewHome(), src = Bill(home), dst = Path.Combine(home, "copy.xlsx");
        var map = BoqParser.Detect(XlsxDoc.Open(src), -1);
        // Rows 3 and 6 are items 01.001 and 02.001; both quantity cells are written, and the count
        // returned is 2.
        Assert.Equal(2, XlsxPatch.Write(src, dst, map, new Dictionary<int, double> { { 3, 12.5 }, { 6, 7 } }));
        Assert.Equal(12.5, XlsxDoc.Open(dst).Read(0).Cells[SheetData.Key(3, 5)].Num);
        Assert.Equal(100, XlsxDoc.Open(src).Read(0).Cells[SheetData.Key(3, 5)].Num);   // the source is untouched
        // Writing the patch onto its own source file must throw rather than overwrite the bill.
        Assert.ThrowsAny<Exception>(() => XlsxPatch.Write(src, src, map, new Dictionary<int, double>()));
    }

    [Fact]
    public void TemplateSaveKeepsTheSheetOrderAndDropsTheCalculationChain()
    {
        // A minimal workbook is built in memory: a content-types override and a relationship both
        // point at calcChain.xml, and the sheet has a formula cell followed by sheetProtection and
        // pageMargins.
        const string M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var ms = new MemoryStream();
        // leaveOpen is true so the MemoryStream outlives the archive; disposing the archive writes
        // the central directory, which is why ToArray comes after the using.
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
            foreach (var (name, xml) in new[] {
                ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Override PartName=\"/xl/calcChain.xml\" ContentType=\"c\"/></Types>"),
                ("xl/workbook.xml", $"<workbook xmlns=\"{M}\" xmlns:r=\"{R}\"><sheets><sheet name=\"S\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
                ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Target=\"calcChain.xml\"/></Relationships>"),
                ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{M}\"><sheetData><row r=\"1\"><c r=\"A1\"><f>1+1</f><v>2</v></c></row></sheetData><sheetProtection sheet=\"1\"/><pageMargins left=\"1\"/></worksheet>"),
                ("xl/calcChain.xml", $"<calcChain xmlns=\"{M}\"><c r=\"A1\" i=\"1\"/></calcChain>") })
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml);
        var t = new XTpl(ms.ToArray());
        t.Sheets[0].CutFrom(1);                                            // the formula cell goes
        // mergeCells must sit after sheetProtection and before pageMargins in SpreadsheetML
        // element order; the last assertion checks that the merge went there.
        t.Sheets[0].Merge(1, 1, 1, 2);
        string path = Path.Combine(Host.NewHome(), "out.xlsx");
        t.Save(path);
        using var saved = new System.IO.Compression.ZipArchive(File.OpenRead(path));
        string Read(string name) => new StreamReader(saved.GetEntry(name)!.Open()).ReadToEnd();
        // The calculation chain is dropped from the entries, the workbook relationships and the
        // content types, so no reference to the removed formula is left.
        Assert.Null(saved.GetEntry("xl/calcChain.xml"));
        Assert.DoesNotContain("calcChain", Read("xl/_rels/workbook.xml.rels") + Read("[Content_Types].xml"));
        Assert.Equal(new[] { "sheetData", "sheetProtection", "mergeCells", "pageMargins" },
                     System.Xml.Linq.XDocument.Parse(Read("xl/worksheets/sheet1.xml")).Root!.Elements().Select(e => e.Name.LocalName));
    }
}
