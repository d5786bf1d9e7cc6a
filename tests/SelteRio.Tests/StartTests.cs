/*
 * Checks the plug-in's start and its system commands (about, licence, language and setup) through
 * the console host. Each test gets a clean home from Host.NewHome, so the first start finds no
 * licence and a full 14-day trial. Tests that start twice reuse one home to show that the language
 * choice and setup answers persist between starts. The last test drives a Session directly with a
 * TrialStores clock and moves that clock past the trial to see which commands are vetoed.
 */
using AcCoreConsole;
using SelteRio;
using Xunit;

namespace SelteRio.Tests;

/// <summary>The plug-in's start and its system commands (JOBS S1-S6, S12), run through the console host.</summary>
public sealed class StartTests
{
    [Fact]
    public void NetloadShowsTheBannerAndRegistersTheCommands()
    {
        string o = Host.Run(Host.NewHome(), new[] { "HRABOUT" });
        Assert.Contains("VellaTia v3.2.3", o);
        Assert.Contains(MainApp.Copyright, o);
        Assert.Contains("נותרו 14 ימים מתוך 14", o);          // a fresh machine is in its trial
        Assert.Contains("DDP_HELP", o);
        Assert.DoesNotContain("Unknown command \"HRABOUT\"", o);
    }

    [Fact]
    public void AboutShowsVersionCopyrightStatusAndMachineId()
    {
        string o = Host.Run(Host.NewHome(), new[] { "DDP_ABOUT" });
        string about = o.Substring(o.IndexOf("Command: DDP_ABOUT"));
        Assert.Contains("v3.2.3", about);
        Assert.Contains(MainApp.Copyright, about);
        Assert.Contains("גרסת ניסיון", about);
        // The machine id is printed as 12 upper-case hex digits.
        Assert.Matches("מזהה מחשב: [0-9A-F]{12}", about);
    }

    [Fact]
    public void LicenseCommandShowsTheMachineAndRefusesATypedKey()
    {
        // A typed key is refused, and the status shown by the last HRLIC is still the trial.
        string o = Host.Run(Host.NewHome(), new[] { "HRLIC", "ELTAVEX-ABCD-EFGH-IJKL" });
        Assert.Matches("מזהה מחשב: [0-9A-F]{12}", o);
        Assert.Contains("[!] מפתח שגוי למחשב זה או שפג תוקפו.", o);
        Assert.Contains("גרסת ניסיון", o.Substring(o.LastIndexOf("Command: HRLIC")));
    }

    [Fact]
    public void LicenseFileCommandRefusesAnUnsignedFileAndAMissingPath()
    {
        string home = Host.NewHome();
        string lic = Path.Combine(home, "unsigned.lic");
        // A licence body with every field but no signature line.
        File.WriteAllText(lic, "ELTAVEX-PROSUITE-LICENSE v1\nCompany=Acme\nLicensee=Dana\nScope=SITE\nMachines=*\nSerial=S-1\nIssued=2026-01-01\nExpires=2027-01-01\n");
        string o = Host.Run(home, new[] { "DDP_LICFILE", lic, "HRLICF", Path.Combine(home, "none.lic") });
        Assert.Contains("[!] קובץ הרישיון לא תקין: missing signature", o);
        // HRLICF names the missing path in its own output.
        Assert.Contains("none.lic", o.Substring(o.IndexOf("Command: HRLICF")));
        Assert.DoesNotContain("רישיון שנתי בתוקף", o);
    }

    [Fact]
    public void LanguageTogglesAndIsRemembered()
    {
        string home = Host.NewHome();
        string o = Host.Run(home, new[] { "DDP_LANG", "DDP_ABOUT" });
        Assert.Contains("Language set to English", o);
        Assert.Contains("Machine ID:", o.Substring(o.IndexOf("Command: DDP_ABOUT")));
        // Same home, second start: the saved English choice shows in the banner, and HRLANG
        // toggles away from English, so the English confirmation is absent.
        string again = Host.Run(home, new[] { "HRLANG" });
        Assert.Contains("Trial: 14 of 14 days left", again);    // the banner of the second start is in English
        Assert.DoesNotContain("Language set to English", again);
    }

    [Fact]
    public void SetupIsSavedAndOfferedAgain()
    {
        string home = Host.NewHome();
        Host.Run(home, new[] { "DDP_SETUP", "3", "5.5", "1.5", "0.8" });
        // Four empty answers accept the offered defaults, which are the values the first run
        // saved, shown in angle brackets.
        string o = Host.Run(home, new[] { "HRSET", "", "", "", "" });
        Assert.Contains("<3>", o);
        Assert.Contains("<5.5>", o);
        Assert.Contains("<1.5>", o);
        Assert.Contains("<0.8>", o);
        Assert.Contains("רמת שירות 3, מרווח 5.5מ', קנ\"מ 1.5, גובה טקסט 0.8", o);
    }

    [Fact]
    public void AfterTheTrialGatedCommandsAreVetoedAndExemptOnesRun()
    {
        // The trial is evaluated at T0, then the clock moves to day 15, one day past the 14-day
        // trial.
        using var stores = new TrialStores();
        LicenseCore.Evaluate();
        stores.Now = TrialStores.T0.AddDays(15);
        var output = new StringWriter();
        // NETLOAD loads the plug-in from its own assembly path, then two gated commands and one
        // exempt command run.
        new Session(output).Run(null, new[] { "NETLOAD " + typeof(MainApp).Assembly.Location, "DDP_SETUP", "HRSET", "DDP_ABOUT" });
        string o = output.ToString();
        Assert.Contains("*Command DDP_SETUP vetoed*", o);
        Assert.Contains("*Command HRSET vetoed*", o);
        // The veto output for DDP_SETUP mentions the 14-day period.
        Assert.Contains("14", o.Substring(o.IndexOf("Command: DDP_SETUP")));
        Assert.DoesNotContain("<1>", o);                        // no setup prompt was shown
        // DDP_ABOUT is exempt, so it still runs and shows the machine id.
        Assert.Contains("A1B2C3D4E5F6", o.Substring(o.IndexOf("Command: DDP_ABOUT")));
    }
}
