using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;

namespace SelteRio
{
    /// <summary>Names and the output folder of a drawing; an untitled drawing has no real file path.</summary>
    public static class DwgInfo
    {
        /// <summary>
        /// Saved when the drawing has a file name and DWGTITLED is 1; false when either is missing or
        /// the variable cannot be read.
        /// </summary>
        public static bool IsSaved(Database db)
        {
            try
            {
                return db != null && !string.IsNullOrEmpty(db.Filename) && Convert.ToInt32(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGTITLED")) == 1;
            }
            catch { return false; }
        }

        public static string BaseDir(Database db) => IsSaved(db)
            ? Path.GetDirectoryName(db.Filename)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ELTAVEX");

        /// <summary>The drawing's file name with its extension; "Drawing1.dwg" while untitled.</summary>
        public static string FileName(Database db) => IsSaved(db) ? Path.GetFileName(db.Filename) : "Drawing1.dwg";

        /// <summary>The drawing's name without extension, for output file names.</summary>
        public static string Name(Database db) => Path.GetFileNameWithoutExtension(FileName(db));
    }
}
