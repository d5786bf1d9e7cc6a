/*
 * Runs the road, ramp, swept-path and interface commands end to end through the console host and
 * checks what they draw or print. RunOn makes a fresh home, writes the given text-form drawing
 * into it, and runs DDP_LANG ahead of the command answers, so those tests read English messages
 * against their own data. Drawing.Objects picks lines of the returned output by entity type and
 * layer, and the assertions match the geometry printed in them. Tests that need full-AutoCAD
 * behaviour call Host.Run with acad: true instead.
 */
using SelteRio;
using Xunit;

namespace SelteRio.Tests;

/// <summary>Ramps, roads and swept path (JOBS R1-R6), help, toolbars, CUIX and self-test (S7-S11), in English.</summary>
public sealed class RoadsAndUiTests
{
    static string RunOn(string[] drawing, params string[] lines)
    {
        string home = Host.NewHome();
        // DDP_LANG comes first so the English messages asserted below appear, and the drawing is
        // written into the same home the run uses.
        return Host.Run(home, new[] { "DDP_LANG" }.Concat(lines), Drawing.Write(home, "in.dwg.txt", drawing));
    }
    /// <summary>
    /// An empty drawing, for commands that only take typed points.
    /// </summary>
    static string Run(params string[] lines) => RunOn(new string[0], lines);
    /// <summary>
    /// Two legs at a right angle meeting at 30,0; the ramp test picks the first leg at 15,0.
    /// </summary>
    static readonly string[] Path0 = { "Polyline h=100 o=13 vertices=[0,0 30,0 30,30]" };

    [Fact]
    public void RampOffsetsCurbsWallsAndMedianFromTheCentreline()
    {
        // 15,0 lies on the first leg, which picks the polyline as the centreline; TwoWay gives a
        // pair each of curbs, walls and median lines around one centre.
        string o = RunOn(Path0, "HRRP", "15,0", "TwoWay");
        Assert.Contains("[OK] Ramp created.", o);
        Assert.Single(Drawing.Objects(o, "Polyline", "Elralia_Ramp_Center"));
        Assert.Equal(2, Drawing.Objects(o, "Polyline", "Elralia_Ramp_Curbs").Count);
        Assert.Equal(2, Drawing.Objects(o, "Polyline", "Elralia_Ramp_Walls").Count);
        Assert.Equal(2, Drawing.Objects(o, "Polyline", "Elralia_Ramp_Median").Count);
        string twice = RunOn(new[] { "Polyline h=100 o=13 vertices=[0,0 30,0 30,0 30,30]" }, "HRRP", "15,0", "TwoWay");
        // After the repeated 30,0 is dropped the corner is filleted: the centre runs to 26,0, then
        // a bulge of 0.414213562 (tan 22.5°, a quarter circle) turns it to 30,4, so the arc radius
        // is 4.
        Assert.Contains("vertices=[0,0 26,0,0.414213562 30,4 30,30]", Drawing.Objects(twice, "Polyline", "Elralia_Ramp_Center").Single());   // a corner entered twice is still rounded
    }

    [Fact]
    public void CrossSectionIsDimensioned()
    {
        // The regex keeps only the x of xline1 and xline2 of each aligned dimension; the widths
        // read 0.6 + 5.5 + 5.5 + 0.6 = 12.2, so the overall dimension runs from 200 to 212.2.
        string o = Run("HRRS", "1Way", "200,0");
        // curb, lane, lane, curb, then the whole section
        Assert.Equal(new[] { "200 200.6", "200.6 206.1", "206.1 211.6", "211.6 212.2", "200 212.2" },
                     Drawing.Objects(o, "AlignedDimension", "Elralia_Dimensions").Select(d => System.Text.RegularExpressions.Regex.Replace(d, @".* xline1=([\d.]+),\S+ xline2=([\d.]+),.*", "$1 $2")));
        Assert.Single(Drawing.Objects(o, "MText", "Elralia_Ramp_Section"));
    }

