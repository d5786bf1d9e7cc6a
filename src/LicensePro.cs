/*
 * Decides whether the tool may run. Evaluate merges a trial record kept in four places, writes the
 * merged record back to all of them, then checks a stored activation key and the best licence file
 * and turns the result into a LicInfo state. Keys are base-32 strings carrying a day count and an
 * ECDSA signature over the machine ID; Activate checks a key and stores it in the registry. Trial
 * records carry an HMAC keyed with MachineId, so a record made under another ID fails Decode.
 * Evaluate and Activate read the time through UtcNow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Microsoft.Win32;

namespace SelteRio {
    /// <summary>
    /// Snapshot built by Evaluate. DaysToExpiry stays -1 when neither a key nor a licence file
    /// supplied an expiry.
    /// </summary>
    public sealed class LicInfo {
        public LicState State;
        public int TrialDaysLeft;
        public int TrialDaysUsed;
        public DateTime? Expiry;
        public LicFile File;
        public int DaysToExpiry = -1;

        /// <summary>
        /// Only Licensed and Trial allow use. LicenseExpired, TrialExpired and ClockRolledBack do not.
        /// </summary>
        public bool Allowed => State == LicState.Licensed || State == LicState.Trial;

        // A licence file shows its own expiry date; a key shows the key's.
        public DateTime? ShowExpiry => File == null ? Expiry : File.Expires;
    }

    //───────────────────────────────────────────────────────────────
    // The trial machinery: four stores (two HKCU registry keys,
    // LocalAppData, ProgramData); the earliest first-run and the latest
    // last-seen win, and a clock more than RollbackToleranceDays behind
    // the last-seen time counts as rolled back.
    //───────────────────────────────────────────────────────────────
    public static class LicenseCore {

        /// <summary>
        /// Trial length in whole days, measured from the earliest first-run time found.
        /// </summary>
        public const int TrialDays = 14;
        // clock rollback >= 2d = stuck; a day back is ignored (timezone)
        public const int RollbackToleranceDays = 2;
        /// <summary>
        /// When non-null, MachineId returns this value instead of hashing. Because Mac keys on
        /// MachineId, records written under a different ID then stop decoding.
        /// </summary>
        internal static string MachineIdOverride;

        /// <summary>
        /// Both registry paths are opened under HKCU only.
        /// </summary>
        internal static string RegMain = @"Software\ElraliaEngineering\SelteRio";
        internal static string RegAlt = @"Software\Classes\ELTAVEX.ProSuite.Cache"; // HKCU only; no admin
        internal static string FileA = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ELTAVEX", "ProSuite", "state.dat");
        internal static string FileB = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ELTAVEX", "ProSuite", "state.dat");
        internal static string PubX = "3A7605AB4AF60F8092476AC074A6B54A7A6FDE6F9DB362FF0429AA64DD9A36C4";
        internal static string PubY = "C5B25FEB953EE817122C587EC61E854C40C3B2F89C35731FBFF815457DE22DD9";
        /// <summary>
        /// Day zero for key day counts, so a key carrying 366 expires 366 days after this instant.
        /// </summary>
        internal static readonly DateTime Epoch = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        internal static Func<DateTime> UtcNow = () => DateTime.UtcNow;

        // 32-char alphabet for short codes
        const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        //-------------------------------------------------------------------
        // Machine ID: <host>|<user>|<MachineGuid>, first 12 SHA-256 hex chars
        //-------------------------------------------------------------------
        public static string MachineId {
            get {
                if (MachineIdOverride != null) return MachineIdOverride;
                // GetMachineGuid returns "" on failure, so the ID is still computed, from host and
                // user only.
                string raw = $"{Environment.MachineName}|{Environment.UserName}|{GetMachineGuid()}";
                using (var sha = SHA256.Create()) {
                    // Keeps the first 6 hash bytes, which gives 12 uppercase hex characters.
                    return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))
                                            .Take(6).Select(b => b.ToString("X2")));
                }
            }
        }
        static string GetMachineGuid() {
            try {
                // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same
                // value.
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                 RegistryView.Registry64)
                               .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return k?.GetValue("MachineGuid")?.ToString() ?? "";
            } catch { return ""; }
        }

        //-------------------------------------------------------------------
        // Short activation key
        //-------------------------------------------------------------------
        static byte[] Hex(string h) => Enumerable.Range(0, h.Length / 2)
            .Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray();

        /// <summary>
        /// The machine ID is upper-cased here, so key checks ignore the case of the ID. The day
        /// count is written in decimal after a fixed prefix.
        /// </summary>
        internal static byte[] KeyMessage(string machineId, int days) =>
            Encoding.UTF8.GetBytes($"ELTAVEX|{machineId.ToUpperInvariant()}|{days}");

        /// <summary>
        /// Collects 5 bits per character and emits a byte each time 8 bits are available, dropping
        /// any leftover bits. Eight characters give 40 bits, which is 5 bytes. A key needs 66
        /// bytes, so at least 106 characters are required.
        /// </summary>
        static byte[] FromBase32(string s) {
            var bytes = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (char ch in s) {
                int v = B32.IndexOf(ch);
                // Unknown characters throw. ParseKey filters its input first, so this only fires
                // on direct calls.
                if (v < 0) throw new FormatException();
                buffer = (buffer << 5) | v; bits += 5;
                if (bits >= 8) { bits -= 8; bytes.Add((byte)((buffer >> bits) & 0xFF)); }
            }
            return bytes.ToArray();
        }

        /// <summary>Returns the expiry date in UTC, or null.</summary>
        public static DateTime? ParseKey(string key, string machineId) {
            try {
                // Upper-cases the key and drops every character outside B32, so dashes and spaces
                // in a typed key are ignored. The digits 0, 1, 8 and 9 are dropped too.
                string s = new string((key ?? "").ToUpperInvariant()
                    .Where(ch => B32.IndexOf(ch) >= 0).ToArray());
                if (s.StartsWith("ELTAVEX")) s = s.Substring(4);
                byte[] raw = FromBase32(s);
                // The first two bytes form a big-endian day count from 0 to 65535, and the next 64
                // are a raw r||s signature. Any further bytes are ignored.
                if (raw.Length < 2 + 64) return null;
                int days = (raw[0] << 8) | raw[1];
                byte[] sig = raw.Skip(2).Take(64).ToArray();
                var p = new ECParameters { Curve = ECCurve.NamedCurves.nistP256 };
                p.Q = new ECPoint { X = Hex(PubX), Y = Hex(PubY) };
                using (var key256 = ECDsa.Create(p))
                    if (!key256.VerifyData(KeyMessage(machineId, days), sig,
                                           HashAlgorithmName.SHA256))
                        return null;
                // Reached only after the signature verifies. Raw bytes 0x01 0x6E give 366 days
                // after Epoch.
                return Epoch.AddDays(days);
            } catch { return null; }
        }

        //-------------------------------------------------------------------
        // Trial record v1|<first>|<last>|<hmac16>
        //-------------------------------------------------------------------
        static string Mac(long first, long last) {
            // The HMAC key includes MachineId, so the same first and last values produce a
            // different MAC on each machine.
            byte[] key = Encoding.UTF8.GetBytes(
                $"ELTAVEX.ProSuite.trial.v1|{MachineId}|7c1e");
            using (var h = new HMACSHA256(key))
                return string.Concat(h.ComputeHash(
                    Encoding.UTF8.GetBytes($"v1|{first}|{last}"))
                    .Take(16).Select(x => x.ToString("x2")));
        }
        /// <summary>
        /// First and Last are DateTime tick counts.
        /// </summary>
        static string Encode(Rec r) => $"v1|{r.First}|{r.Last}|{Mac(r.First, r.Last)}";
        static Rec? Decode(string s) {
            try {
                var p = (s ?? "").Trim().Split('|');
                // Any other part count or version yields null, and a number that does not parse is
                // caught below.
                if (p.Length != 4 || p[0] != "v1") return null;
                long first = long.Parse(p[1]), last = long.Parse(p[2]);
                return string.Equals(Mac(first, last), p[3],
                       StringComparison.OrdinalIgnoreCase)
                    ? new Rec { First = first, Last = last } : null;
            } catch { return null; }
        }
        struct Rec { public long First, Last; }

        /// <summary>
        /// Reads from HKCU only. A missing key, a missing value or any error gives null.
        /// </summary>
        static string RegGet(string path, string name) {
            try { using (var k = Registry.CurrentUser.OpenSubKey(path))
                      return k?.GetValue(name)?.ToString(); }
            catch { return null; }
        }
        static void RegSet(string path, string name, string v) {
            // Errors are swallowed, so one store that cannot be written does not stop the others
            // from being updated.
            try { using (var k = Registry.CurrentUser.CreateSubKey(path)) k.SetValue(name, v); }
            catch { }
        }
        static string FileGet(string f) {
            try { return File.Exists(f) ? File.ReadAllText(f) : null; } catch { return null; }
        }
        static void FileSet(string f, string v) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                // Reset hidden/read-only before writing — otherwise a
                // second write throws UnauthorizedAccessException and
                // that store silently stops being updated.
                if (File.Exists(f)) File.SetAttributes(f, FileAttributes.Normal);
                File.WriteAllText(f, v);
                // The file always ends up hidden, which is why the next write first resets the
                // attributes above.
                File.SetAttributes(f, FileAttributes.Hidden);
            } catch { }
        }

        // How many of the four stores currently hold a valid trial record.
        internal static int ValidStoreCount() =>
            new[] { RegGet(RegMain, "TrialState"), RegGet(RegAlt, "S"),
                    FileGet(FileA), FileGet(FileB) }
                .Select(Decode).Count(r => r != null);

        //-------------------------------------------------------------------
        // Evaluate
        //-------------------------------------------------------------------
        public static LicInfo Evaluate() {
            DateTime now = UtcNow();
            // All four stores are read in a fixed order. Unreadable, malformed or wrongly MACed
            // entries are dropped.
            var recs = new[] { RegGet(RegMain, "TrialState"), RegGet(RegAlt, "S"),
                               FileGet(FileA), FileGet(FileB) }
                .Select(Decode).Where(r => r != null).Select(r => r.Value).ToList();
            // Sentinels meaning that no record has been found yet.
            long first = long.MaxValue, last = 0;
            foreach (var r in recs) { first = Math.Min(first, r.First);
                                      last = Math.Max(last, r.Last); }
            // The plain FirstRun and LastSeen values carry no MAC and are merged as well. FirstRun
            // counts only when it is positive.
            if (long.TryParse(RegGet(RegMain, "FirstRun"), out long f0) && f0 > 0)
                first = Math.Min(first, f0);
            if (long.TryParse(RegGet(RegMain, "LastSeen"), out long seen))
                last = Math.Max(last, seen);
            // On a first run with no stores, both times start at now, which gives a fresh trial.
            if (first == long.MaxValue) first = now.Ticks;
            if (last == 0) last = now.Ticks;
            // 864000000000 ticks is one day. With last-seen 3 days ahead of now, the clock counts
            // as rolled back; with it 1 day ahead, it does not.
            bool rolledBack = now.Ticks < last - (long)RollbackToleranceDays * 864000000000L;
            // Time used from here on never moves backwards. When the clock is behind, the stored
            // last-seen time is kept for every calculation below.
            long effective = Math.Max(now.Ticks, last);
            // Keeps the record's first time no later than its last time.
            if (first > effective) first = effective;
            // The merged record is written to all four stores on every call, so a deleted or
            // corrupted store is refilled from the others.
            string rec = Encode(new Rec { First = first, Last = effective });
            RegSet(RegMain, "TrialState", rec); RegSet(RegAlt, "S", rec);
            FileSet(FileA, rec); FileSet(FileB, rec);
            RegSet(RegMain, "FirstRun", first.ToString());
            RegSet(RegMain, "LastSeen", effective.ToString());

            var info = new LicInfo();
            var nowUtc = new DateTime(effective, DateTimeKind.Utc);
            // Rounds down, so 13.9 elapsed days gives 13 used and 1 left, while 14.0 gives 0 left.
            info.TrialDaysUsed = (int)Math.Floor(
                (nowUtc - new DateTime(first, DateTimeKind.Utc)).TotalDays);
            info.TrialDaysLeft = Math.Max(0, Math.Min(TrialDays,
                                                      TrialDays - info.TrialDaysUsed));
            // With no stored key, ParseKey gets "", decodes 0 bytes and returns null.
            info.Expiry = IgnoreKey() ? null : ParseKey(RegGet(RegMain, "LicenseKey") ?? "", MachineId);
            // A valid .lic file wins over the stored key when it runs
            // later than the key.
            try {
                // Best receives effective time, so its future-issue check ignores a clock that was
                // set back. An exception here keeps the key result.
                var fl = LicenseFile.Best(MachineId, nowUtc);
                // The file's EndUtc, the day after its expiry date, replaces the key's expiry only
                // when it is strictly later.
                if (fl != null && (info.Expiry == null
                                   || fl.EndUtc > info.Expiry.Value)) {
                    info.Expiry = fl.EndUtc; info.File = fl;
                }
            } catch { }
            if (info.Expiry != null)
                info.DaysToExpiry = (int)Math.Ceiling((info.Expiry.Value - nowUtc).TotalDays);

            // Rollback takes precedence even over a valid licence. Otherwise any expiry decides
            // between Licensed and LicenseExpired and the trial is ignored; only with no expiry
            // does the trial count apply.
            info.State = rolledBack
                    ? LicState.ClockRolledBack
                    : (info.Expiry != null
                        ? (nowUtc < info.Expiry.Value) ? LicState.Licensed : LicState.LicenseExpired
                        : info.TrialDaysLeft > 0 ? LicState.Trial : LicState.TrialExpired);
            return info;
        }

        // test/driver hook: ELTAVEX_LIC_IGNORE_KEY=1 treats every stored license
        // key as absent, so the trial cycle can always be exercised even
        // on a machine that has been activated.
        static bool IgnoreKey() =>
            Environment.GetEnvironmentVariable("ELTAVEX_LIC_IGNORE_KEY") == "1";

        /// <summary>
        /// Stores the normalised key only if it verifies for this machine and expires after now. It
        /// returns the expiry, or null, and does not itself re-run Evaluate.
        /// </summary>
        public static DateTime? Activate(string key) {
            key = (key ?? "").Trim().ToUpperInvariant();
            DateTime? exp = ParseKey(key, MachineId);
            if (exp == null || exp.Value <= UtcNow()) return null;
            RegSet(RegMain, "LicenseKey", key);
            return exp;
        }
    }
}
