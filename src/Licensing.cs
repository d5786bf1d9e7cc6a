/*
 * Exposes the license state from LicenseCore as simple queries, localized status and warning
 * texts, and a gate that blocks commands. Every query calls LicenseCore.Evaluate() again rather
 * than sharing one result. Check() is the gate: it messages and returns false for a blocking
 * state, and warns once per session when a license is near expiry. AttachGuard() scans this
 * assembly once for command attributes, builds the set of gated command names and then subscribes
 * to lock-mode changes. From then on OnLockModeChanged vetoes any gated command that Check()
 * refuses, so commands are gated without calling Check() themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace SelteRio
{
    /// <summary>
    /// Facade over LicenseCore/LicenseFile — the gate for the commercial edition.
    /// States: trial (14d) / licensed / expired / clock-rollback.
    /// </summary>
    public static class Licensing
    {
        /// <summary>
        /// These members forward to LicenseCore, and each evaluating one runs its own Evaluate()
        /// call, so reading two of them in a row costs two evaluations.
        /// </summary>
        public static string MachineId => LicenseCore.MachineId;
        public static DateTime? ParseKey(string key, string machineId) => LicenseCore.ParseKey(key, machineId);
        public static DateTime? LicenseExpiry() => LicenseCore.Evaluate().Expiry;

        public static bool IsActivated() => LicenseCore.Evaluate().State == LicState.Licensed;

        public static int DaysToExpiry() => LicenseCore.Evaluate().DaysToExpiry;
        public static int TrialDaysLeft() => LicenseCore.Evaluate().TrialDaysLeft;

        public static DateTime? Activate(string key) => LicenseCore.Activate(key);

        public static string StatusText() => StatusText(LicenseCore.Evaluate());

        /// <summary>
        /// Picks one message per state. ShowExpiry is dereferenced with ! only in the Licensed and
        /// LicenseExpired branches, so those states must carry an expiry date. The machine ID is
        /// added only to the two blocking expiry messages.
        /// </summary>
        private static string StatusText(LicInfo i)
        {
            string mid = MachineId;
            switch (i.State)
            {
                case LicState.ClockRolledBack:
                    return Lang.T("שעון המחשב מוקדם מהתאריך האחרון שנרשם. הפקודות חסומות עד לתיקון תאריך המחשב.",
                                  "System clock is behind the last recorded date. Commands are blocked until the date is corrected.");
                case LicState.Licensed:
                    // Licensee and serial are appended only when the evaluation carries a license
                    // file (i.File non-null).
                    return Lang.T($"רישיון שנתי בתוקף עד {i.ShowExpiry!.Value:dd/MM/yyyy} (נותרו {i.DaysToExpiry} ימים)",
                                  $"Annual license valid until {i.ShowExpiry!.Value:dd/MM/yyyy} ({i.DaysToExpiry} days left)") +
                           (i.File != null ? $" | {i.File.Licensee} | {i.File.Serial}" : "");
                case LicState.LicenseExpired:
                    return Lang.T($"תוקף הרישיון של ELTAVEX Pro Suite הסתיים בתאריך {i.ShowExpiry!.Value:dd/MM/yyyy} והפקודות חסומות. יש לפנות ל-ELTAVEX לחידוש הרישיון השנתי: office@eltavex.example. לאחר קבלת קובץ רישיון חדש: DDP_LICFILE (או מפתח: DDP_LICENSE). מזהה מחשב: {mid}",
                                  $"The ELTAVEX Pro Suite license expired on {i.ShowExpiry!.Value:dd/MM/yyyy}; commands are blocked. Contact ELTAVEX to renew the annual license: office@eltavex.example. Then load the new license file with DDP_LICFILE (or a key with DDP_LICENSE). Machine ID: {mid}");
                case LicState.TrialExpired:
                    return Lang.T($"תקופת הניסיון ({LicenseCore.TrialDays} ימים) הסתיימה והתוסף נעול. לטעינת קובץ רישיון: DDP_LICFILE (או מפתח: DDP_LICENSE). לרכישה: office@eltavex.example. מזהה מחשב: {mid}",
                                  $"The {LicenseCore.TrialDays}-day trial has ended and the add-on is locked. Load a license file with DDP_LICFILE (or a key with DDP_LICENSE). To buy: office@eltavex.example. Machine ID: {mid}");
                // Reached by every state not listed above, including the running trial.
                default:
                    return Lang.T($"גרסת ניסיון: נותרו {i.TrialDaysLeft} ימים מתוך {LicenseCore.TrialDays}. להפעלת רישיון: DDP_LICENSE",
                                  $"Trial: {i.TrialDaysLeft} of {LicenseCore.TrialDays} days left. To activate: DDP_LICENSE");
            }
        }

        /// <summary>
        /// Inclusive threshold: 30 days left warns, 31 does not.
        /// </summary>
        private const int WarnDays = 30;
        /// <summary>
        /// Process-wide flag set only by Check(). Nothing here resets it, and LoadWarning() neither
        /// reads nor sets it, so the load banner and one command-time warning can both appear.
        /// </summary>
        private static bool _warnedThisSession;

        /// <summary>Expiry-warning wording, shared by the plugin-load banner
        /// and the command-time warning (Check()).</summary>
        public static string ExpiryWarning(LicInfo i) =>
            Lang.T($"שים לב: הרישיון השנתי יפוג בעוד {i.DaysToExpiry} ימים ({i.ShowExpiry!.Value:dd/MM/yyyy}). לחידוש פנה ל-ELTAVEX: office@eltavex.example",
                   $"Note: the annual license expires in {i.DaysToExpiry} days ({i.ShowExpiry!.Value:dd/MM/yyyy}). To renew contact ELTAVEX: office@eltavex.example");

        /// <summary>The ≤30-day renewal reminder for plugin load. Empty string if
        /// there is nothing to warn about (licensed with more than 30 days left,
        /// trial, or any expiry/rollback state).</summary>
        public static string LoadWarning()
        {
            // Any failure is logged and yields an empty string, so a broken evaluation shows no
            // banner and does not stop loading.
            try
            {
                var i = LicenseCore.Evaluate();
                // Example: Licensed with 12 days left returns the prefixed warning; Licensed with
                // 45 days, or any trial or blocked state, returns "".
                return i.State == LicState.Licensed && i.DaysToExpiry <= WarnDays
                    ? "\n[ELTAVEX Pro] " + ExpiryWarning(i)
                    : "";
            }
            catch (System.Exception ex) { Log.Write(ex, "Licensing.LoadWarning"); return ""; }
        }
        /// <summary>
        /// The current MachineId is passed along with the file path; the result and error come
        /// straight from LicenseFile.Install.
        /// </summary>
        public static LicFile? InstallFile(string path, out string? error) => LicenseFile.Install(path, MachineId, out error);

        /// <summary>Command gate: messages the blocking state and returns false when
        /// commands are blocked; warns once per session when expiry is near.</summary>
        public static bool Check()
        {
            // Editor is null when no document is active; messages are then skipped, but the
            // allow/block decision is still returned.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            // An exception during evaluation is logged and returns false, so the command is
            // blocked.
            try
            {
                var i = LicenseCore.Evaluate();
                // Allowed alone decides blocking; the message comes from StatusText(), which
                // evaluates a second time.
                if (!i.Allowed)
                {
                    ed?.WriteMessage("\n[ELTAVEX Pro] " + StatusText() + "\n");
                    return false;
                }
                // The flag limits the near-expiry warning to the first allowed command of the
                // session.
                if (i.State == LicState.Licensed && i.DaysToExpiry <= WarnDays && !_warnedThisSession)
                {
                    _warnedThisSession = true;
                    ed?.WriteMessage("\n[ELTAVEX Pro] " + ExpiryWarning(i));
                }
                return true;
            }
            catch (System.Exception ex) { Log.Write(ex, "Licensing.Check"); return false; }
        }

        // =====================================================================
        //  Lock-mode guard: vetoes this assembly's gated commands while the
        //  license state blocks them.
        // =====================================================================

        /// <summary>Commands legitimately reachable while the license is blocked
        /// (help/version/license themselves) — the guard must not brick them.</summary>
        private static readonly HashSet<string> Exempt = new(StringComparer.OrdinalIgnoreCase)
        { "DDP_HELP", "DDP_HELPMOD", "DDP_LICENSE", "DDP_LICFILE", "DDP_ABOUT", "DDP_LANG",
          "DDP_TOOLBARS", "DDP_UI_SELFTEST", "DDP_CUIX_BUILD",
          "HRHELP", "HRLIC", "HRLICF", "HRABOUT", "HRLANG", "HRTOOL", "HRTEST" };

        /// <summary>All non-exempt [CommandMethod] globals in this assembly.</summary>
        private static HashSet<string>? _gated;

        /// <summary>Number of distinct gated command globals.</summary>
        public static int GatedCommandCount => _gated?.Count ?? 0;

        /// <summary>
        /// Runs its body only once, because a non-null _gated returns early; the event is therefore
        /// subscribed a single time.
        /// </summary>
        public static void AttachGuard()
        {
            if (_gated != null) return;
            // Comparison ignores case, so "hrfoo" and "HRFOO" are one entry, and GatedCommandCount
            // counts each name once.
            _gated = new(StringComparer.OrdinalIgnoreCase);
            Type[] types;
            // When some types fail to load, ReflectionTypeLoadException.Types holds nulls in their
            // place; filtering them keeps the scan going over the types that did load.
            try { types = typeof(Licensing).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
            // Every method of every type, public or not, static or instance, is checked. A command
            // whose GlobalName is empty or listed in Exempt is left ungated.
            foreach (var t in types)
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    foreach (CommandMethodAttribute a in CommandAttributes(m))
                        if (!string.IsNullOrEmpty(a.GlobalName) && !Exempt.Contains(a.GlobalName))
                            _gated.Add(a.GlobalName);
            // Subscribing only after the set is filled means the handler never sees a null or
            // partial _gated.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .DocumentLockModeChanged += OnLockModeChanged;
        }

        /// <summary>A method whose signature names a type that cannot load here (WPF under Mono) is no command.</summary>
        internal static object[] CommandAttributes(MethodInfo m)
        {
            // Reading attributes can throw when a signature names a type that cannot load; the
            // method is then treated as having no command attributes.
            try { return m.GetCustomAttributes(typeof(CommandMethodAttribute), false); }
            catch (System.Exception) { return new object[0]; }
        }

        /// <summary>
        /// Raised for every lock-mode change, including other plugins' and built-in commands, so
        /// non-matching names must return quickly.
        /// </summary>
        private static void OnLockModeChanged(object sender, DocumentLockModeChangedEventArgs e)
        {
            try
            {
                // Leading '#', '_' and '.' characters in any mix are stripped, internal ones are
                // kept: "_.DDP_X" becomes "DDP_X".
                string g = (e.GlobalCommandName ?? "").TrimStart('#', '_', '.').ToUpperInvariant();
                // The ! is sound because the handler is attached only after _gated is assigned.
                if (g.Length == 0 || !_gated!.Contains(g)) return;   // not one of our gated commands
                // Check() has already written the reason to the command line; Veto() then cancels
                // the command.
                if (!Check()) e.Veto();   // blocked (expired/trial-over/rollback)
            }
            catch (System.Exception ex) { Log.Write(ex, "Licensing.Guard"); }
        }
    }
}