    [Fact]
    public void LongProfileKeepsTheGradesAndRefusesBadLevels()
    {
        // Three runs: a private ramp falling 3.5 m placed at 0,100, a heavy ramp whose top is
        // below its bottom, and a heavy ramp with only 0.3 m of fall.
        string o = Run("HRRF", "Private", "3.5", "0", "0,100", "HRRF", "Heavy", "0", "3.5", "0,0", "HRRF", "Heavy", "0.3", "0", "0,0");
        // 3 m at 7.5 %, the ramp at 15 %, 3 m at 7.5 %: 3.05 / 0.15 = 20.33 m, drawn at scale 2
        Assert.Contains("vertices=[0,121 6,120.55 46.666666667,114.45 52.666666667,114]", Drawing.Objects(o, "Polyline", "Elralia_Prof_Line").Single());
        // 26.333333333 is half the drawn length of 52.666666667.
        Assert.Contains("location=26.333333333,127 ", Drawing.Objects(o, "MText").Single(t => t.Contains("Horizontal scale")));   // above the grid
        Assert.Equal(new[] { "7.5%", "15.0%", "7.5%" }, Drawing.Objects(o, "DBText", "Elralia_Prof_Slope").Select(t => t.Split('"')[3]));
        Assert.Contains("[!] Top level must be higher than bottom level.", o);
        // 0.3 m is less than the 0.45 m that the two 3 m transitions at 7.5 % drop between them.
        Assert.Contains("[!] Level difference is too small for a standard ramp with transitions.", o);
    }

    [Fact]
    public void RoundaboutDrawsCirclesAndApronAndRefusesABigIsland()
    {
        // The first roundabout sits at 400,0 with outer radius 15 and island 4; the second asks
        // for an island of 12 inside an outer radius of 10.
        string o = Run("HRRB", "400,0", "15", "4", "HRRB", "0,0", "10", "12");
        var curbs = Drawing.Objects(o, "Circle", "Elralia_Curb");        // radii at the plot factor 2
        // The outer radius 15 at factor 2 is drawn as 30.
        Assert.Contains("radius=30", Drawing.Objects(o, "Circle", "Elralia_CenterLine").Single());
        // The island radius 4 is drawn as 8.
        Assert.Equal(new[] { "radius=8", "radius=4" }, curbs.Select(c => c.Substring(c.IndexOf("radius="))));
        Assert.Single(Drawing.Objects(o, "Hatch", "Elralia_Apron"));
        Assert.Contains("[!] Island radius must be smaller than the outer radius.", o);
    }

    [Fact]
    public void FlowArrowsFollowACentrelineThatRunsDown()
    {
        // The line falls from 50,30 to 60,0, direction (10,-30); atan2(-30,10) is -71.565°,
        // written as 288.434948823.
        string[] line = { "Line h=100 o=13 start=50,30 end=60,0" };
        // 55,15 is the line's midpoint, so it picks the line.
        string one = RunOn(line, "HRFL", "1Way", "55,15");
        var arrows = Drawing.Objects(one, "BlockReference", "Elralia_RoadMarks");
        Assert.Equal(3, arrows.Count);
        Assert.All(arrows, a => Assert.Contains("rotation=288.434948823", a));   // along the line, not mirrored
        string two = RunOn(line, "HRFL", "2Way", "55,15");
        Assert.Equal(6, Drawing.Objects(two, "BlockReference", "Elralia_RoadMarks").Count);
        // Two-way adds arrows turned by 180°, to 108.434948823, for the opposite lane, plus one
        // dashed divider.
        Assert.Contains(Drawing.Objects(two, "BlockReference", "Elralia_RoadMarks"), a => a.Contains("rotation=108.434948823"));
        Assert.Single(Drawing.Objects(two, "Polyline", "Elralia_RoadMarks_Dashed"));
    }

    [Fact]
    public void SweptPathIsClosedAndHatchedOrRefusedWhenTooTight()
    {
        // Bulge 0.4142135624 makes a quarter circle of radius 20 from 20,0 to 40,20; bulge 1 makes
        // a half circle from 10,-20 to 10,-14, diameter 6, so radius 3.
        string[] paths = { "Polyline h=100 o=13 vertices=[0,0 20,0,0.4142135624 40,20 40,40]", "Line h=101 o=13 start=0,50 end=40,50",
                           "Polyline h=102 o=13 vertices=[0,-20 10,-20,1 10,-14 0,-14]" };
        // a car round a 20 m bend, a truck along a line, then a car on a 3 m U-turn
        string o = RunOn(paths, "HRSW", "Private", "10,0", "DDP_SWEPT", "HeavyTruck", "20,50", "HRSW", "Private", "5,-20");
        var env = Drawing.Objects(o, "Polyline", "Elralia_SweptPath");
        // Only the two runs that succeed leave an envelope; the U-turn leaves none.
        Assert.Equal(2, env.Count);
        Assert.All(env, e => Assert.Contains("closed=1", e));
        // Each envelope gets one hatch.
        Assert.Equal(2, Drawing.Objects(o, "Hatch").Count);
        Assert.Contains("[!] Swept path error. The radius may be too small for this vehicle.", o);   // a 3 m U-turn
    }

