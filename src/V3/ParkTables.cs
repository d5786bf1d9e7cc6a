/*
 * Looks up parking geometry for a stall angle, width and service level, and maps a stall count to
 * its required accessible and van stalls. For 90°, widths and aisles come from ParkRegs. For 75°,
 * 60° and 45°, the width is matched against a fixed table row. Any combination with no matching
 * row yields null.
 */
using System;

namespace SelteRio.V3;

/// <summary>לוחות פרק ד׳ - שורת נתוני חניה לפי זווית.</summary>
public class AngleSpec
{
    public int Angle;
    public double W, S, P, D, Dwall;
    public string Src;
    public bool OneWay;
    public bool Approve;// discrepancy
}

public static class ParkTables
{
    private const string S7 = "פרק ד' טבלה 7 עמ' 31";

    /// <summary>שורת לוח לפי זווית, רוחב W ורמת שירות.</summary>
    public static AngleSpec Get(int angle, double w, int los)
    {
        if (angle == 90)
        {
            // Widths match within 1e-6, so 2.5 finds 2.50, while a width absent from ParkRegs.W
            // returns null.
            var i = Array.FindIndex(ParkRegs.W, x => Math.Abs(x - w) < 1e-6);
            if (i < 0) return null;
            var s = ParkRegs.RequiredAisleRow(los, i);
            if (double.IsNaN(s)) return null;
            return new AngleSpec
            {
                Angle = 90,
                W = w,
                S = s,
                P = w,
                D = 5.0,
                Dwall = 5.0,
                Src = $"פרק ד' טבלאות 3-6 (רמת שירות {los})",
                Approve = ParkRegs.HasDiscrepancy(los, i)
            };
        }

        if (los == 1) return null;//45/60/75 עמודות A בלובן-לא קריא בעותק הסרוק - לעולם לא נמציא
        // Any angle other than 90, 75, 60 or 45 returns null.
        double[,] t = angle == 75 ? T75 : angle == 60 ? T60 : angle == 45 ? T45 : null;
        if (t == null) return null;
        for (var i = 0; i < t.GetLength(0); i++)
        {
            if (Math.Abs(t[i, 0] - w) >= 1e-6) continue;
            // The row columns are width, table aisle, P, Dwall, D; Dwall comes before D. For
            // example, 60° at 2.50 gives S = max(3.50, 3.50) = 3.50, P 2.90, Dwall 5.25 and D
            // 4.80.
            return new AngleSpec
            {
                Angle = angle,
                W = w,
                //aisle floor 3.50 applies and wins when table S < 3.50.
                S = Math.Max(3.50, t[i, 1]),
                P = t[i, 2],
                Dwall = t[i, 3],
                D = t[i, 4],
                Src = S7,
                OneWay = true
            };
        }

        return null;
    }

    // ת"י 1918-2 טבלה 1
    public static (int acc, int van, string note) AccessibleRequired(int n)
    {
        // A zero or negative count needs no accessible stalls.
        if (n <= 0) return (0, 0, "");
        int[] hi = { 25, 50, 75, 100, 150, 200, 300, 400, 500 };
        // The first band whose upper bound is at least n gives i+1 accessible stalls, and the van
        // count is that number over 8, rounded up. For example, n=120 falls in the 150 band (i=4),
        // giving 5 accessible stalls and 1 van.
        for (int i = 0; i < hi.Length; i++)
            if (n <= hi[i])
            {
                return (i + 1, (int)Math.Ceiling((i + 1) / 8.0), "ת\"י 1918-2 טבלה 1");
            }

        if (n <= 1000)
        {
            // Above 500, 2% is rounded up. For example, n=640 gives ceil(12.8)=13 accessible
            // stalls and ceil(13/8)=2 vans.
            var v = (int)Math.Ceiling(0.02 * n);
            return (v, (int)Math.Ceiling(v / 8.0), "ת\"י 1918-2 טבלה 1 (2%)");
        }

        // Counts above 1000 return -1 for both values, so callers must check for negatives before
        // using them.
        return (-1, -1, "מעל 1000 - לאישור (ערך הטבלה לא קריא בעותק הסרוק)");
    }

    private static readonly double[,] T75 =
    {
        { 2.30, 4.80, 2.40, 5.30, 5.05 }, { 2.35, 4.70, 2.45, 5.30, 5.05 }, { 2.40, 4.60, 2.50, 5.30, 5.05 },
        { 2.45, 4.50, 2.55, 5.30, 5.05 }, { 2.50, 4.40, 2.60, 5.30, 5.05 }, { 2.55, 4.30, 2.65, 5.30, 5.05 },
        { 2.60, 4.20, 2.70, 5.30, 5.05 }, { 2.65, 4.10, 2.75, 5.30, 5.05 }, { 2.70, 4.00, 2.80, 5.30, 5.05 },
        { 2.75, 3.90, 2.85, 5.30, 5.05 }, { 2.80, 3.80, 2.90, 5.30, 5.05 }, { 2.85, 3.70, 2.95, 5.30, 5.05 },
        { 2.90, 3.60, 3.00, 5.30, 5.05 }, { 2.95, 3.50, 3.05, 5.30, 5.05 }
    };

    private static readonly double[,] T60 =
    {
        { 2.30, 4.00, 2.65, 5.25, 4.80 }, { 2.35, 3.85, 2.70, 5.25, 4.80 }, { 2.40, 3.70, 2.75, 5.25, 4.80 },
        { 2.45, 3.60, 2.85, 5.25, 4.80 }, { 2.50, 3.50, 2.90, 5.25, 4.80 }
    };

    private static readonly double[,] T45 =
    {
        { 2.30, 3.50, 3.25, 4.80, 4.15 }, { 2.35, 3.50, 3.30, 4.80, 4.15 }, { 2.40, 3.50, 3.35, 4.80, 4.15 }
    };
}
