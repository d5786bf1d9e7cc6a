/*
 * Runs the V3 engines (vehicle library, swept path, drive, parking optimiser and check, quantities
 * and sheet layout) through the console host in English, then tests some of their rules directly.
 * RunOn takes the home from the caller, so a test can inspect the files the commands write there:
 * the user vehicle file, saved drawings, CSV and XLSX output. Commands print summary lines with
 * fields such as cmd, n, hits and ok, which the assertions match. The rule tests call ParkTables,
 * VehicleLib, SweptEngine, SheetGrid, Png and Raster without a session.
 */
using SelteRio.V3;
using Xunit;

namespace SelteRio.Tests;

/// <summary>V3 engines (JOBS V1-V7) through the console host, in English, and the rules under them.</summary>
public sealed class V3EngineTests
{
    /// <summary>
    /// The drawing is written as lot.dwg, and that name reappears in the BOQ and sheet output file
    /// names.
    /// </summary>
    static string RunOn(string home, string[] drawing, params string[] lines) =>
        Host.Run(home, new[] { "DDP_LANG" }.Concat(lines), Drawing.Write(home, "lot.dwg", drawing));
    /// <summary>
    /// An 18 by 17 closed rectangle used as the parking lot.
    /// </summary>
    static readonly string[] Lot = { "Polyline h=100 o=13 closed=1 vertices=[0,0 18,0 18,17 0,17]" };
    /// <summary>
    /// A straight 40-unit path along y=0 and a 4 by 3 box from y=1 to 4 beside it.
    /// </summary>
    static readonly string[] Path = { "Line h=100 o=13 start=0,0 end=40,0", "Polyline h=101 o=13 closed=1 vertices=[20,1 24,1 24,4 20,4]" };

    [Fact]
    public void VehicleLibraryListsInformsWritesTheUserFileAndReloads()
    {
        string home = Host.NewHome();
        // List, then Info for SU-9 through the HR3V alias, Info for an unknown code, Edit (which
        // writes the user file), then Reload.
        string o = RunOn(home, new string[0], "HR3_VEH", "List", "HR3V", "Info", "SU-9", "HR3_VEH", "Info", "NOPE", "HR3_VEH", "Edit", "HR3_VEH", "Reload");
        Assert.Contains("[ELTAVEX-GEO] cmd=VEH code=SU-9 lock=31.73 Rbody=13.257 ok=1", o);
        Assert.Contains("[!] Vehicle NOPE not found.", o);
        string user = System.IO.Path.Combine(home, ".config", "HRAM", "vehicles_v3.json");
        Assert.True(File.Exists(user));
        // The last command is Reload, and its output includes the vehicle the user file added.
        Assert.Contains("MY-TRUCK", o.Substring(o.LastIndexOf("Command: HR3_VEH")));     // the user's vehicle joins the library
        Assert.Contains("[ELTAVEX-GEO] cmd=VEH n=14 ok=1", o);
    }

    [Fact]
    public void SweptPathDrawsItsLayersWithAndWithoutObstacles()
    {
        string home = Host.NewHome(), saved = System.IO.Path.Combine(home, "out.dwg");
        // The -1 clearance is refused and 0.3 is entered instead; the second run uses the HR3S
        // alias with vehicle P.
        string o = RunOn(home, Path, "HR3_SWEPT", "SU-9", "10,0", "Forward", "-1", "0.3", "", "HR3S", "P", "30,0", "", "0", "20,1", "SAVEAS " + saved);
        Assert.Contains("Value must be positive.", o);                                     // a negative clearance is asked again
        Assert.Contains("cmd=SWEPT veh=SU-9 rev=0", o);
        // Only the first run's output, cut before HR3S, must show no hits.
        Assert.Contains("hits=0", o.Substring(0, o.IndexOf("Command: HR3S")));
        Assert.Matches(@"cmd=SWEPT veh=P rev=0 .* hits=[1-9]", o);                         // the box beside the path is struck
        Assert.NotEmpty(Drawing.Objects(o, "Polyline", "HR3_SWEPT_ENVELOPE"));
        Assert.NotEmpty(Drawing.Objects(o, "Polyline", "HR3_SWEPT_CLEARANCE"));
        Assert.NotEmpty(Drawing.Objects(o, "Polyline", "HR3_SWEPT_WHEELS"));
        Assert.NotEmpty(Drawing.Objects(o, "Polyline", "HR3_SWEPT_BODY"));
        var lines = File.ReadAllLines(saved);
        Assert.Contains(lines, l => l.StartsWith("LinetypeTableRecord") && l.Contains("name=\"CENTER\""));
        Assert.Contains(lines, l => l.StartsWith("LinetypeTableRecord") && l.Contains("name=\"DASHED\""));
    }

