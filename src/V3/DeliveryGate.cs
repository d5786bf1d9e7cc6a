/*
 * Writes a delivery-gate status file in the run folder as hand-built JSON and overwrites it on
 * each call. It also decides whether a run can be marked complete from its list of blocking
 * reasons. Text values pass through Q for escaping, and the status is written as the enum member's
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SelteRio.V3 {
    /// <summary>Default-off outbound gate — no SMTP/API; approval happens outside the plugin.</summary>
    public static class DeliveryGate {
        public const string FileName = "DELIVERY_GATE.json";

        public static string PathIn(string runRoot) => System.IO.Path.Combine(runRoot, FileName);

        public static void Write(string runRoot, GateStatus status,
            string preparer, string checker, IList<string> blocking, string note = "") {
            System.IO.Directory.CreateDirectory(runRoot);
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"version\": \"3.1.0\",");
            sb.AppendLine("  \"status\": \"" + status + "\",");
            sb.AppendLine("  \"preparer\": " + Q(preparer) + ",");
            sb.AppendLine("  \"checker\": " + Q(checker) + ",");
            // Only ApprovedForDelivery changes the approval field from pending. auto_send is
            // written as false in every case.
            sb.AppendLine("  \"avery_approval\": " + (status == GateStatus.ApprovedForDelivery ? "\"required_written_outside_plugin\"" : "\"pending\"") + ",");
            sb.AppendLine("  \"auto_send\": false,");
            sb.AppendLine("  \"note\": " + Q(note) + ",");
            // A null blocking list is written as an empty array.
            sb.AppendLine("  \"blocking\": [" + string.Join(", ", (blocking ?? new string[0]).Select(Q)) + "],");
            // The timestamp is local time in round-trip format, including the offset.
            sb.AppendLine("  \"updated\": \"" + DateTime.Now.ToString("o") + "\"");
            sb.AppendLine("}");
            System.IO.File.WriteAllText(PathIn(runRoot), sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Escapes backslashes, double quotes and control characters (as \uXXXX), then wraps the
        /// text in quotes. Null becomes an empty string.
        /// </summary>
        static string Q(string s) => "\"" + string.Concat((s ?? "").Select(c => c == '\\' ? "\\\\" : c == '"' ? "\\\"" : c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString())) + "\"";

        /// <summary>
        /// Both null and empty allow completion; any single entry blocks it.
        /// </summary>
        public static bool CanMarkComplete(IEnumerable<string> blocking) =>
            blocking == null || !blocking.Any();
    }
}
