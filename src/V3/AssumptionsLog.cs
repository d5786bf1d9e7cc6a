/*
 * Builds the list of missing-data messages for an item and writes them under a project header to a
 * UTF-8 text file with a byte order mark. SopQc.CheckMissingSource reuses the same list as ERROR
 * findings.
 */
using System.Collections.Generic;
using System.Text;

namespace SelteRio.V3 {
    /// <summary>Assumptions / gaps registry — never fabricate missing facts.</summary>
    public static class AssumptionsLog {
        public static void Write(string path, CalcHeader h, CalcItem it, IEnumerable<string> lines) {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            var sb = new StringBuilder();
            sb.AppendLine("ELTAVEX Pro Suite — assumptions / gaps log");
            sb.AppendLine("Project: " + h.Project + " | Item: " + it.Code + " | Date: " + h.Date);
            sb.AppendLine("Rule: missing data is flagged as 'חסר מקור' — never replaced with a made-up number.");
            sb.AppendLine(new string('-', 60));
            bool any = false;
            foreach (var L in lines) { sb.AppendLine(L); any = true; }
            // An empty sequence still produces a file, with a placeholder line in place of the
            // entries.
            if (!any) sb.AppendLine("(none recorded)");
            System.IO.File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        public static List<string> CollectGaps(CalcItem it) {
            var g = new List<string>();
            // This is flagged only when both source fields are blank; either one on its own counts
            // as a source.
            if (string.IsNullOrWhiteSpace(it.Source) && string.IsNullOrWhiteSpace(it.BasedOn))
                g.Add("חסר מקור: no source / based-on recorded for item " + it.Code);
            if (!it.ContractQty.HasValue) g.Add("חסר מקור: contract quantity missing for item " + it.Code);
            foreach (var L in it.Lines) {
                // A line is flagged only when both Measure and Qty are exactly zero.
                if (L.Measure == 0.0 && L.Qty == 0.0) g.Add("חסר מקור: segment " + L.Mark + " has zero measure (not treated as verified zero)");
                if (string.IsNullOrWhiteSpace(L.Formula)) g.Add("חסר מקור: segment " + L.Mark + " has no formula text");
            }
            if (it.Kind == QtyKind.Weight && it.Density <= 0) g.Add("חסר מקור: density required for weight item " + it.Code + " (no invented factor)");
            // TrueForAll returns true for an empty line list, so a volume item with no lines and
            // no thickness is flagged as well.
            if (it.Kind == QtyKind.Volume && it.Thickness <= 0 && it.Lines.TrueForAll(l => l.Factor == 1.0))
                g.Add("חסר מקור: volume thickness/factor not documented for " + it.Code);
            return g;
        }
    }
}
