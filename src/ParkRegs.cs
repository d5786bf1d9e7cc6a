using System;
using System.Collections.Generic;

namespace SelteRio;

/// <summary>כל מספרי פרק ד' וחוברת/ת"י 1918 - מקור אחד לחישוב ולדוח ציות.</summary>
public static class ParkRegs
{
    // ---------------- חניות ניצבות (90°) ----------------
    public const double DepthD1 = 5.00;     // עומק תא עד מעבר, רמות 1-2 (טבלה 4)
    public const double DepthCurbD3 = 4.25; // עומק תא עד אבן שפה, סביבה 4-5/2 קירות (טבלה 7)
    public const double MinAisleAngled = 3.5;

    // נסיגה מעמוד לפי רמת שירות
    public static double ColumnSetbackD(int los) => los == 2 ? 0.75 : (los == 1 ? 0.5 : 1.0);

    /// <summary>
    /// Clamps the service level to 1..3 and turns it into a row index 0..2. So los 0 or below reads
    /// level 1, and los 4 or above reads level 3.
    /// </summary>
    private static int L(int los) => System.Math.Max(1, System.Math.Min(3, los)) - 1;

    // טבלאות 3-6: רוחב מעבר נדרש לפי רוחב תא W
    public static readonly double[] W = { 2.30,2.35,2.40,2.45,2.50,2.55,2.60,2.65,2.70,2.75,2.80,2.85,2.90,2.95,3.00 };
    /// <summary>
    /// One row per service level and one column per entry of W. The required aisle falls as the bay
    /// widens. NaN marks a bay width with no tabulated aisle at that level, which is W 2.30 and
    /// 2.35 at level 1.
    /// </summary>
    private static readonly double[][] T3 = {
        // רמה 1
        new double[]{ double.NaN,double.NaN,6.20,6.00,5.80,5.65,5.50,5.35,5.20,5.10,4.95,4.85,4.75,4.60,4.50 },
        // רמה 2
        new double[]{ 5.90,5.75,5.60,5.40,5.25,5.10,4.95,4.85,4.70,4.60,4.45,4.35,4.25,4.15,4.05 },
        // רמה 3
        new double[]{ 5.20,5.00,4.85,4.75,4.60,4.50,4.40,4.30,4.20,4.10,4.00,3.90,3.85,3.80,3.75 },
    };
    /// <summary>
    /// Same layout as T3. Three cells differ: level 2 at W 2.40 (5.55 against 5.60), and level 3 at
    /// W 2.90 and 2.95 (3.80 and 3.75 against 3.85 and 3.80).
    /// </summary>
    private static readonly double[][] T456 = {
        new double[]{ double.NaN,double.NaN,6.20,6.00,5.80,5.65,5.50,5.35,5.20,5.10,4.95,4.85,4.75,4.60,4.50 },
        new double[]{ 5.90,5.75,5.55,5.40,5.25,5.10,4.95,4.85,4.70,4.60,4.45,4.35,4.25,4.15,4.05 },
        new double[]{ 5.20,5.00,4.85,4.75,4.60,4.50,4.40,4.30,4.20,4.10,4.00,3.90,3.80,3.75,3.75 },
    };

    /// <summary>
    /// i indexes W and must be 0..14; any other value throws.
    /// </summary>
    public static double RequiredAisleRow(int los, int i)
    {
        // The larger of the two tables wins, so level 2 at W 2.40 needs 5.60.
        double a = T3[L(los)][i], b = T456[L(los)][i];
        // A NaN in T3 makes the row unusable whatever T456 holds.
        return double.IsNaN(a) ? double.NaN : Math.Max(a, b);
    }

    /// <summary>
    /// True only where T3 has a value and the two tables disagree. NaN cells in T3 never count.
    /// </summary>
    public static bool HasDiscrepancy(int los, int i) =>
        !double.IsNaN(T3[L(los)][i]) && Math.Abs(T3[L(los)][i] - T456[L(los)][i]) > 1e-9;

    /// <summary>רוחב תא מזערי W לפי S. note מתאר אינטרפולציה או S מחוץ לטבלה.</summary>
    public static double MinBayWidth(int los, double s, out string note)
    {
        // Reassigned only above the table, below it, or on interpolation. An exact table hit
        // returns without touching it again.
        note = "";
        // The scan skips leading NaN rows, so the first usable row is the narrowest allowed bay.
        // That is index 2 (W 2.40) at level 1 and index 0 (W 2.30) at levels 2 and 3.
        int n = W.Length;
        int i0 = 0;
        while (i0 < n && double.IsNaN(RequiredAisleRow(los, i0))) i0++;
        // An aisle at least as wide as the first usable row allows the narrowest bay.
        if (s >= RequiredAisleRow(los, i0)) { note = "S גדול/שווה לשורה הראשונה - רוחב תא מזערי מהטבלה"; return W[i0]; }
        // An aisle narrower than the last row (the one for W 3.00) has no permitted bay, so NaN is
        // returned.
        if (s < RequiredAisleRow(los, n - 1) - 1e-9) { note = "S קטן מהמינימום בטבלה - מעבר צר מדי"; return double.NaN; }
        for (int i = i0; i < n - 1; i++)
        {
            double hi = RequiredAisleRow(los, i), lo = RequiredAisleRow(los, i + 1);
            // Rows descend, so hi >= lo. The tolerances let an S equal to a tabulated aisle match
            // its segment.
            if (s <= hi + 1e-9 && s >= lo - 1e-9)
            {
                // An exact hit on the lower row returns that width unrounded.
                if (Math.Abs(s - lo) < 1e-9) return W[i + 1];
                // A flat segment would divide by zero. The narrower width already meets the aisle
                // there.
                if (Math.Abs(hi - lo) < 1e-9) return W[i];
                // Linear interpolation. Example at level 2 with S 5.00: hi 5.10 (W 2.55), lo 4.95
                // (W 2.60), f = 0.10 / 0.15 ≈ 0.667, raw ≈ 2.583, and 2.59 is returned.
                double f = (hi - s) / (hi - lo), raw = W[i] + f * (W[i + 1] - W[i]);
                note = $"אינטרפולציה בין W={W[i]:0.00} ל-W={W[i + 1]:0.00}";
                // Rounds up to the next centimetre so the bay is never narrower than interpolated.
                // The 1e-6 stops floating noise just above a whole centimetre from adding one
                // more.
                return Math.Ceiling(raw * 100 - 1e-6) / 100.0;
            }
        }
        // Fallback when no segment brackets s; it gives the widest tabulated bay, 3.00.
        return W[n - 1];
    }

