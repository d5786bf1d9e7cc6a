/*
 * Writes empty CSV templates for daily labour and waste logs. Each method creates the target
 * directory, then overwrites the file with a header row in UTF-8 with a byte order mark.
 */
using System.IO;

namespace SelteRio.V3 {
    /// <summary>Field-log and waste CSV templates.</summary>
    public static class DailyWasteTemplates {
        public static void WriteDailyCsv(string path) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path,
                "date,worker_or_equipment,location_item,start,end,breaks_min,net_hours,order_ref,approval,status_reported_or_approved,notes\n",
                new System.Text.UTF8Encoding(true));
        }

        public static void WriteWasteCsv(string path) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The waste template puts a '#' rule line after the header, and a CSV reader that does
            // not skip comment lines will read it as a data row.
            File.WriteAllText(path,
                "date,location_material,qty,unit,certificate_id,vehicle,receiving_site,conversion_factor_documented,notes\n" +
                "# Rule: no m3<->ton conversion without a documented factor; no double-counted certificates; excavation is not auto-counted as disposal.\n",
                new System.Text.UTF8Encoding(true));
        }
    }
}