    [Fact]
    public void DriveFollowsThePickedPointsWithUndo()
    {
        // Undo drops 30,5, so the points are 0,0 10,0 20,0 30,2: 10 + 10 + sqrt(10² + 2²) =
        // 30.198, printed as 30.20, from 4 points.
        string o = RunOn(Host.NewHome(), new string[0], "HR3_DRIVE", "P", "0,0", "10,0", "20,0", "30,5", "Undo", "30,2", "Done");
        Assert.Contains("[ELTAVEX-GEO] cmd=DRIVE veh=P pts=4 len=30.20", o);
        Assert.NotEmpty(Drawing.Objects(o, "Polyline", "HR3_SWEPT_ENVELOPE"));
    }

    [Fact]
    public void OptimizerLaysOutStallsAislesAndAccessibleBaysThatTheTableCounts()
    {
        // The first run lays out 90° stalls of width 2.5 at level 1 without the exit check; HRTB
        // then places a table at 100,0 for 20 required.
        string o = RunOn(Host.NewHome(), Lot, "HR3_PARKOPT", "0,10", "", "Perp", "2.5", "", "1", "No", "HRTB", "20", "0", "0", "0", "100,0");
        // 13 bays: 12 regular and one van bay, which is also the one accessible bay.
        Assert.Contains("cmd=PARKOPT n=13 ang=90 acc=1/1 van=1/1", o);
        var stalls = Drawing.Objects(o, "Polyline", "HR3_STALL");
        Assert.Equal(12, stalls.Count);
        // Each regular stall carries extended data tagged V3 and STALL|REG|.
        Assert.All(stalls, s => Assert.Contains("1000:\"V3\" 1000:\"STALL|REG|", s));
        Assert.Contains("STALL|VAN|", Drawing.Objects(o, "Polyline", "HR3_STALL_ACC").Single());
        Assert.Single(Drawing.Objects(o, "Polyline", "HR3_AISLE"));
        Assert.Equal(13, Drawing.Objects(o, "DBText", "HR3_NUM").Count);
        Assert.Single(Drawing.Objects(o, "BlockReference", "Elralia_Accessible"));       // the 437 sign of the van bay
        string table = Drawing.Objects(o, "Table").Single();
        // The difference -7 is 12 designed minus 19 required, where 19 is the 20 required less the
        // one accessible bay.
        Assert.Contains("\"-7\" \"12\" \"19\"", table);                                    // 12 private designed against the 19 of 20 required that are not accessible
        // One accessible bay designed against one required gives a difference of 0.
        Assert.Contains("\"0\" \"1\" \"1\"", table);                                      // the accessible bay meets its one
    }

    [Fact]
    public void OptimizerWorksAroundAColumnForAllAnglesAndRefusesAnUntabledWidth()
    {
        // A column of radius 0.4 at 9,8.5, the lot's centre; the answer 9.4,8.5 lies on its edge.
        string[] lot = Lot.Concat(new[] { "Circle h=101 o=13 center=9,8.5 radius=0.4" }).ToArray();
        string o = RunOn(Host.NewHome(), lot, "HR3_PARKOPT", "0,10", "9.4,8.5", "All", "2.5", "", "1", "No",
                         "HR3_PARKOPT", "0,10", "", "Perp", "2.53", "");
        // Asking for all angles at level 1 prints that angled parking takes level 2 or 3.
        Assert.Contains("[!] Angled parking LOS 2-3 only.", o);                            // level 1 is raised to 2 for the angled ones
        // 11 bays, against 13 in the empty lot.
        Assert.Contains("cmd=PARKOPT n=11 ang=90 acc=1/1", o);                             // the column costs two stalls
        // Width 2.53 is not in the table, so no layout is found and n=0 is reported.
        Assert.Contains("[!] No layout found.", o);
        Assert.Contains("cmd=PARKOPT n=0 ok=0", o);
    }

