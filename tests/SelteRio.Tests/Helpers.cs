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
