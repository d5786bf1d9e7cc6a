/*
 * Appends exception reports and info lines to one text file in a folder under the user's local
 * application data. Write() rotates the file by size and keeps one backup. Both methods swallow
 * their own errors.
 */
using System;
using System.IO;

namespace SelteRio
{
    /// <summary>Local rolling error log under %LocalAppData%. Never uploads anything.</summary>
    public static class Log
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelteRio");
        public static string FilePath => Path.Combine(Dir, "elralia.log");

        public static void Write(Exception ex, string? context = null)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var fi = new FileInfo(FilePath);
                // Size is checked before appending, so a file just under 2,000,000 bytes can grow
                // past it by one entry. At most the current file and one ".1" backup exist.
                if (fi.Exists && fi.Length > 2_000_000) { var old = FilePath + ".1"; if (File.Exists(old)) File.Delete(old); fi.MoveTo(old); }
                File.AppendAllText(FilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context ?? ""} " +
                    $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}{Environment.NewLine}");
            }
            catch { /* logging must never throw */ }
        }

        public static void Info(string context, string message)
        {
            // Info() does no size check, so only a later Write() rotates a file grown by info
            // lines.
            try { Directory.CreateDirectory(Dir); File.AppendAllText(FilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] INFO {context ?? ""}: {message}{Environment.NewLine}"); }
            catch { }
        }
    }
}