    [Fact]
    public void ExitCheckFixesAndTheStallCheckAndQuantitiesFollow()
    {
        string home = Host.NewHome();
        // Yes turns the exit check on; HR3_PARKCHK then checks the stall picked at 4.25,0 for
        // vehicle P, and HR3_BOQPARK writes the quantities.
        string o = RunOn(home, Lot, "HR3_PARKOPT", "0,10", "", "Perp", "2.5", "", "1", "Yes",
                         "HR3_PARKCHK", "0,10", "4.25,0", "", "P", "HR3_BOQPARK", "");      // the check of stall 2 alone
        Assert.Matches(@"cmd=PARKOPT n=\d+ ang=90 .* val=\d+/\d+ fixed=\d+", o);
        Assert.Matches(@"cmd=PARKCHK veh=P n=1 ", o);
        Assert.Contains("cmd=BOQPARK reg=", o);
        Assert.Contains("files=3 ok=1", o);
        // The workbook is named after the drawing, and its first sheet lists stall V3-01.
        var xlsx = Directory.GetFiles(System.IO.Path.Combine(home, "HR3_BOQ"), "lot_*_BOQ.xlsx").Single();
        Assert.Contains(XlsxDoc.Open(xlsx).Read(0).Cells.Values, c => c.Text == "V3-01");
    }

    [Fact]
    public void SheetsFrameWindowsAlignmentsAndBoundariesWithLayouts()
    {
        string home = Host.NewHome(), saved = System.IO.Path.Combine(home, "out.dwg");
        // A 300 by 200 closed boundary, a two-leg route starting at 0,300, and a vertical line at
        // x=1000 running north.
        string[] map = { "Polyline h=100 o=13 closed=1 vertices=[0,0 300,0 300,200 0,200]", "Polyline h=101 o=13 vertices=[0,300 400,300 600,500]", "Polyline h=102 o=13 vertices=[1000,0 1000,600]" };
        // Four runs: the boundary in portrait, a window in landscape with layouts, the route with
        // frames along it, and the vertical line with north-up frames.
        string o = RunOn(home, map, "HR3_SHEETS", "A3", "Portrait", "500", "Boundary", "150,0", "0", "No", "No",
                         "HR3_SHEETS", "A3", "Landscape", "500", "Window", "0,0", "300,200", "0", "Yes", "Yes",
                         "HR3SH", "A3", "Landscape", "500", "Alignment", "10,300", "Along", "0", "0", "No", "No",
                         "HR3SH", "A3", "Landscape", "500", "Alignment", "1000,10", "North", "0", "0", "No", "No", "SAVEAS " + saved);
        // At 1:500 a 200 by 138.5 m frame is 400 by 277 mm on the A3 sheet, and the 300 by 200
        // window needs 2 by 2 = 4 frames.
        Assert.Contains("[HR3_SHEETS] 4 frame(s) A3 1:500, frame 200 x 138.5 units, grid 50 m, 0 match line(s), 4 layout(s).", o);
        // The alignment runs report match lines between frames and make no layouts.
        Assert.Matches(@"\[HR3_SHEETS\] \d+ frame\(s\) A3 1:500, .* [1-9]\d* match line\(s\), 0 layout\(s\)", o);
        Assert.Contains(" frame 138.5 x 200 units", o);                                   // portrait
        Assert.DoesNotContain(Drawing.Objects(o, "DBText", "0-KEY-MATCH"), t => t.Contains("rotation=180"));   // north frames on a route running north: match labels upright
        Assert.Single(Drawing.Objects(o, "Table", "0-KEY-FRM"));
        Assert.Equal(10, Drawing.Objects(o, "Viewport").Count);                            // 4 sheets and the index, 2 each
        var lines = File.ReadAllLines(saved);
        // The five new layouts plus two more in the saved file.
        Assert.Equal(5 + 2, lines.Count(l => l.StartsWith("Layout ")));
        Assert.Contains(lines, l => l.StartsWith("Layout ") && l.Contains("device=\"DWG To PDF.pc3\"") && l.Contains("A3"));
        var csv = Directory.GetFiles(System.IO.Path.Combine(home, "HR3_SHEETS"), "lot_sheets_*.csv");
        Assert.NotEmpty(csv);
        // The CSV may start with a UTF-8 byte order mark, which is trimmed before the header is
        // checked.
        Assert.StartsWith("sheet,center_E,center_N", File.ReadAllText(csv[0]).TrimStart('\uFEFF'));
    }

