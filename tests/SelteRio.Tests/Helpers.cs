using System.Diagnostics;
using System.Text;
using SelteRio;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SelteRio.Tests;

/// <summary>Runs the console host the way a user does: mono accoreconsole.exe (or acad.exe) /i drawing /s script,
/// in its own home folder so the registry, settings and licence stores start fresh.</summary>
static class Host
{
    // the build output folder (the test runner may shadow-copy the assemblies elsewhere)
    static string Bin => Path.GetDirectoryName(new Uri(typeof(Host).Assembly.CodeBase).LocalPath)!;
    public static string Plugin => Path.Combine(Bin, "VellaTia.dll");

    public static string NewHome()
    {
        string home = Path.Combine(Path.GetTempPath(), "selterio-home-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    /// <summary>NETLOADs the plug-in, then runs the script lines; returns everything the host printed.</summary>
    public static string Run(string home, IEnumerable<string> lines, string? drawing = null, bool acad = false)
    {
        string exe = Path.Combine(Bin, "accoreconsole.exe");
        if (acad)
        {
            string copy = Path.Combine(Bin, "acad.exe");
            if (!File.Exists(copy)) File.Copy(exe, copy);
            exe = copy;
        }
        string scr = Path.Combine(home, "run-" + Guid.NewGuid().ToString("N") + ".scr");
        File.WriteAllLines(scr, new[] { "NETLOAD " + Plugin }.Concat(lines), new UTF8Encoding(false));
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" /s \"{scr}\"" + (drawing == null ? "" : $" /i \"{drawing}\""))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = home
        };
        psi.EnvironmentVariables["HOME"] = home;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("host did not finish"); }
        return output + err.Result;
    }
}

/// <summary>Points the licence core's four stores and its licence folder at a temporary place and drives its clock.</summary>
sealed class TrialStores : IDisposable
{
    public static readonly DateTime T0 = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    readonly string _dir = Path.Combine(Path.GetTempPath(), "selterio-lic-" + Guid.NewGuid().ToString("N"));
    readonly (string, string, string, string) _saved = (LicenseCore.RegMain, LicenseCore.RegAlt, LicenseCore.FileA, LicenseCore.FileB);
    public DateTime Now = T0;
    public string Dir => _dir;

    public TrialStores()
    {
        Directory.CreateDirectory(_dir);
        string tag = Path.GetFileName(_dir);
        LicenseCore.RegMain = @"Software\SelteRioTests\" + tag + @"\Main";
        LicenseCore.RegAlt = @"Software\SelteRioTests\" + tag + @"\Alt";
        LicenseCore.FileA = Path.Combine(_dir, "a", "state.dat");
        LicenseCore.FileB = Path.Combine(_dir, "b", "state.dat");
        LicenseCore.MachineIdOverride = "A1B2C3D4E5F6";
        LicenseCore.UtcNow = () => Now;
        LicenseFile.Dirs = () => new[] { Path.Combine(_dir, "lic") };
    }

    public void Dispose()
    {
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\SelteRioTests\" + Path.GetFileName(_dir), false); } catch { }
        try { Directory.Delete(_dir, true); } catch { }
        (LicenseCore.RegMain, LicenseCore.RegAlt, LicenseCore.FileA, LicenseCore.FileB) = _saved;
        LicenseCore.MachineIdOverride = null;
        LicenseCore.UtcNow = () => DateTime.UtcNow;
    }
}

/// <summary>Small input drawings in the stand-in's text format: the standard tables, then the given lines
/// (model space is owner 13, handles from 100 up are free).</summary>
static class Drawing
{
    const string Tables = @"HEADER next=1000 insunits=6 clayer=#F textstyle=#10 celtype=#D dimstyle=#11 blocks=#1 layers=#2 styles=#3 linetypes=#4 regapps=#5 dimstyles=#6 nod=#7
BlockTable h=1
LayerTable h=2
TextStyleTable h=3
LinetypeTable h=4
RegAppTable h=5
DimStyleTable h=6
DBDictionary h=7
LinetypeTableRecord h=C o=4 name=""ByBlock""
LinetypeTableRecord h=D o=4 name=""ByLayer""
LinetypeTableRecord h=E o=4 name=""Continuous""
LayerTableRecord h=F o=2 name=""0""
TextStyleTableRecord h=10 o=3 name=""Standard"" file=""txt""
DimStyleTableRecord h=11 o=6 name=""Standard""
RegAppTableRecord h=12 o=5 name=""ACAD""
BlockTableRecord h=13 o=1 name=""*Model_Space""
BlockTableRecord h=14 o=1 name=""*Paper_Space""
";

    public static string Write(string home, string name, params string[] lines)
    {
        string path = Path.Combine(home, name);
        File.WriteAllText(path, Tables + string.Join("\n", lines) + "\n");
        return path;
    }

    /// <summary>The listing lines of one type (and, if given, on one layer).</summary>
    public static List<string> Objects(string output, string type, string? layer = null) =>
        output.Split('\n').Where(l => l.StartsWith(type + " h=") && (layer == null || l.Contains("layer=\"" + layer + "\""))).ToList();
}
