/*
 * Runs the parking commands through the console host with DDP_LANG at the head of every script, so
 * the English messages asserted below are the ones printed, then reads the listed entities by type
 * and layer. Stalls, numbers, hatches, dimensions, signs and tables are checked through their
 * listing text: vertices, extended data tags, group reactors and cell values. The tests after the
 * rules marker call ParkRegs and AccMark directly for the regulation tables and the accessible-bay
 * geometry.
 */
using SelteRio;
using SelteRio.V3;
using Xunit;

namespace SelteRio.Tests;

/// <summary>Parking jobs (JOBS P1-P12) through the console host, in English, and the rules they rest on.</summary>
public sealed class ParkingTests
{
    /// <summary>
    /// Every call gets a fresh home and no input drawing.
    /// </summary>
    static string Run(params string[] lines) => Host.Run(Host.NewHome(), new[] { "DDP_LANG" }.Concat(lines));
    /// <summary>
    /// The given entity lines follow the standard tables; handles from 100 up are free for them.
    /// </summary>
    static string RunOn(string[] drawing, params string[] lines)
    {
        string home = Host.NewHome();
        return Host.Run(home, new[] { "DDP_LANG" }.Concat(lines), Drawing.Write(home, "in.dwg.txt", drawing));
    }

    [Fact]
    public void ParkPlacesNumberedHatchedGroupedStallsAndUndoes()
    {
        // A 2Cols placement draws two stalls, numbered from 5. The second placement at 20,0 would
        // hold 7 and 8; U removes it, so numbering resumes at 7, and the empty answer ends the
        // command.
        string o = Run("HRPK", "2Cols", "5", "0,0", "20,0", "U", "");
        var stalls = Drawing.Objects(o, "Polyline", "Elralia_Private");
        Assert.Equal(2, stalls.Count);                                   // the second placement was undone
        Assert.All(stalls, s => Assert.Contains("xdata=[1001:\"ELRALIA_DDP\" 1000:\"Private\"", s));
        Assert.Contains("vertices=[0,0,0,0.2,0.2 2.775,0", stalls[0]);   // d + e next to a column: 2.45 + 0.325
        // Only the first placement's numbers 5 and 6 remain.
        Assert.Equal(new[] { "5", "6" }, Drawing.Objects(o, "DBText", "Elralia_Numbers").Select(t => Between(t, "text=\"", "\"")));
        Assert.Equal(2, Drawing.Objects(o, "Hatch").Count);
        Assert.Contains("Undone. Continuing from number 7.", o);
        string group = Between(stalls[0], "reactors=[", "]");            // outline, hatch and number of a stall share its group
        Assert.Contains("reactors=[" + group + "]", Drawing.Objects(o, "Hatch")[0]);
        Assert.Contains("reactors=[" + group + "]", Drawing.Objects(o, "DBText")[0]);
    }

    [Fact]
    public void ParkLineFillsTheRowAndRefusesATooShortOne()
    {
        // A 12 m row fits 4 stalls of 2.45 m, since 12 / 2.45 ≈ 4.9. DDP_PARK_LINE takes the same
        // two points over just 1 m, which is less than one stall.
        string o = Run("HRPL", "0,20", "12,20", "DDP_PARK_LINE", "0,0", "1,0");
        Assert.Contains("[OK] 4 stalls created", o);
        Assert.Equal(4, Drawing.Objects(o, "Polyline", "Elralia_Private").Count);
        Assert.Contains("text=\"4\"", Drawing.Objects(o, "DBText", "Elralia_Numbers").Last());
        // Every hatch is on the private layer in color 251.
        Assert.All(Drawing.Objects(o, "Hatch"), h => Assert.Contains("layer=\"Elralia_Private\" color=251", h));
        Assert.Contains("[!] Distance is too short for even one stall.", o);
    }

    [Fact]
    public void ParkCurveFollowsTheCurveOnThePickedSide()
    {
        // a kerb drawn downwards: the stalls must lie on the picked (east) side, turned along the kerb
        string o = RunOn(new[] { "Line h=100 o=13 start=0,10 end=0,-10" }, "HRPC", "0,0", "3,0");
        var stalls = Drawing.Objects(o, "Polyline", "Elralia_Private");
        // A 20 m kerb leaves room for about 8 stalls of 2.45 m; at least 6 are required.
        Assert.True(stalls.Count >= 6);
        foreach (var s in stalls)
            foreach (var v in Between(s, "vertices=[", "]").Split(' '))
                Assert.True(double.Parse(v.Split(',')[0], System.Globalization.CultureInfo.InvariantCulture) >= -1e-6, s);
        Assert.All(Drawing.Objects(o, "DBText", "Elralia_Numbers"), t => Assert.Contains("rotation=270", t));
    }

