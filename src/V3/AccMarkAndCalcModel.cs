/*
 * Geometry for accessible parking markings, plus value holders for quantity calculation sheets.
 * AccMark.Build walks along the front line and gives each stall or aisle a rectangle whose front
 * length is its declared width divided by the sine of the stall angle. It collects bays, aisles,
 * 45° stripes, divider lines, symbols, texts and signs in an AccMarking. Single and Double supply
 * fixed widths for one stall with an aisle, or for two stalls sharing an aisle. HatchStripes and
 * ClipLine make the stripes by clipping parallel lines against a convex polygon, and CalcItem
 * derives its sum and its current quantity from its CalcLine rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRio.V3
{
    // ================= AccMark: סימון חניות נכות =================
    public class AccSymbol
    {
        public V2 Center;            // מרכז מפרץ
        public double RotRad;        // סיבוב הצלם (כיוון פנים החניה)
        public double Scale = 1;
    }
    public class AccText { public V2 Pos; public double RotRad, H; public string Text; }
    public class AccSign
    {
        public V2 Pos;
        public double RotRad;        // סביב לניצב לחזית החניה
        public bool InBay;
        public List<V2> Plan;
    }
    public class AccMarking
    {
        public List<V2> Outline;                 // השטח הכולל
        public List<List<V2>> Bays = new List<List<V2>>();   // מפרץ - החניה עצמה
        public List<List<V2>> Aisles = new List<List<V2>>(); // מעבר חניה
        public List<V2[]> Stripes = new List<V2[]>();        // קווים 45 מעלות
        public List<V2[]> Lines = new List<V2[]>();          // קווי חלוקה
        public List<AccSymbol> Symbols = new List<AccSymbol>();
        public List<AccText> Texts = new List<AccText>();
        public List<AccSign> Signs = new List<AccSign>();
    }

    public static class AccMark
    {
        /// <summary>
        /// Square centred on c with half-size h along u and along n.
        /// </summary>
        static List<V2> SignSquare(V2 c, V2 u, V2 n, double h) =>
            new List<V2> { c - u * h - n * h, c + u * h - n * h, c + u * h + n * h, c - u * h + n * h };

        /// <summary>
        /// Fixed 1.22 by 1.62 rectangle around the symbol centre with its short side along rot;
        /// in-bay signs must not overlap it.
        /// </summary>
        static List<V2> SymbolFootprint(V2 c, double rot)
        {
            V2 f = V2.Dir(rot), r = f.Perp; double a = 0.61, b = 0.81;
            return new List<V2> { c - f * a - r * b, c + f * a - r * b, c + f * a + r * b, c - f * a + r * b };
        }

        /// <summary>
        /// Moves each vertex toward the centroid by 1.5·d, stopping at the centroid; e.g. a vertex
        /// 2 m away with d = 0.1 ends 1.85 m away. This is a radial pull, not a parallel offset.
        /// </summary>
        static List<V2> Shrink(List<V2> p, double d)
        {
            V2 c = Geom.Centroid(p); var r = new List<V2>();
            foreach (V2 x in p) { var v = x - c; double l = v.Len; r.Add(c + v * Math.Max(0, (l - d * 1.5) / Math.Max(l, 1e-9))); }
            return r;
        }

        // widths = רוחב מוצהר של כל חניה; גריד מהחזית
        public static AccMarking Build(V2 front0, V2 u, V2 axis,
            double[] widths, bool[] isAisle, double depth, bool van,
            double stripeDepth = -1,      // עומק אזור קווי 45 - ברירת מחדל depth
            bool signInBay = false,       // שלט בתוך המפרץ
            double signHalf = 0.5)
        {
            // widths and isAisle are parallel arrays with one entry per stall or aisle, in order
            // along u.
            if (widths == null || isAisle == null || widths.Length != isAisle.Length || widths.Length == 0) throw new ArgumentException("widths/isAisle");
            u = u.Unit; axis = axis.Unit;
            // The cross product of the two unit vectors is the sine of the angle between them;
            // near-parallel directions are rejected because dividing by the sine would stretch the
            // stalls without limit.
            double sin = Math.Abs(V2.Cross(u, axis));                    // sin(stall angle)
            if (sin < 0.2) throw new ArgumentException("stall angle < ~11.5°");
            var m = new AccMarking();
            double s = 0;
            double accAngle = Math.Atan2(axis.Y, axis.X) - Math.PI / 2;  // כיוון האקסיס בלייאאוט
            // faceOut is the front normal flipped to point the same way as axis, into the stall
            // depth.
            V2 faceOut = u.Perp; if (V2.Dot(faceOut, axis) < 0) faceOut *= -1;
            double signRot = Math.Atan2(faceOut.Y, faceOut.X) - Math.PI / 2;
            // stripeDepth is used only when it lies strictly between 0 and depth; otherwise
            // stripes fill the full depth.
            double sd = stripeDepth > 0 && stripeDepth < depth ? stripeDepth : depth;
            for (int i = 0; i < widths.Length; i++)
            {
                // Declared widths are perpendicular; e.g. width 2.5 with axis 60° from u gives sin
                // 0.866 and a front length of 2.887.
                double w = widths[i] / sin;                              // רוחב לאורך הקירות
                V2 a = front0 + u * s, b = front0 + u * (s + w), b2 = b + axis * depth, a2 = a + axis * depth;
                var rect = new List<V2> { a, b, b2, a2 };
                V2 center = (a + b + b2 + a2) * 0.25;
                if (isAisle[i])
                {
                    // במעבר: קווי 45 במרווח 0.5 מ'
                    m.Aisles.Add(rect);
                    var al = new List<V2> { a, b, b + axis * sd, a + axis * sd };
                    // Stripes run at 45° to the axis, 0.5 apart, clipped to the striped part of
                    // the aisle.
                    m.Stripes.AddRange(HatchStripes(al, axis.Rot(-Math.PI / 4), 0.5));
                    // A divider line marks where shortened stripes stop.
                    if (sd < depth) m.Lines.Add(new[] { a + axis * sd, b + axis * sd });
                    m.Texts.Add(new AccText { Pos = (a + b) * 0.5 + axis * (sd / 2), RotRad = Math.Atan2(axis.Y, axis.X), H = 0.3, Text = "אין חניה" });
                }
                else
                {
                    m.Bays.Add(rect); m.Symbols.Add(new AccSymbol { Center = center, RotRad = accAngle, Scale = 1.0 });   // accessible
                    if (van) m.Texts.Add(new AccText { Pos = a + u * (w / 2) + axis * 0.7, RotRad = accAngle, H = 0.3, Text = "רכב גבוה" });
                    // An outside sign is centred on the bay and sits 0.30 beyond its back edge.
                    if (!signInBay) m.Signs.Add(new AccSign { Pos = a + u * (w / 2) + axis * depth + faceOut * 0.30, RotRad = signRot });
                    else
                    {
                        var foot = SymbolFootprint(center, accAngle);
                        AccSign best = null;
                        var c2 = Shrink(rect, 0.1);
                        // Candidates step depth from depth−0.15 down to 0.3·depth and step
                        // sideways offset in 0.05 increments both ways. The sort puts every
                        // zero-offset candidate first, then orders by −depth + |offset|, so deeper
                        // and more central spots are tried first.
                        var cand = new List<(double d, double off)>();
                        for (double d = depth - 0.15; d > depth * 0.3; d -= 0.05)
                            for (int k = 0; k <= (int)(w / 0.05); k++)
                            { cand.Add((d, k * 0.05)); if (k > 0) cand.Add((d, -k * 0.05)); }
                        // מרכז המפרץ - תחילה במבנה מותר עמוק, ורק יתר על כן לצדדים
                        cand.Sort((p1, p2) => (Math.Abs(p1.off) > 1e-9).CompareTo(Math.Abs(p2.off) > 1e-9) != 0
                            ? (Math.Abs(p1.off) > 1e-9).CompareTo(Math.Abs(p2.off) > 1e-9)
                            : (-p1.d + Math.Abs(p1.off)).CompareTo(-p2.d + Math.Abs(p2.off)));
                        foreach (var cd in cand)
                        {
                            V2 p = a + u * (w / 2 + cd.off) + axis * cd.d;
                            // The sign square is placed behind p, on the side away from faceOut,
                            // with a 0.05 gap.
                            var plan = SignSquare(p - faceOut * (signHalf + 0.05), u, faceOut, signHalf);
                            // Both p and all four corners must lie inside the bay pulled in by
                            // 0.15, and the first candidate that also clears the symbol footprint
                            // is used.
                            if (!Geom.PointInPolygon(p, c2)) continue;
                            bool inside = true; foreach (V2 x in plan) if (!Geom.PointInPolygon(x, c2)) { inside = false; break; }
                            if (inside && !Geom.PolyOverlap(plan, foot))
                            { best = new AccSign { Pos = p, RotRad = signRot, InBay = true, Plan = plan }; break; }
                        }
                        // אין מקום מותר - ברירת מחדל עמוק
                        if (best == null) { V2 p = a + u * (w / 2) + axis * (depth - 0.15); best = new AccSign { Pos = p, RotRad = signRot, InBay = true, Plan = SignSquare(p - faceOut * (signHalf * 0.6 + 0.05), u, faceOut, signHalf * 0.6) }; }
                        m.Signs.Add(best);
                    }
                }
                // The first stall adds its left edge as well, and each stall adds its right edge,
                // so shared edges are drawn once.
                if (i == 0) m.Lines.Add(new[] { a, a2 });
                m.Lines.Add(new[] { b, b2 });
                // s accumulates front length, so each rectangle starts where the previous one
                // ends.
                s += w;
            }
            V2 e = front0 + u * s;
            // The back line spans all stalls; the front edge is only part of Outline, not of
            // Lines.
            m.Lines.Add(new[] { front0 + axis * depth, e + axis * depth });
            m.Outline = new List<V2> { front0, e, e + axis * depth, front0 + axis * depth };
            return m;
        }

        // יחידה בודדת: חניה ומעבר
        public static AccMarking Single(V2 front0, V2 u, V2 axis, bool van, bool? aisleAtEnd = null)
        {
            // The main stall is 2.5 wide and the aisle takes the rest: 1.0 normally, 2.1 for a
            // van.
            double w = van ? 4.60 : 3.50, depth = van ? 6.0 : 5.0, main = 2.5;
            double free = w - main;
            // With no explicit choice, the side follows AisleOnRightIsEnd; when it is true the
            // aisle comes last along u.
            bool isEnd = aisleAtEnd ?? AisleOnRightIsEnd(u, axis);
            return isEnd
                ? Build(front0, u, axis, new[] { main, free }, new[] { false, true }, depth, van)
                : Build(front0, u, axis, new[] { free, main }, new[] { true, false }, depth, van);
        }

        // יחידות כפולות: שתי חניות עם מעבר משותף
        public static AccMarking Double(V2 front0, V2 u, V2 axis, bool van)
        {
            // The shared aisle is 1.30 wide, or 2.40 for vans, with a 2.5 stall on each side.
            return Build(front0, u, axis, new[] { 2.50, van ? 2.40 : 1.30, 2.50 }, new[] { false, true, false }, van ? 6.0 : 5.0, van);
        }

        /// <summary>
        /// (axis.Y, −axis.X) is axis turned clockwise, so the result is true when u points to that
        /// side.
        /// </summary>
        public static bool AisleOnRightIsEnd(V2 u, V2 axis) => V2.Dot(new V2(axis.Y, -axis.X), u) > 0;

        public static List<V2[]> HatchStripes(IList<V2> convex, V2 dir, double sp)
        {
            dir = dir.Unit; V2 n = dir.Perp;
            var res = new List<V2[]>();
            double lo = convex.Min(p => V2.Dot(p, n)), hi = convex.Max(p => V2.Dot(p, n));
            // Offsets are multiples of sp strictly between the lowest and highest projections;
            // e.g. lo 0.3, hi 1.6, sp 0.5 gives 0.5, 1.0 and 1.5.
            for (double d = Math.Ceiling((lo + 1e-9) / sp) * sp; d < hi - 1e-9; d += sp)
            {
                // n·d lies on the line whose projection onto n is d, so this clips that line along
                // dir.
                var seg = ClipLine(convex, n * d, dir);
                // Pieces of 0.15 or shorter are dropped.
                if (seg != null && (seg[1] - seg[0]).Len > 0.15) res.Add(seg);
            }
            return res;
        }

        // Cyrus-Beck line vs convex polygon clip; dir unit
        public static V2[] ClipLine(IList<V2> convex, V2 p0, V2 dir)
        {
            double t0 = double.NegativeInfinity, t1 = double.PositiveInfinity;
            // sgn follows the sign of Geom.Area, so the same inside test holds whichever way the
            // vertices wind.
            double sgn = Geom.Area(convex) >= 0 ? 1 : -1;
            for (int i = 0; i < convex.Count; i++)
            {
                V2 e = convex[i], ed = convex[(i + 1) % convex.Count] - e;
                double cd = sgn * V2.Cross(ed, p0 - e), da = sgn * V2.Cross(ed, dir);
                // For a line parallel to an edge, being outside that edge means the line misses
                // the polygon; being inside means the edge sets no bound.
                if (Math.Abs(da) < 1e-12) { if (cd < 0) return null; continue; }
                double t = -cd / da;
                // Entering edges raise the start parameter and leaving edges lower the end
                // parameter.
                if (da > 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
            }
            // An empty interval means the line misses the polygon.
            if (t0 >= t1) return null;
            return new[] { p0 + dir * t0, p0 + dir * t1 };
        }
    }

    // ================= טבלת חישוב כמויות =================
    public class CalcLine
    {
        public int No;
        public string Mark = "";
        public string Layer = "";
        public string Desc = "";
        public double Measure, Qty;
        public bool Closed;
        public string Handle = "";     // handle של הישות
        public string Formula = "";
        /// <summary>
        /// SecFrom starts as NaN rather than 0, so a line with no value set stays distinguishable
        /// from one set to zero.
        /// </summary>
        public string Sec = ""; public double SecFrom = double.NaN;
        public double Factor = 1;
        public List<V2> Geo = new List<V2>();
    }
    public class CalcItem
    {
        public string Code = "", Desc = "", Unit = "";
        public string BasedOn = "";
        public string Source = ""; public string Note = "";
        public double? Price;
        public double? ContractQty;
        public string PrevSource = ""; public double? PrevQty;
        public QtyKind Kind;
        public double Deduct, Thickness, Density;
        public byte[] Thumb;
        /// <summary>
        /// e.g. line quantities 10 and 5 with Deduct 2 give Sum 13; PrevQty 8 then gives Current 5,
        /// and a null PrevQty counts as 0.
        /// </summary>
        public double Sum => Lines.Sum(l => l.Qty) - Deduct;
        public double Current => Sum - PrevQty.GetValueOrDefault();
        public List<CalcLine> Lines = new List<CalcLine>();
    }
    public class CalcHeader
    {
        public string Project = "", ProjectNo = "", Contractor = "",
            Date = "", Prepared = "", BillNo = "", Dwg = "";
    }
    public class CalcGroup
    {
        public string Sec = ""; public double SecFrom = double.NaN;
        public string Layer = ""; public string Desc = "";
        public double Measure, Qty, Factor = 1;
        public List<CalcLine> Lines = new List<CalcLine>();
    }
}
