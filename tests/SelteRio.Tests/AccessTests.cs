using Xunit;

namespace SelteRio.Tests;

/// <summary>Signs, road marks and accessibility jobs (JOBS A1-A9) through the console host, in English.</summary>
public sealed class AccessTests
{
    static string RunOn(string home, string[] drawing, params string[] lines) =>
        Host.Run(home, new[] { "DDP_LANG" }.Concat(lines), Drawing.Write(home, "in.dwg.txt", drawing));
    static string Run(params string[] lines) => RunOn(Host.NewHome(), new string[0], lines);

    /// <summary>A signs library drawing with two sign blocks, one under the "tr-sign-" prefix.</summary>
    static readonly string[] SignsLibrary =
    {
        "LayerTableRecord h=100 o=2 name=\"SIGN_FACE\" color=1",
        "BlockTableRecord h=110 o=1 name=\"tr-sign-301\"",
        "Circle h=111 o=110 layer=\"SIGN_FACE\" radius=0.3",
        "BlockTableRecord h=120 o=1 name=\"214\"",
        "Polyline h=121 o=120 layer=\"SIGN_FACE\" closed=1 vertices=[-0.3,-0.3 0.3,-0.3 0.3,0.3 -0.3,0.3]",
    };

    static int Count(string o, string type, string layer) => Drawing.Objects(o, type, layer).Count;

    [Fact]
    public void CrosswalkDrawsItsStripes()
    {
        string o = Run("HRCW", "0,0", "0,4", "10,0", "3");
        Assert.Contains("[OK] Crosswalk created.", o);
        Assert.Equal(3, Count(o, "Polyline", "Elralia_Crosswalk"));
        Assert.Contains("vertices=[0,0.5 0,1 3,1 3,0.5]", Drawing.Objects(o, "Polyline", "Elralia_Crosswalk")[0]);   // toward the direction point
    }

    [Fact]
    public void BusStopDrawsTactileStripsAndTheStopMark()
    {
        string o = Run("DDP_BUS_ACC", "20,0", "30,0");
        Assert.Equal(4, Count(o, "Polyline", "Elralia_Tactile_Yellow"));
        Assert.Equal(1, Count(o, "Polyline", "Elralia_RoadMarks"));
    }

