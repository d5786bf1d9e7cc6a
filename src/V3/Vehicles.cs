/*
 * Describes vehicle geometry and supplies the list of vehicles available to the engine. Vehicle is
 * a DataContract-serialized set of dimensions in metres, and Finish fills in the values left at
 * zero from the published radii. VehicleLib builds the built-in list and merges it with a user
 * JSON file in the application data folder, where a user entry replaces any built-in entry whose
 * Code matches case-insensitively. SaveUser writes that file after copying any existing one to a
 * timestamped backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SelteRio.V3
{
    /// <summary>
    /// כל המידות במטרים.
    /// גנרי: רכב אחד, יחידה או מפרקי, הכל מאותם שדות; WB2=0 -> יחידה.
    /// </summary>
    [DataContract]
    public class Vehicle
    {
        [DataMember] public string Code = "";
        [DataMember] public string NameHe = "";
        [DataMember] public double Width;
        /// <summary>מרווח גלגלים; 0 = רוחב הרכב</summary>
        [DataMember] public double Track;
        [DataMember] public double Wheelbase;
        [DataMember] public double FrontOverhang;
        [DataMember] public double RearOverhang;
        /// <summary>Centerline Turning Radius מפורסם, 0 = לא צוין</summary>
        [DataMember] public double CtrPublished;
        /// <summary>Minimum Turning Radius מפורסם</summary>
        [DataMember] public double MinTurnRadiusPublished;
        /// <summary>Minimum Inside Radius מפורסם</summary>
        [DataMember] public double MinInsideRadiusPublished;
        [DataMember] public double OuterBodyRadiusPublished;
        /// <summary>זווית הגה מרבית במעלות; 0 = נגזרת מהמידות המפורסמות.</summary>
        [DataMember] public double MaxSteerDeg;
        /// <summary>קצב הגה במעלות למטר נסיעה; 0 = 2*MaxSteerDeg/16.6667.</summary>
        [DataMember] public double SteerRateDegPerM;
        [DataMember] public double KingpinOffset;   // 0 = יחידה
        [DataMember] public double WB2;             // 0 = יחידה
        [DataMember] public double TrailerFront, TrailerRear, TrailerWidth;
        /// <summary>המרחק מהסרן האחורי של הטרקטור עד קצה הגוף האחורי של הטרקטור</summary>
        [DataMember] public double TractorRear;
        [DataMember] public string Source = "";
        [DataMember] public string Status = "";

        /// <summary>
        /// A vehicle counts as articulated whenever WB2 exceeds 0.01, and the other trailer fields
        /// only matter then.
        /// </summary>
        public bool Articulated => WB2 > 0.01;
        public double MaxSteerRad => MaxSteerDeg * Math.PI / 180.0;
        /// <summary>אורך כולל: קצה הטרקטור הקדמי עד הקצה האחורי</summary>
        public double Length => Articulated ? FrontOverhang + Wheelbase + KingpinOffset + WB2 + TrailerRear
                                            : FrontOverhang + Wheelbase + RearOverhang;

        /// <summary>משלים שדות חסרים ממידות מפורסמות: מפשק, זווית הגה (מ-CTR או מהרדיוס החיצוני), קצב הגה ורוחב גרר.</summary>
        public Vehicle Finish()
        {
            // Finish mutates the instance and returns it so it can be chained in initializers.
            // Fields that are already positive are kept, so calling it again changes nothing those
            // fields depend on.
            if (Track <= 0) Track = Width;
            // זווית הגה ממידות CTR מפורסמות
            if (MaxSteerDeg <= 0 && CtrPublished > Wheelbase)
                MaxSteerDeg = Math.Asin(Wheelbase / CtrPublished) * 180.0 / Math.PI;
            // או מהרדיוס החיצוני: OuterBody^2 = (CTR+W/2)^2 + FrontTotal^2
            if (MaxSteerDeg <= 0 && OuterBodyRadiusPublished > 0)
            {
                double rear = OuterBodyRadiusPublished * OuterBodyRadiusPublished - Math.Pow(Wheelbase + FrontOverhang, 2);
                // Solves the outer body radius for the rear-axle centreline radius, flooring the
                // square at 1e-6. For Ro 7, WB 2.8, FOH 1.0 and W 2.0: 49 − 14.44 = 34.56, whose
                // root is 5.879, minus 1.0 gives R = 4.879, and δ = atan(2.8/4.879), about 29.85°.
                double R = Math.Sqrt(Math.Max(1e-6, rear)) - Width / 2;
                MaxSteerDeg = Math.Atan(Wheelbase / R) * 180.0 / Math.PI;
                // CtrPublished is filled in from the derived angle, which gives 2.8/sin 29.85°,
                // about 5.63, in the example above.
                CtrPublished = Wheelbase / Math.Sin(MaxSteerDeg * Math.PI / 180.0);
            }
            // The default rate takes 16.6667 m of travel to sweep from one lock to the other;
            // 29.85° gives about 3.58 deg/m.
            if (SteerRateDegPerM <= 0) SteerRateDegPerM = 2 * MaxSteerDeg / 16.6667;
            // רוחב גרר ברירת מחדל
            if (TrailerWidth <= 0) TrailerWidth = Width;
            return this;
        }
        /// <summary>
        /// Every field is a double or a string, so the memberwise copy can be changed without
        /// affecting the original.
        /// </summary>
        public Vehicle Clone() => (Vehicle)MemberwiseClone();
    }

    public static class VehicleLib
    {
        // מקורות והפניות
        const string A = "AASHTO Green Book 2018, טבלאות 2-1b / 2-2b";
        const string St = "AASHTO 2018 - לאימות מול המקור";
        const string D1 = "משרד התחבורה, הנחיות לתכנון חניה פרק ד' (2003) טבלה 1 עמ' 5";
        const string D18 = "משרד התחבורה, הנחיות לתכנון חניה פרק ד' (2003) טבלה 18 עמ' 74";

        /// <summary>
        /// Returns a new list on each call, so callers can modify it freely. Entries without
        /// KingpinOffset place the kingpin on the tractor's rear axle.
        /// </summary>
        public static List<Vehicle> Builtin() => new List<Vehicle>
        {
            // ---------- מסמך ההנחיות (משרד התחבורה ד' 2003) ----------
            new Vehicle{ Code="IL-P-RAMP", NameHe="רכב תכנון לרמפות (פרק ד')", Source=D1, Status="מקור: כל המידות מהטבלה (קוטר סיבוב חיצוני 14.0 -> רדיוס 7.0)",
                Width=2.00, Track=1.70, Wheelbase=2.80, FrontOverhang=1.00, RearOverhang=1.20, OuterBodyRadiusPublished=7.0 }.Finish(),
            new Vehicle{ Code="IL-P-AISLE", NameHe="רכב תכנון למעברים (פרק ד')", Source=D1,
                Status="L=4.35 W=1.70 ROH=0.95 קוטר 11.0 מהטבלה; מרווח סרנים 2.55 ושלוחה קדמית 0.85 - לאישור (לא בטבלה); מפשק 1.45 - לאישור",
                Width=1.70, Track=1.45, Wheelbase=2.55, FrontOverhang=0.85, RearOverhang=0.95, OuterBodyRadiusPublished=5.5 }.Finish(),
            new Vehicle{ Code="IL-P-STALL", NameHe="רכב תכנון לתאי חניה (פרק ד')", Source=D1,
                Status="L=4.75 W=1.80 FOH=0.90 ROH=1.05 WB=2.80 מהטבלה; רדיוס סיבוב לא בטבלה - נלקח 7.0 של רכב הרמפות - לאישור; מפשק 1.55 - לאישור",
                Width=1.80, Track=1.55, Wheelbase=2.80, FrontOverhang=0.90, RearOverhang=1.05, OuterBodyRadiusPublished=7.0 }.Finish(),
            new Vehicle{ Code="IL-T7", NameHe="משאית 7 (פרק ד')", Source=D18,
                Status="L=7.0 W=2.25 רדיוס חיצוני 11.0 מהטבלה; WB=4.2 FOH=1.1 ROH=1.7 - לאישור",
                Width=2.25, Track=2.25, Wheelbase=4.20, FrontOverhang=1.10, RearOverhang=1.70, OuterBodyRadiusPublished=11.0 }.Finish(),
            new Vehicle{ Code="IL-T9", NameHe="משאית 9 (פרק ד')", Source=D18,
                Status="L=9.0 W=2.50 רדיוס חיצוני 13.6 מהטבלה; WB=6.0 FOH=1.2 ROH=1.8 - לאישור",
                Width=2.50, Track=2.50, Wheelbase=6.00, FrontOverhang=1.20, RearOverhang=1.80, OuterBodyRadiusPublished=13.6 }.Finish(),
            new Vehicle{ Code="IL-BUS12", NameHe="אוטובוס 12 (פרק ד')", Source=D18,
                Status="L=12.0 W=2.50 רדיוס חיצוני 13.4 מהטבלה; WB=6.0 FOH=2.6 ROH=3.4 - לאישור",
                Width=2.50, Track=2.50, Wheelbase=6.00, FrontOverhang=2.60, RearOverhang=3.40, OuterBodyRadiusPublished=13.4 }.Finish(),
            new Vehicle{ Code="IL-ABUS18", NameHe="אוטובוס מפרקי 17.7 (פרק ד')", Source=D18,
                Status="L=17.7 W=2.50 רדיוס חיצוני 13.3 מהטבלה; WB=5.9 FOH=2.7 מפרק 1.6 מאחורי הסרן, WB2=5.9 ROH2=1.6 - לאישור",
                Width=2.50, Track=2.50, Wheelbase=5.90, FrontOverhang=2.70, TractorRear=2.10,
                KingpinOffset=1.60, WB2=5.90, TrailerFront=0.50, TrailerRear=1.60, TrailerWidth=2.50, OuterBodyRadiusPublished=13.3 }.Finish(),
            new Vehicle{ Code="A-BUS", NameHe="אוטובוס מפרקי (A-BUS)", Source=A,
                Status="AASHTO 2018 - לאימות מול המקור (מידות מפרק/סרנים משוערות)",
                Width=2.60, Track=2.60, Wheelbase=6.70, FrontOverhang=2.6, TractorRear=1.7,
                KingpinOffset=1.20, WB2=6.10, TrailerFront=0.50, TrailerRear=1.8, TrailerWidth=2.6,
                CtrPublished=11.50, MinTurnRadiusPublished=12.10, MinInsideRadiusPublished=6.50 }.Finish(),
            // ---------- AASHTO ----------
            new Vehicle{ Code="P", NameHe="רכב פרטי (P)", Source=A, Status=St,
                Width=2.10, Track=2.10, Wheelbase=3.40, FrontOverhang=0.9, RearOverhang=1.5,
                CtrPublished=6.40, MinTurnRadiusPublished=7.30, MinInsideRadiusPublished=4.40 }.Finish(),
            new Vehicle{ Code="SU-9", NameHe="משאית יחידה (SU-9)", Source=A, Status=St,
                Width=2.40, Track=2.40, Wheelbase=6.10, FrontOverhang=1.2, RearOverhang=1.8,
                CtrPublished=11.60, MinTurnRadiusPublished=12.80, MinInsideRadiusPublished=8.50 }.Finish(),
            new Vehicle{ Code="BUS-12", NameHe="אוטובוס בינעירוני (BUS-12)", Source=A, Status=St,
                Width=2.60, Track=2.60, Wheelbase=7.60, FrontOverhang=2.1, RearOverhang=2.4,
                CtrPublished=11.50, MinTurnRadiusPublished=12.80, MinInsideRadiusPublished=7.40 }.Finish(),
            new Vehicle{ Code="WB-12", NameHe="סמי-טריילר (WB-12)", Source=A, Status=St,
                Width=2.40, Track=2.40, Wheelbase=3.80, FrontOverhang=0.9, TractorRear=0.6,
                WB2=8.40, TrailerFront=0.9, TrailerRear=0.8, TrailerWidth=2.4,
                CtrPublished=11.00, MinTurnRadiusPublished=12.20, MinInsideRadiusPublished=5.90 }.Finish(),
            new Vehicle{ Code="WB-15", NameHe="סמי-טריילר (WB-15)", Source=A, Status=St,
                Width=2.60, Track=2.60, Wheelbase=4.50, FrontOverhang=0.9, TractorRear=0.6,
                WB2=10.80, TrailerFront=0.9, TrailerRear=0.6, TrailerWidth=2.6,
                CtrPublished=12.50, MinTurnRadiusPublished=13.70, MinInsideRadiusPublished=5.80 }.Finish(),
        };

        /// <summary>
        /// The file lives in a subfolder of the user's roaming application data folder.
        /// </summary>
        public static string UserFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HRAM", "vehicles_v3.json");

        public static List<Vehicle> All()
        {
            var r = Builtin();
            try
            {
                // A failure to read the file is logged and leaves only the built-in vehicles,
                // while a failure in the middle of the loop keeps the replacements made so far.
                foreach (var v in LoadUser())
                { r.RemoveAll(x => string.Equals(x.Code, v.Code, StringComparison.OrdinalIgnoreCase)); r.Add(v.Finish()); }  // רכב משתמש גובר על רכב מובנה באותו קוד
            }
            catch (Exception ex) { Log.Write(ex, UserFile); }
            return r;
        }

        public static List<Vehicle> LoadUser()
        {
            // A missing file yields an empty list rather than an error.
            if (!File.Exists(UserFile)) return new List<Vehicle>();
            var ser = new DataContractJsonSerializer(typeof(List<Vehicle>));
            using (var f = File.OpenRead(UserFile)) return (List<Vehicle>)ser.ReadObject(f);
        }
        public static void SaveUser(List<Vehicle> list)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UserFile));
            // Backups from the same second overwrite each other, because the copy passes true to
            // overwrite.
            if (File.Exists(UserFile)) File.Copy(UserFile, UserFile + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak", true);
            var ser = new DataContractJsonSerializer(typeof(List<Vehicle>));
            // File.Create truncates any existing content before the list is written.
            using (var f = File.Create(UserFile)) ser.WriteObject(f, list);
        }

        /// <summary>
        /// Each call rebuilds the list and rereads the user file, and it returns null when no code
        /// matches.
        /// </summary>
        public static Vehicle Get(string code) => All().FirstOrDefault(v => string.Equals(v.Code, code, StringComparison.OrdinalIgnoreCase));
    }
}
