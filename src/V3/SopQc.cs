/*
 * Runs rule checks on an item's folders, segment marks, handles, units, area geometry, sources and
 * sketch settings. Each check returns its own list of QcFinding, which is empty when the rule
 * passes. Callers can concatenate these lists and pass them to Report. Severity is a plain string,
 * and Report counts only the exact values ERROR and WARN.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelteRio.V3 {
    public class QcFinding {
        public string Code;
        public string Severity; // ERROR, WARN
        public string Message;
        public override string ToString() => Severity + " [" + Code + "] " + Message;
    }

    /// <summary>SOP v3.1 §12 — programmatic QC checks.</summary>
    public static class SopQc {
        public static List<QcFinding> CheckItemFolders(string itemDir, string code) {
            var f = new List<QcFinding>();
            // Each missing subfolder gives its own FOLDER.MISSING, and the deliverable checks
            // below can add more findings for the same folder.
            string[] needed = new[] { SopFolders.Calc, SopFolders.Summary, SopFolders.Sketch, SopFolders.Sources, SopFolders.Assumptions };
            foreach (var n in needed) {
                if (!Directory.Exists(Path.Combine(itemDir, n)))
                    f.Add(new QcFinding { Code = "FOLDER.MISSING", Severity = "ERROR", Message = "Missing subfolder " + n + " for " + code });
            }
            // The calc sheet counts as present either under the exact name from
            // SopFolders.CalcXlsx or as any .xlsx file in the Calc subfolder. The summary check
            // below works the same way.
            if (!File.Exists(SopFolders.CalcXlsx(itemDir, code)) && !(Directory.Exists(Path.Combine(itemDir,SopFolders.Calc)) && Directory.EnumerateFiles(Path.Combine(itemDir,SopFolders.Calc),"*.xlsx").Any()))
                f.Add(new QcFinding { Code = "DELIV.CALC", Severity = "ERROR", Message = "Calc sheet missing for " + code });
            if (!File.Exists(SopFolders.SumXlsx(itemDir, code)) && !(Directory.Exists(Path.Combine(itemDir,SopFolders.Summary)) && Directory.EnumerateFiles(Path.Combine(itemDir,SopFolders.Summary),"*.xlsx").Any()))
                f.Add(new QcFinding { Code = "DELIV.SUMMARY", Severity = "ERROR", Message = "Summary sheet missing for " + code });
            // Any file at all in the Sketch subfolder counts as the sketch deliverable.
            if (!Directory.Exists(Path.Combine(itemDir,SopFolders.Sketch)) || !Directory.EnumerateFiles(Path.Combine(itemDir,SopFolders.Sketch)).Any())
                f.Add(new QcFinding { Code = "DELIV.SKETCH", Severity = "ERROR", Message = "Sketch deliverable missing for " + code });
            return f;
        }

        public static List<QcFinding> CheckSegments(CalcItem it) {
            var f = new List<QcFinding>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var L in it.Lines) {
                // An invalid mark is reported once and never enters the seen set, so it cannot
                // also raise SEG.DUP. Valid marks are compared ignoring case.
                if (!SegmentIds.IsValid(L.Mark)) f.Add(new QcFinding { Code = "SEG.ID", Severity = "ERROR", Message = "Segment mark not S-xx: " + L.Mark });
                else if (!seen.Add(L.Mark)) f.Add(new QcFinding { Code = "SEG.DUP", Severity = "ERROR", Message = "Duplicate segment ID " + L.Mark });
            }
            return f;
        }

        public static List<QcFinding> CheckDuplicates(IEnumerable<CalcItem> items) {
            var f = new List<QcFinding>();
            var handle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in items) foreach (var L in it.Lines) {
                if (string.IsNullOrEmpty(L.Handle)) continue;
                string prev;
                // Handles are keyed ignoring case across all items, and a repeat inside the same
                // item code is allowed. On a clash the first owner stays recorded, so a third item
                // that reuses the handle is also reported against that first code.
                if (handle.TryGetValue(L.Handle, out prev) && prev != it.Code)
                    f.Add(new QcFinding { Code = "BOQ.DUP", Severity = "ERROR", Message = "Handle " + L.Handle + " assigned to both " + prev + " and " + it.Code });
                else handle[L.Handle] = it.Code;
            }
            return f;
        }

        public static List<QcFinding> CheckUnits(CalcItem it, string contractUnit) {
            var f = new List<QcFinding>();
            if (!string.IsNullOrWhiteSpace(contractUnit) && !string.IsNullOrWhiteSpace(it.Unit)) {
                var a = NormalizeUnit(contractUnit);
                var b = NormalizeUnit(it.Unit);
                // UnitConvertible returns only a == b, so any two different normalized units give
                // a finding. A blank unit on either side skips the check.
                if (a != b && !UnitConvertible(a, b))
                    f.Add(new QcFinding { Code = "UNIT.MISMATCH", Severity = "ERROR", Message = "Unit mismatch item " + it.Code + ": contract '" + contractUnit + "' vs measured '" + it.Unit + "' (no silent conversion)" });
            }
            return f;
        }

        public static string NormalizeUnit(string u) {
            // Quote marks are removed first, so 'מ"ק' becomes "מק" and maps to m3 below.
            u = (u ?? "").Replace("\"", "").Replace("״", "").Trim().ToLowerInvariant();
            if (u.Contains("מר") || u.Contains("מ2") || u.Contains("m2") || u.Contains("sq")) return "m2";
            if (u.Contains("מק") || u.Contains("מ3") || u.Contains("m3") || u.Contains("cu")) return "m3";
            if (u.Contains("טון") || u.Contains("ton")) return "ton";
            if (u.Contains("שע") || u.Contains("hour") || u == "שעה") return "hour";
            if (u.Contains("יום") || u.Contains("day")) return "day";
            if (u.Contains("מ'") || u == "מ" || u.Contains("מטר") || u == "m" || u.Contains("מא")) return "m";
            // Text that matches none of the tests comes back lowercased and trimmed, so two
            // unrecognised units match only if that text is identical.
            return u;
        }

        static bool UnitConvertible(string a, string b) => a == b;

        public static List<QcFinding> CheckAreaHole(CalcItem it) {
            var f = new List<QcFinding>();
            if (it.Kind != QtyKind.Area) return f;
            foreach (var L in it.Lines) {
                // Non-area items return before the loop. Lines with no geometry or fewer than
                // three vertices pass even when open.
                if (L.Geo != null && L.Geo.Count >= 3 && !L.Closed)
                    f.Add(new QcFinding { Code = "AREA.OPEN", Severity = "ERROR", Message = L.Mark + " polyline not closed" });
            }
            return f;
        }

        public static List<QcFinding> CheckMissingSource(CalcItem it) {
            // Each gap message becomes its own ERROR finding, so one item can yield several.
            return AssumptionsLog.CollectGaps(it).Select(m => new QcFinding { Code = "SRC.MISSING", Severity = "ERROR", Message = m }).ToList();
        }

        public static List<QcFinding> CheckSketchRules(CalcItem it, bool hasLegend, bool hasStartEnd, bool colorsApplied, int? scale, string projectNo) {
            var f = new List<QcFinding>();
            if (!hasLegend) f.Add(new QcFinding { Code = "SKETCH.LEGEND", Severity = "ERROR", Message = "Legend missing on sketch for " + it.Code });
            if (!hasStartEnd) f.Add(new QcFinding { Code = "SKETCH.ENDS", Severity = "WARN", Message = "Start/end labels missing for " + it.Code });
            if (!colorsApplied) f.Add(new QcFinding { Code = "SKETCH.COLOR", Severity = "ERROR", Message = "SOP background colors not applied for " + it.Code });
            var pref = SopScale.DefaultForProject(projectNo);
            // A scale different from the project's preference is only a WARN and is checked only
            // when both values exist. A missing scale is the ERROR below.
            if (pref.HasValue && scale.HasValue && scale.Value != pref.Value)
                f.Add(new QcFinding { Code = "SKETCH.SCALE", Severity = "WARN", Message = "Project " + projectNo + " prefers 1:" + pref + " but sketch is 1:" + scale });
            if (!scale.HasValue) f.Add(new QcFinding { Code = "SKETCH.SCALE", Severity = "ERROR", Message = "Scale not declared for " + it.Code });
            return f;
        }

        public static string Report(IEnumerable<QcFinding> findings) {
            // The findings are materialized once, so both counts and the listing see the same
            // items.
            var list = findings.ToList();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("ELTAVEX Pro Suite 3.1 — SOP QC report");
            sb.AppendLine("Errors: " + list.Count(x => x.Severity == "ERROR") + "  Warnings: " + list.Count(x => x.Severity == "WARN"));
            foreach (var x in list) sb.AppendLine(x.ToString());
            // PASS appears only when there are no findings at all; a report with only warnings has
            // no PASS line.
            if (list.Count == 0) sb.AppendLine("PASS — no findings");
            return sb.ToString();
        }
    }
}