    [Fact]
    public void TactileBarsRunAlongADownwardKerbAndDomesLieOnTheDepthSide()
    {
        string o = RunOn(Host.NewHome(), new[] { "Line h=100 o=13 start=0,10 end=10,0", "Line h=101 o=13 start=20,0 end=21.2,0" },
                         "HRTAC", "Guiding", "5,5", "6,6", "HRTAC", "Warning", "20.6,0", "20.6,-5");
        Assert.Contains("[OK] Tactile paving (0.60 m wide) created and grouped.", o);
        var bar = Drawing.Objects(o, "Polyline", "Elralia_Tactile_Geometric")[0];
        var v = bar.Substring(bar.IndexOf("vertices=[") + 10).TrimEnd(']', ' ').Split(' ').Take(2)
                   .Select(p => p.Split(',').Select(x => double.Parse(x.Trim(']'), System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToArray();
        Assert.True(v[1][0] > v[0][0] && v[1][1] < v[0][1], bar);        // the long side runs down to the right, like the kerb
        var domes = Drawing.Objects(o, "BlockReference", "Elralia_Tactile_Geometric");
        Assert.NotEmpty(domes);
        Assert.All(domes, d => Assert.Matches(@"position=[\d.]+,-", d));   // below the kerb, as picked
    }

    [Fact]
    public void SignsComeFromTheLibraryAndAMissingOneLeavesThePole()
    {
        string home = Host.NewHome();
        string lib = Drawing.Write(home, "signs.dwg.txt", SignsLibrary);
        string o = RunOn(home, new[] { "Line h=100 o=13 start=40,0 end=60,0" },
            "DDP_SIGN_ADD", "301", "1", "45,5", "40,0", lib,              // the library is asked for once
            "HRSG", "214", "2", "50,5", "", "30",
            "HRSG", "999", "1", "55,5", "", "0",
            "HRSG", "",
            "HRST", "200,0");
        var signs = Drawing.Objects(o, "BlockReference", "Elralia_Signs");
        Assert.Equal(2, signs.Count);
        Assert.Contains("rotation=90", signs[0]);                         // square to the kerb
        Assert.Contains("1000:\"TrafficSignBlock\" 1000:\"301\"", signs[0]);
        Assert.Contains("rotation=30 scale=2,2,2", signs[1]);
        Assert.Contains("text=\"301\" position=45.48,5 align=45.48,5 ", Drawing.Objects(o, "DBText", "Elralia_Signs")[0]);   // the label beside its sign
        Assert.Equal(3, Count(o, "Circle", "Elralia_Poles"));              // the unknown sign keeps its pole
        Assert.Contains("[!] Sign '999' was not found in the blocks drawing.", o);
        Assert.Contains("[!] No sign number - cancelled.", o);
        Assert.Contains("cells=[\"Sign quantities\" \"\" \"Qty\" \"Sign no.\" \"1\" \"301\" \"1\" \"214\"]", Drawing.Objects(o, "Table").Single());
        // the library path is remembered for the next session
        string again = RunOn(home, new string[0], "HRSG", "214", "1", "0,0", "", "0");
        Assert.Single(Drawing.Objects(again, "BlockReference", "Elralia_Signs"));
    }

    [Fact]
    public void SignTableWithoutSignsSaysSo()
    {
        string o = Run("DDP_SIGN_TABLE", "0,0");
        Assert.Empty(Drawing.Objects(o, "Table"));
        Assert.Contains("[ELTAVEX] No signs found in the drawing.", o);
    }

    [Fact]
    public void PoleDrawsTheChosenConfiguration()
    {
        string o = Run("HRPO", "90,0", "0", "2");
        Assert.Equal(1, Count(o, "Circle", "Elralia_Poles"));
        Assert.Equal(2, Count(o, "Polyline", "Elralia_Poles"));
    }

    [Fact]
    public void BoxMarking820DrawsItsFrameAndDiagonals()
    {
        string o = Run("HREV", "60,0", "66,4");
        var marks = Drawing.Objects(o, "Polyline", "Elralia_RoadMarks");
        Assert.Equal(3, marks.Count);
        Assert.Contains("closed=1 vertices=[60,0,0,0.1,0.1 66,0,0,0.1,0.1 66,4,0,0.1,0.1 60,4,0,0.1,0.1]", marks[0]);
        Assert.Contains("vertices=[60,0,0,0.1,0.1 66,4,0,0.1,0.1]", marks[1]);        // the two diagonals
        Assert.Contains("vertices=[66,0,0,0.1,0.1 60,4,0,0.1,0.1]", marks[2]);
    }

    [Fact]
    public void SpeedBumpLiesBetweenTheEndsEvenWhenTheyRunDown()
    {
        string o = Run("HRBU", "70,6", "70,0", "80,3", "2", "HRBU", "70,6", "70,0", "60,3", "1");
        var bumps = Drawing.Objects(o, "Polyline", "Elralia_SpeedBump");
        Assert.Contains("vertices=[70,6 70,0 74,0 74,6]", bumps[0]);
        Assert.Contains("vertices=[70,6 70,0 66,0 66,6]", bumps[1]);   // mirrored toward the direction point
        var marks = Drawing.Objects(o, "Polyline", "Elralia_RoadMarks");
        Assert.Equal(1 + 2 + 1 + 1, marks.Count);                         // the stripe and one triangle a lane
        Assert.Contains("vertices=[69.5,3.5 69.5,2.5 67.5,3]", marks[4]);  // pointing toward it
    }

    [Fact]
    public void LegendIsOnANoPlotLayer()
    {
        string home = Host.NewHome(), saved = Path.Combine(home, "out.dwg.txt");
        string o = RunOn(home, new string[0], "HRLG", "100,0", "SAVEAS " + saved);
        Assert.Equal(7, Count(o, "DBText", "Elralia_Legend_NoPlot"));
        Assert.Contains(File.ReadAllLines(saved), l => l.StartsWith("LayerTableRecord") && l.Contains("name=\"Elralia_Legend_NoPlot\"") && l.Contains("plot=0"));
    }
}