    [Fact]
    public void ParkPerpendicularCountsStallsOnTheBaseLine()
    {
        // The stall count is taken on the 20 m base line at 50,0, the stalls go towards the side
        // of 50,5, and the answer Count 3 fixes how many.
        string o = RunOn(new[] { "Line h=100 o=13 start=40,0 end=60,0" }, "HRPP", "50,0", "50,5", "Count", "3");
        Assert.Contains("3 stalls, W=2.45", o);
        Assert.Equal(3, Drawing.Objects(o, "Polyline", "Elralia_Private").Count);
    }

    [Fact]
    public void ParkBetweenColumnsOffersMaxAndWide()
    {
        // Column centres 7 m apart with radius 0.3 leave 6.4 m clear between their faces.
        string[] cols = { "Circle h=100 o=13 center=100,0 radius=0.3", "Circle h=101 o=13 center=107,0 radius=0.3" };
        // The empty answer keeps the default option, which the summary calls Max and which draws 2
        // bays; Wide is asked for explicitly in the next run.
        string max = RunOn(cols, "HRPCL", "100,0", "107,0", "6", "", "100,-3");
        Assert.Contains("2 bays drawn", max);
        string wide = RunOn(cols, "DDP_PARK_COLS", "100,0", "107,0", "6", "Wide", "100,-3");
        Assert.Contains("1 bays drawn", wide);
        // The wide option is listed second and gives a single bay 4.10 wide.
        Assert.Contains("2) 1 x W=4.10", wide);
    }

    [Fact]
    public void OperationalStallIsTaggedOper()
    {
        // The extended data tag Oper is what the parking table later counts as a service vehicle.
        string o = Run("HROP", "Light", "Free", "1", "40,0", "");
        var s = Drawing.Objects(o, "Polyline", "Elralia_Oper");
        Assert.Single(s);
        Assert.Contains("1000:\"Oper\"", s[0]);
    }

    [Fact]
    public void MechanicalParkingDrawsEachPlatform()
    {
        // One polyline per platform, with one shared MText label.
        string o = Run("HRMP", "110,0", "0", "3");
        Assert.Contains("[OK] Mechanical parking units created.", o);
        Assert.Equal(3, Drawing.Objects(o, "Polyline", "Elralia_MechPark").Count);
        Assert.Single(Drawing.Objects(o, "MText", "Elralia_MechPark"));
    }

    [Fact]
    public void TwoWheelerRowsHaveADividerBetweenStalls()
    {
        string o = Run("HRBK", "4", "0,0", "0", "HRMO", "3", "0,10", "0");
        var bike = Drawing.Objects(o, "Polyline", "Elralia_Bike");
        var moto = Drawing.Objects(o, "Polyline", "Elralia_Moto");
        // One outline per row plus a divider between neighbours: 4 bikes give 1 + 3 polylines and
        // 3 motorcycles give 1 + 2.
        Assert.Equal(1 + 3, bike.Count);
        Assert.Equal(1 + 2, moto.Count);
        Assert.Contains("3.2,0", bike[0]);                               // 4 x 0.8 wide
        Assert.Contains("3,10", moto[0]);                                // 3 x 1.0 wide
    }

    [Fact]
    public void EditNumberChangesAStallText()
    {
        // The 5 m row fits 2 stalls; 1.225,2.5 is inside the first, half of its 2.45 m width from
        // the row start, and it is renumbered to 17.
        string o = Run("HRPL", "0,0", "5,0", "HREN", "1.225,2.5", "17");
        var nums = Drawing.Objects(o, "DBText", "Elralia_Numbers").Select(t => Between(t, "text=\"", "\"")).ToList();
        Assert.Equal(new[] { "17", "2" }, nums);
    }

    [Fact]
    public void AutoDimensionsChainAcrossTheStallsCrossed()
    {
        // The dimension line runs from -1,2 to 9,2 across a 7.5 m row of 3 stalls and is placed
        // through 0,-3.
        string o = Run("HRPL", "0,0", "7.5,0", "HRDIM", "-1,2", "9,2", "0,-3");
        // from the row start to the first stall, the three stalls, then on to the row end
        Assert.Contains("[OK] 5 dimensions created.", o);
        var dims = Drawing.Objects(o, "AlignedDimension", "Elralia_Dimensions");
        // Chain points: the row start at -1, the stall edges at 0, 2.45 and 4.9, and the third
        // stall's far edge at 7.35; the fifth dimension runs on to the end at 9.
        Assert.Equal(new[] { "-1,2", "0,2", "2.45,2", "4.9,2", "7.35,2" }, dims.Select(d => Between(d, "xline1=", " ")));
        Assert.All(dims, d => Assert.Contains("dimscale=2 dimasz=0.15 ", d));   // the plot factor reaches the arrows once
    }

