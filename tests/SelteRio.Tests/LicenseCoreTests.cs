using SelteRio;
using Xunit;

namespace SelteRio.Tests;

/// <summary>The licence core that every gated command rests on, driven through its own clock hook and with
/// its four stores and its licence folder pointed at a temporary place.</summary>
public sealed class LicenseCoreTests : IDisposable
{
    static readonly DateTime T0 = TrialStores.T0;
    readonly TrialStores _stores = new TrialStores();

    public void Dispose() => _stores.Dispose();

    [Fact]
    public void FreshMachineStartsTheTrialAndCountsWholeDays()
    {
        var first = LicenseCore.Evaluate();
        Assert.Equal(LicState.Trial, first.State);
        Assert.Equal(14, first.TrialDaysLeft);
        Assert.True(first.Allowed);

        _stores.Now = T0.AddDays(5.9);
        var later = LicenseCore.Evaluate();
        Assert.Equal(5, later.TrialDaysUsed);
        Assert.Equal(9, later.TrialDaysLeft);
        Assert.Equal(LicState.Trial, later.State);
    }

    [Fact]
    public void AfterFourteenDaysTheTrialBlocks()
    {
        LicenseCore.Evaluate();
        _stores.Now = T0.AddDays(13.99);
        Assert.Equal(LicState.Trial, LicenseCore.Evaluate().State);
        _stores.Now = T0.AddDays(14);
        var over = LicenseCore.Evaluate();
        Assert.Equal(LicState.TrialExpired, over.State);
        Assert.Equal(0, over.TrialDaysLeft);
        Assert.False(over.Allowed);
        Assert.False(Licensing.Check());
        Assert.Contains("14", Licensing.StatusText());
    }

    [Fact]
    public void ClockSetBackMoreThanTwoDaysCountsAsRolledBack()
    {
        _stores.Now = T0.AddDays(6);
        LicenseCore.Evaluate();
        _stores.Now = T0.AddDays(5);           // a day back: tolerated, days are counted from the last seen time
        var tolerated = LicenseCore.Evaluate();
        Assert.Equal(LicState.Trial, tolerated.State);
        Assert.Equal(14, tolerated.TrialDaysLeft + tolerated.TrialDaysUsed);

        _stores.Now = T0.AddDays(3.5);         // two and a half days behind the last seen time
        var back = LicenseCore.Evaluate();
        Assert.Equal(LicState.ClockRolledBack, back.State);
        Assert.False(back.Allowed);

        _stores.Now = T0.AddDays(6.5);         // the clock put right again
        Assert.Equal(LicState.Trial, LicenseCore.Evaluate().State);
    }

    [Fact]
    public void DeletedStoresAreRestoredFromTheOthers()
    {
        LicenseCore.Evaluate();
        _stores.Now = T0.AddDays(4);
        LicenseCore.Evaluate();
        File.Delete(LicenseCore.FileA);
        File.Delete(LicenseCore.FileB);
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(LicenseCore.RegAlt, false);
        Assert.Equal(1, LicenseCore.ValidStoreCount());

        _stores.Now = T0.AddDays(4.5);
        var after = LicenseCore.Evaluate();
        Assert.Equal(4, after.TrialDaysUsed);   // the first run survives in the remaining store
        Assert.Equal(4, LicenseCore.ValidStoreCount());

        File.WriteAllText(LicenseCore.FileA, "v1|1|2|00000000000000000000000000000000");   // a forged record
        Assert.Equal(3, LicenseCore.ValidStoreCount());
    }

    [Fact]
    public void ABadKeyIsRefusedAndNotStored()
    {
        LicenseCore.Evaluate();
        Assert.Null(LicenseCore.Activate("ELTAVEX-ABCD-EFGH"));
        Assert.Null(LicenseCore.Activate(new string('A', 120)));   // long enough, but the signature fails
        Assert.Null(LicenseCore.ParseKey(new string('Q', 110), LicenseCore.MachineId));
        var i = LicenseCore.Evaluate();
        Assert.Equal(LicState.Trial, i.State);
        Assert.Null(i.Expiry);
    }

    const string Unsigned = "ELTAVEX-PROSUITE-LICENSE v1\nCompany=Acme\nLicensee=Dana\nScope=SITE\nMachines=*\nSerial=S-1\nIssued=2026-01-01\nExpires=2027-01-01\n";

    [Fact]
    public void UnsignedOrForgedLicenceFilesAreRefused()
    {
        Assert.Null(LicenseFile.Verify(Unsigned, "A1B2C3D4E5F6", out string err));
        Assert.Equal("missing signature", err);
        Assert.Null(LicenseFile.Verify(Unsigned + "Signature=%%%\n", "A1B2C3D4E5F6", out err));
        Assert.Equal("bad signature encoding", err);
        // a signature of the right form that does not verify (Mono has no ECDSA verifier and says so instead)
        Assert.Null(LicenseFile.Verify(Unsigned + "Signature=" + Convert.ToBase64String(new byte[64]) + "\n", "A1B2C3D4E5F6", out err));
        Assert.False(string.IsNullOrEmpty(err));
        Assert.Null(LicenseFile.Verify(Unsigned.Replace("Serial=S-1\n", ""), "A1B2C3D4E5F6", out err));
        Assert.Equal("missing field Serial", err);
        Assert.Null(LicenseFile.Verify("SOMETHING ELSE\n", "A1B2C3D4E5F6", out err));
        Assert.Equal("not an ELTAVEX Pro Suite licence file", err);

        // a forged file in the licence folder is reported and leaves the trial in force
        string licDir = Path.Combine(_stores.Dir, "lic");
        Directory.CreateDirectory(licDir);
        File.WriteAllText(Path.Combine(licDir, "forged.lic"), Unsigned + "Signature=" + Convert.ToBase64String(new byte[64]) + "\n");
        var problems = new List<string>();
        Assert.Null(LicenseFile.Best("A1B2C3D4E5F6", T0, problems));
        Assert.Single(problems);
        Assert.StartsWith("forged.lic: ", problems[0]);
        Assert.Equal(LicState.Trial, LicenseCore.Evaluate().State);
        Assert.Null(Licensing.InstallFile(Path.Combine(licDir, "forged.lic"), out err));
        Assert.False(string.IsNullOrEmpty(err));
    }

    [Fact]
    public void ParseTakesTheFirstLineAsHeaderAndTheFirstValueOfAField()
    {
        string text = "\uFEFF# comment\r\n\r\nELTAVEX-PROSUITE-LICENSE v1\r\nCompany=First\r\nCompany=Second\r\nno equals sign\r\n=empty name\r\n"
                    + "Licensee = Dana Cohen \r\nSignature=AAA\r\nSignature=BBB\r\n";
        var d = LicenseFile.Parse(text, out string header, out string sig);
        Assert.Equal(LicenseFile.Header, header);
        Assert.Equal("First", d["Company"]);
        Assert.Equal("Dana Cohen", d["Licensee"]);
        Assert.Equal("BBB", sig);
        Assert.Equal(2, d.Count);
        Assert.False(d.ContainsKey("Signature"));
        // the signed text has the seven fields in their fixed order, missing ones empty
        Assert.Equal("ELTAVEX-PROSUITE-LICENSE v1\nCompany=First\nLicensee=Dana Cohen\nScope=\nMachines=\nSerial=\nIssued=\nExpires=",
                     LicenseFile.Canonical(d));
    }
}
