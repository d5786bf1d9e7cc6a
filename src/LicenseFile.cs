/*
 * Reads, verifies and installs signed licence files. Parse splits the text into a header,
 * Key=Value fields and a Signature value. Canonical rebuilds the signed text from the fixed Fields
 * list, so field order and extra keys in the file do not affect it. Verify checks the header, the
 * required fields, an ECDSA P-256/SHA-256 signature, the dates and the scope. Best walks the
 * locations from Dirs and keeps the valid file with the latest expiry, while Install verifies one
 * file and copies it into UserDir.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SelteRio {

    /// <summary>
    /// Result of a successful Verify. Issued and Expires are date-only values marked as UTC, and
    /// SourcePath is filled in by Best or Install, never by Verify.
    /// </summary>
    public sealed class LicFile {
        public string Company;
        public string Licensee;
        public string Scope;
        public string Machines;
        public string Serial;
        public string SourcePath;
        public DateTime Issued;
        public DateTime Expires;

        // valid through the whole expiry day
        public DateTime EndUtc => Expires.Date.AddDays(1);
    }

    //───────────────────────────────────────────────────────────────
    // Signed licence files: a header line, Key=Value fields and an
    // ECDSA P-256 signature over the canonical field list.
    //───────────────────────────────────────────────────────────────
    public static class LicenseFile {

        public const string Header = "ELTAVEX-PROSUITE-LICENSE v1";
        public const string FileName = "ELTAVEX_ProSuite.lic";

        /// <summary>
        /// The order here defines the signed text built by Canonical and the order of Verify's
        /// required-field check. Reordering or adding a name changes the bytes that signatures are
        /// checked against.
        /// </summary>
        public static readonly string[] Fields = {
            "Company", "Licensee", "Scope", "Machines", "Serial", "Issued", "Expires"
        };
        /// <summary>
        /// Coordinates of the P-256 public key that Verify checks signatures with. Each needs 64
        /// hex characters to give a 32-byte coordinate. They are internal and non-readonly.
        /// </summary>
        internal static string PubX = "0E42B8368FDACC07C7B239085E95732E112A8A192FA2BF83F678F6236E394C76";
        internal static string PubY = "1036799A54C22B4D72C5401F6B8462727C5FCBA0F033769075D8D0301B03621D";
        /// <summary>
        /// The sequence of paths that Best walks in order. It defaults to DefaultDirs but can be
        /// reassigned within the assembly.
        /// </summary>
        internal static Func<IEnumerable<string>> Dirs = DefaultDirs;

        public static string UserDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ELTAVEX", "ProSuite", "License");

        public static string CommonDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ELTAVEX", "ProSuite", "License");

        // ELTAVEX_LIC_PATH (a file or a folder) is searched first.
        static IEnumerable<string> DefaultDirs() {
            string env = Environment.GetEnvironmentVariable("ELTAVEX_LIC_PATH");
            // An entry naming a file is read on its own by Best, and one naming a folder has its
            // *.lic files read; blank values are skipped.
            if (!string.IsNullOrWhiteSpace(env)) yield return env.Trim();
            yield return UserDir;
            yield return CommonDir;
        }

        /// <summary>
        /// Converts each pair of hex digits to one byte and drops an odd trailing digit, so "0E4"
        /// gives the single byte 0x0E.
        /// </summary>
        static byte[] Hex(string h) => Enumerable.Range(0, h.Length / 2)
            .Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray();

        public static Dictionary<string, string> Parse(string text, out string header,
                                                       out string signature) {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            header = null;
            signature = null;
            // Null text is treated as empty, and CRLF is normalised to LF before splitting.
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n')) {
                // Removes a byte-order mark left at the start of a line, so the first line can
                // still equal Header exactly.
                string line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // The first non-blank, non-comment line always becomes the header, even if it
                // contains '='.
                if (header == null) { header = line; continue; }
                int eq = line.IndexOf('=');
                // Lines without '=' or with an empty name, where eq is 0, are ignored.
                if (eq <= 0) continue;
                string name = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                // The Signature value is kept out of fields, and a later Signature line replaces
                // an earlier one. For other names, the first occurrence wins and duplicates are
                // dropped.
                if (name == "Signature") signature = value;
                else if (!fields.ContainsKey(name)) fields[name] = value;
            }
            return fields;
        }

        /// <summary>
        /// Missing fields become empty values, so a dictionary holding only Company=X yields
        /// Header, then "Company=X", then "Licensee=", "Scope=" and so on, one per line with no
        /// trailing newline. Values are used exactly as written in the file.
        /// </summary>
        public static string Canonical(IDictionary<string, string> d) =>
            Header + "\n" + string.Join("\n",
                Fields.Select(f => f + "=" + (d.TryGetValue(f, out string v) ? v : "")));

        public static byte[] SignedBytes(IDictionary<string, string> d) =>
            Encoding.UTF8.GetBytes(Canonical(d));

        /// <summary>
        /// Returns null with error set at the first failed check. Exceptions, such as a date that
        /// does not parse, are turned into their message by the outer catch.
        /// </summary>
        public static LicFile Verify(string text, string machineId, out string error) {
            error = null;
            try {
                var d = Parse(text, out string header, out string sig);
                if (header != Header) {
                    error = "not an ELTAVEX Pro Suite licence file";
                    return null;
                }
                // Every name in Fields must be present and non-empty. Keys not in Fields are
                // neither required nor signed.
                foreach (string k in Fields) {
                    if (!d.ContainsKey(k) || d[k].Length == 0) {
                        error = "missing field " + k;
                        return null;
                    }
                }
                if (string.IsNullOrEmpty(sig)) {
                    error = "missing signature";
                    return null;
                }
                byte[] sigBytes;
                try { sigBytes = Convert.FromBase64String(sig); }
                catch {
                    error = "bad signature encoding";
                    return null;
                }
                var p = new ECParameters { Curve = ECCurve.NamedCurves.nistP256 };
                p.Q = new ECPoint { X = Hex(PubX), Y = Hex(PubY) };
                using (var ec = ECDsa.Create(p)) {
                    // VerifyData expects the raw r||s form, which is 64 bytes for P-256 with 32
                    // bytes each. A DER-encoded signature of another length is reported as invalid
                    // without being checked.
                    if (sigBytes.Length != 64
                        || !ec.VerifyData(SignedBytes(d), sigBytes, HashAlgorithmName.SHA256)) {
                        error = "signature invalid (file was changed or not issued by ELTAVEX)";
                        return null;
                    }
                }
                // Dates must match yyyy-MM-dd exactly under the invariant culture. A month without
                // its leading zero throws, and the outer catch reports it.
                var inv = CultureInfo.InvariantCulture;
                var lic = new LicFile {
                    Company = d["Company"],
                    Licensee = d["Licensee"],
                    Scope = d["Scope"].ToUpperInvariant(),
                    Machines = d["Machines"],
                    Serial = d["Serial"],
                    Issued = DateTime.SpecifyKind(
                        DateTime.ParseExact(d["Issued"], "yyyy-MM-dd", inv), DateTimeKind.Utc),
                    Expires = DateTime.SpecifyKind(
                        DateTime.ParseExact(d["Expires"], "yyyy-MM-dd", inv), DateTimeKind.Utc)
                };
                // Equal issue and expiry dates are accepted, and EndUtc then covers that single
                // day.
                if (lic.Expires < lic.Issued) {
                    error = "expiry before issue date";
                    return null;
                }
                // Scope was upper-cased above, so "machine" also matches. The Machines list is
                // split on comma, semicolon or space and compared with machineId ignoring case.
                // Any scope other than MACHINE or SITE is rejected.
                if (lic.Scope == "MACHINE") {
                    bool listed = lic.Machines
                        .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Any(m => string.Equals(m, machineId, StringComparison.OrdinalIgnoreCase));
                    if (!listed) {
                        error = "licence is for other machine IDs";
                        return null;
                    }
                } else if (lic.Scope != "SITE") {
                    error = "unknown scope " + lic.Scope;
                    return null;
                }
                return lic;
            } catch (Exception ex) {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// The valid licence file with the latest expiry among all search
        /// locations, or null. Rejected files are reported in problems.
        /// </summary>
        public static LicFile Best(string machineId, DateTime nowUtc,
                                   List<string> problems = null) {
            // Holds the best licence so far across all locations.
            LicFile best = null;
            foreach (string dir in Dirs()) {
                IEnumerable<string> files;
                try {
                    // The file check comes first so that a path naming a single file is used
                    // alone. Missing paths and I/O errors skip the entry.
                    if (File.Exists(dir)) files = new[] { dir };
                    else if (Directory.Exists(dir)) files = Directory.GetFiles(dir, "*.lic");
                    else continue;
                } catch { continue; }

                foreach (string f in files) {
                    string text;
                    // Unreadable files are skipped without being added to problems.
                    try { text = File.ReadAllText(f, Encoding.UTF8); }
                    catch { continue; }
                    LicFile lic = Verify(text, machineId, out string err);
                    if (lic == null) {
                        problems?.Add(Path.GetFileName(f) + ": " + err);
                    } else if (lic.Issued > nowUtc.AddDays(2)) {
                        problems?.Add(Path.GetFileName(f) + ": issue date is in the future");
                    } else {
                        lic.SourcePath = f;
                        // Uses a strict greater-than, so on equal expiry dates the file found
                        // first is kept, and earlier search locations win ties.
                        if (best == null || lic.Expires > best.Expires) best = lic;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Verifies a licence file and copies it into the user licence
        /// folder, named after its serial.
        /// </summary>
        public static LicFile Install(string src, string machineId, out string error) {
            // Verifies before anything is written, so an invalid file never reaches UserDir.
            error = null;
            try {
                string text = File.ReadAllText(src, Encoding.UTF8);
                LicFile lic = Verify(text, machineId, out error);
                if (lic == null) return null;
                Directory.CreateDirectory(UserDir);
                // Characters other than letters, digits and '-' become '_', so "AB/12 C" becomes
                // "AB_12_C".
                string serial = new string(lic.Serial
                    .Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
                string target = Path.Combine(UserDir, "ELTAVEX_ProSuite_" + serial + ".lic");
                // If a file with this name holds different text, a name with a local-time stamp is
                // used instead. Identical content is left as it is.
                if (File.Exists(target) && File.ReadAllText(target, Encoding.UTF8) != text)
                    target = Path.Combine(UserDir, "ELTAVEX_ProSuite_" + serial + "_"
                                          + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".lic");
                // Writes UTF-8 without a byte-order mark, and only when the target does not exist
                // yet.
                if (!File.Exists(target))
                    File.WriteAllText(target, text, new UTF8Encoding(false));
                // Points at the copy in UserDir even when that copy already existed.
                lic.SourcePath = target;
                return lic;
            } catch (Exception ex) {
                error = ex.Message;
                return null;
            }
        }
    }
}