    [Fact]
    public void AccessibleBaysAreMarkedGroupedSignedAndCounted()
    {
        // A single bay on the right at 0,0 with rotation 0, then a combined pair on the left at
        // 20,0 rotated 90.
        string o = Run("DDP_ACC_REG", "Right", "0,0", "0", "HRACV", "Left", "20,0", "90");
        var bays = Drawing.Objects(o, "Polyline", "Elralia_Accessible").Where(l => l.Contains("1000:\"Accessible\"")).ToList();
        Assert.Equal(1 + 2, bays.Count);                                 // a single bay, then a combined pair
        var signs = Drawing.Objects(o, "BlockReference", "Elralia_Accessible");
        Assert.Equal(3, signs.Count);                                    // one 437 sign per bay (the built-in block)
        // every part of one placement shares one group: the first marking entity's reactor
        string g1 = Between(bays[0], "reactors=[", "]");
        Assert.True(Drawing.Objects(o, "AlignedDimension").Count(d => d.Contains("reactors=[" + g1 + "]")) >= 3);
        // The combined pair measures 2.50 + 2.40 + 2.50 = 7.40 across and 6.00 deep.
        Assert.Contains("[HRAM-ACC] overall=7.40x6.00 parts=2.50+2.40+2.50", o);
    }

    [Fact]
    public void ParkingTableCountsWhatTheCommandsDrew()
    {
        string o = Run("HRPL", "0,20", "12,20", "DDP_ACC_COMB_REG", "Right", "0,0", "0", "HROP", "Light", "Free", "1", "40,0", "",
                       "HRBK", "5", "60,0", "0", "HRMO", "3", "60,10", "0", "HRTB", "10", "4", "300", "0", "100,100");
        // The table cells are split on the quote-space-quote separators; each value still carries
        // its outer quotes, which are trimmed when the use label is searched.
        var cells = Between(Drawing.Objects(o, "Table").Single(), "cells=[", "]").Split(new[] { "\" \"" }, StringSplitOptions.None);
        int Row(string use) => Array.FindIndex(cells, c => c.Trim('"') == use);
        // The designed count is three cells before the use label and the required count two before
        // it.
        Assert.Equal("4", cells[Row("Private cars") - 3]);              // status, designed, required, basis, use
        Assert.Equal("2", cells[Row("Accessible (of total)") - 3]);
        Assert.Equal("1", cells[Row("Service vehicles") - 3]);
        Assert.Equal("8", cells[Row("Two-wheelers (bicycles/motorcycles)") - 3]);   // 5 bikes + 3 motorcycles
        Assert.Equal("25", cells[Row("Private cars") - 2]);              // 10 + 4 x 1.5 + 300/30, less the accessible one
    }

    // ---- rules ----

    [Fact]
    public void BayWidthsFollowTheAisleTables()
    {
        // Aisle 6.20 on level 1 allows the narrowest bay, 2.40.
        Assert.Equal(2.40, ParkRegs.MinBayWidth(1, 6.20, out _), 9);
        Assert.Equal(2.48, ParkRegs.MinBayWidth(1, 5.90, out _), 9);    // between the 2.45 and 2.50 rows
        Assert.Equal(2.40, ParkRegs.MinBayWidth(2, 5.60, out _), 9);    // the stricter of tables 3 and 4-6
        // A 4.0 m aisle is too narrow for level 1, so no width exists and NaN comes back.
        Assert.True(double.IsNaN(ParkRegs.MinBayWidth(1, 4.0, out _)));
        Assert.True(double.IsNaN(ParkRegs.RequiredAisleRow(1, 0)));     // W 2.30 has no level-1 aisle
        Assert.Equal(5.60, ParkRegs.RequiredAisleRow(2, 2), 9);
        Assert.Equal(5.20, ParkRegs.RequiredAisleRow(7, 0), 9);          // levels above 3 read level 3
    }

    [Fact]
    public void ColumnOptionsAreEmptyWhenNoBayFitsOrTheAisleIsTooNarrow()
    {
        Assert.Empty(ParkRegs.ColumnOptions(2, 5.25, 3.0));               // no bay fits
        Assert.Empty(ParkRegs.ColumnOptions(1, 4.0, 8.0));                // aisle too narrow for level 1
    }

    [Fact]
    public void AccessibleMarkingRefusesAParallelDepthAndWidensOnASlant()
    {
        // A depth only 5.7° off the row direction counts as parallel and is refused.
        Assert.Throws<ArgumentException>(() => AccMark.Build(new V2(0, 0), new V2(1, 0), new V2(1, 0.1), new[] { 2.5 }, new[] { false }, 5, false));
        var slanted = AccMark.Build(new V2(0, 0), new V2(1, 0), new V2(Math.Cos(Math.PI / 3), Math.Sin(Math.PI / 3)), new[] { 2.5 }, new[] { false }, 5, false);
        // A depth slanted at 60° widens the 2.5 m bay along the row to 2.5 / sin 60° ≈ 2.887.
        Assert.Equal(2.5 / Math.Sin(Math.PI / 3), slanted.Bays[0][1].X, 6);
    }

    /// <summary>
    /// Returns the text after the first a up to the next b; the tests use it to pull quoted values
    /// and bracketed lists out of listing lines.
    /// </summary>
    static string Between(string s, string a, string b)
    {
        int i = s.IndexOf(a) + a.Length;
        return s.Substring(i, s.IndexOf(b, i) - i);
    }
}