    [Fact]
    public void HelpListsTheCommandsAndFindsTheIndex()
    {
        string o = Run("HRHELP");
        Assert.Contains("  DDP_PARK_LINE  -  Stalls between points", o);
        // The index topic resolves to index.html under a Help folder, and the check reports that
        // the file exists.
        Assert.Matches(@"\[ELTAVEX-HELP\] topic=index file=.*Help.index\.html exists=1", o);
    }

    [Fact]
    public void HelpModuleResolvesCommandsAliasesAndModules()
    {
        // HRPK is an alias that maps to the parking page at anchor DDP_PARK, a module name gets no
        // anchor, and an unknown topic falls back to index.html.
        string o = Run("DDP_HELPMOD", "HRPK", "DDP_HELPMOD", "access", "DDP_HELPMOD", "no-such-topic");
        Assert.Contains("[HRAM-HELP] topic=HRPK file=parking.html anchor=DDP_PARK exists=1", o);
        Assert.Contains("[HRAM-HELP] topic=access file=access.html anchor=- exists=1", o);
        Assert.Contains("[HRAM-HELP] topic=no-such-topic file=index.html anchor=- exists=1", o);
    }

    [Fact]
    public void ToolbarsLoadOnlyOutsideTheConsole()
    {
        // In the console host the load is skipped; with acad: true the same command loads the
        // toolbars and prints how to remove them.
        Assert.Contains("[HRAM] toolbars: load skipped in console", Run("DDP_TOOLBARS"));
        Assert.Contains("[HRAM] toolbars file: ELTAVEX_SUITE.cuix (load skipped in console)", Run("HRTOOL"));
        string acad = Host.Run(Host.NewHome(), new[] { "DDP_LANG", "DDP_TOOLBARS" }, acad: true);
        Assert.Contains("[HRAM] Loading toolbars. To remove: CUIUNLOAD ELTAVEX_SUITE.", acad);
    }

    [Fact]
    public void CuixIsBuiltInAcadOnlyAndNeverOverwritten()
    {
        string home = Host.NewHome(), cuix = Path.Combine(home, "tb", "X.cuix");
        // Three builds in one AutoCAD run: the first writes X.cuix under tb, the second fails
        // because that file exists, and the third, with an empty path, is cancelled.
        string acad = Host.Run(home, new[] { "DDP_CUIX_BUILD", cuix, home, "DDP_CUIX_BUILD", cuix, home, "DDP_CUIX_BUILD", "", home }, acad: true);
        Assert.Contains("[HRAM-CUIX] built " + cuix, acad);
        Assert.Contains("[HRAM-CUIX] FAILED IOException: exists: " + cuix, acad);
        var buttons = UiV23.ReadCuix(cuix);
        // Item1 of each button is its module, so every module in the catalog has at least one
        // button.
        Assert.Equal(UiCatalog.Modules.Length, buttons.Select(b => b.Item1).Distinct().Count());
        // ^C^C cancels any running command before the macro starts DDP_PARK; Item4 is the button's
        // bitmap file name.
        Assert.Contains(buttons, b => b.Item3 == "^C^CDDP_PARK " && b.Item4 == "DDP_PARK_16.bmp");
        Assert.Contains("[!] נתיב ריק - הפעולה בוטלה.", acad);
        // Outside full AutoCAD the command refuses to build.
        Assert.Contains("CUIX build is available only in full AutoCAD", Run("DDP_CUIX_BUILD", cuix + "2", home));
    }

    [Fact]
    public void SelfTestWritesItsReport()
    {
        string home = Host.NewHome(), report = Path.Combine(home, "selftest.txt");
        // HRTEST writes its report to the path given and prints the pass and fail counts.
        string o = Host.Run(home, new[] { "HRTEST", report }, acad: true);
        Assert.Matches(@"\[ELTAVEX-SELFTEST\] pass=\d+ fail=\d+", o);
        string text = File.ReadAllText(report);
        Assert.Contains("PASS every command has a toolbar button", text);
        Assert.Contains("PASS help index.html", text);
        // Only registration failures are ruled out here; other FAIL lines in the report are not
        // checked.
        Assert.DoesNotContain("FAIL registered", text);
    }

    // ---- rules ----

    [Fact]
    public void HelpTargetResolvesAShortName() =>
        Assert.EndsWith("system.html#DDP_HELP", UiV23.HelpTarget(" help ", out _, out _));
}