    [Fact]
    public void SheetSettingsAndUnitsComeFromTheDrawing()
    {
        string home = Host.NewHome();
        // INSUNITS 4 is millimetres, so the units per metre default to 1000, and the window
        // corners are 300 by 200 m written in millimetres.
        string o = Host.Run(home, new[] { "DDP_LANG", "SETVAR INSUNITS 4", "HR3_SHEETS", "A3", "Landscape", "500",
            "Settings", "10", "0", "5", "0", "Lines", "", "S-", "1", "Window", "0,0", "300000,200000", "0", "No", "No" });
        Assert.Contains("<1000>", o);                                                       // millimetres, from INSUNITS
        // Frame sizes scale by 1000: 200 by 138.5 m becomes 200000 by 138500.
        Assert.Contains("4 frame(s) A3 1:500, frame 200000 x 138500 units", o);
        // The drawing was never saved, so its name is Drawing1.
        Assert.NotEmpty(Directory.GetFiles(System.IO.Path.Combine(home, "ELTAVEX", "HR3_SHEETS"), "Drawing1_sheets_*.csv"));   // untitled: the documents folder
    }

    // ---- rules ----

    [Fact]
    public void AccessibleBaysFollowTheStallCount()
    {
        // No stalls need no accessible bays.
        Assert.Equal((0, 0), (ParkTables.AccessibleRequired(0).acc, ParkTables.AccessibleRequired(0).van));
        // 120 stalls need 5 accessible bays, one of them a van bay.
        Assert.Equal((5, 1), (ParkTables.AccessibleRequired(120).acc, ParkTables.AccessibleRequired(120).van));
    }

    [Fact]
    public void AStraightRunSweepsTheBodyWidth()
    {
        var su = VehicleLib.Get("SU-9");
        // A straight 40-unit run along x with default options and no obstacles.
        var straight = SweptEngine.Run(su, new List<V2> { new V2(0, 0), new V2(40, 0) }, new SweptOptions(), null);
        var env = straight.Envelope.Single();
        // The envelope's height across y equals the vehicle width to 6 decimals, and no step
        // reaches the steering lock.
        Assert.Equal(su.Width, env.Max(p => p.Y) - env.Min(p => p.Y), 6);
        Assert.Equal(0, straight.StepsAtLock);
    }

    [Fact]
    public void SheetGridLinesFallOnTheIntervalAndAreLabelled()
    {
        var region = new List<V2> { new V2(0, 0), new V2(300, 0), new V2(300, 200), new V2(0, 200) };
        // The first frame of a 300 by 200 area, with 200 by 138.5 frames, gridded every 50.
        var lines = SheetGrid.Lines(SheetGrid.AreaFrames(region, 200, 138.5, 5, 0)[0], 50);
        Assert.All(lines, l => Assert.True(l.Value % 50 == 0));
        Assert.Equal("E=150", SheetGrid.Label(GridKind.E, 150));
    }

    [Fact]
    public void PngAndRasterOutput()
    {
        byte[] png = Png.Sketch(new List<List<V2>> { new List<V2> { new V2(0, 0), new V2(10, 5) } }, null, 64, 32);
        // A PNG file starts with the signature bytes 137, 'P', 'N', 'G'.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4));
        // Bytes 16 to 19 follow the 8-byte signature and the IHDR chunk's length and type, and
        // hold the image width big-endian, here 64.
        Assert.Equal(64, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
        var r = new Raster(0, 0, 10, 10, 1);
        r.FillPolygon(new List<V2> { new V2(2, 2), new V2(6, 2), new V2(6, 6), new V2(2, 6) });
        // The 4 by 4 square from 2,2 to 6,6 sets 16 cells, one per unit square.
        Assert.Equal(16, r.B.Count(b => b));
    }
}