    // תוספת e ליד עמוד
    public static double ColumnExtraE(double w, double alphaDeg = 90) =>
        Math.Max(0, (w - 1.80) / (2 * Math.Sin(alphaDeg * Math.PI / 180.0)));

    /// <summary>אפשרויות גריד לשני עמודים: (n, W, e, שארית) - מספר מקסימלי, ואחריו תא אחד פחות ברוחב גדול יותר.</summary>
    public static List<ColOption> ColumnOptions(int los, double s, double span)
    {
        var res = new List<ColOption>();
        double W0 = MinBayWidth(los, s, out string _);
        // With no permitted bay width for this aisle, the list is returned empty.
        if (double.IsNaN(W0)) return res;
        // At 90° e is (W − 1.80) / 2, so W 2.50 gives 0.35, added at each end of the span.
        double e0 = ColumnExtraE(W0);
        // אפשרות מקסימלית
        int nMax = (int)Math.Floor((span - 2 * e0 + 1e-9) / W0);
        // nMax fills the span, minus both end extras, with minimum bays. At most two options come
        // out, nMax then nMax − 1, never below one bay. If the span cannot hold a single bay, nMax
        // is 0 and the list stays empty.
        int from = Math.Max(1, nMax - 1);
        for (int n = nMax; n >= from; n--)
        {
            if (n < 1) break;
            var o = new ColOption { N = n, BayW = W0, E = e0 };
            if (n == nMax)
            {
                // אפשרות מקסימלית: רוחב תא מזערי
                o.Used = n * W0 + 2 * e0;
                // What is left after minimum bays and both end extras; never below about −1e-9.
                // Example at level 2 with S 5.25: W0 2.50, e0 0.35. A span of 8.00 gives nMax 2,
                // used 5.70 and remainder 2.30.
                o.Remainder = span - o.Used;
            }
            else
            {
                // אפשרות עם פחות תאים אך רחבים יותר; הרוחב מעוגל כלפי מטה לסנטימטר.
                double w = Math.Floor((span - 2 * e0) / n * 100 + 1e-6) / 100.0, e = ColumnExtraE(w);
                // e grows with w, so the first guess, built from e0, can overshoot. w steps down a
                // centimetre until n·w + 2e fits. For the 8.00 span with n = 1, the start w 7.30
                // (e 2.75, total 12.80) steps down to w 4.90 with e 1.55, total 8.00 and remainder
                // 0.
                while (n * w + 2 * e > span + 1e-9) { w -= 0.01; e = ColumnExtraE(w); }
                o.BayW = w; o.E = e;
                double used = n * w + 2 * e, rem = span - used;
                o.Used = used;
                o.Remainder = rem;
            }
            o.Widths = new double[n];
            // Every bay gets BayW. The first and last bays each add E, and a single bay adds both,
            // so Widths sums to Used. Example with n 2, W 2.50 and e 0.35: 2.85 and 2.85.
            for (int k = 0; k < n; k++) o.Widths[k] = o.BayW + ((k == 0 ? o.E : 0) + (k == n - 1 ? o.E : 0));
            res.Add(o);
        }
        return res;
    }

    /// <summary>
    /// One bay layout between two columns. Widths holds N entries, end bays included.
    /// </summary>
    public class ColOption
    {
        public int N; public double BayW, E, Used, Remainder;
        public double[] Widths;
    }

    // ---------------- נגישות (ת"י 1918) ----------------
    public const double AccW = 2.50;
    public const double AccLenCar = 5.00, AccLenVan = 6.00;
    /// <summary>
    /// These shared aisles belong to paired bays: 2.50 + 1.30 + 2.50 = 6.30 and 2.50 + 2.40 + 2.50
    /// = 7.40.
    /// </summary>
    public const double AccAisleCar = 1.30, AccAisleVan = 2.40;
    /// <summary>
    /// Single bays use a narrower aisle than the paired ones: 3.50 − 2.50 = 1.00 for a car and 4.60
    /// − 2.50 = 2.10 for a van.
    /// </summary>
    public const double AccSingleCar = 3.50, AccSingleVan = 4.60;
    public const double AccWallExtra = 0.35;  // תוספת ליד קיר
    public const double AccDoubleCar = 6.30, AccDoubleVan = 7.40;

    // ---------------- תמרורים (437) ----------------
    public const double Sign437Size = 0.50; // תמרור טקסט חניית נכים: 0.5 מ'
    public const double SignFromCurb = 0.30; // מרחק מאבן השפה
    /// <summary>
    /// Citation text for the numbers in this class; keep it in step when one of them changes.
    /// </summary>
    public const string SrcAcc = "ת\"י 1918 ח\"2 (2001) ס' 2.7 + חוברת הנחיות לתכנון חניות לנכים (עמותת נגישות ישראל 2011)";
    public const string SrcD = "משרד התחבורה, הנחיות לתכנון חניה פרק ד' (2003)";
}
