/*
 * Simulates a vehicle driving along a polyline and measures the space its body sweeps. Run
 * resamples the path into a PathIdx and steps forward a fixed distance Ds each time. On each step
 * it chooses a steering angle, records the pose as a SweptStep, then moves the rear axle along a
 * circular arc. In forward travel the steering law aims the front axle at the path; in reverse it
 * pursues a point ahead of the rear axle. Post then walks the recorded steps to build wheel and
 * corner tracks, body snapshots, steering statistics and obstacle collisions, and rasterizes all
 * body polygons into envelope outlines. SteadyState gives closed-form turning radii, and
 * PathBuilder assembles test paths from straights and arcs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRio.V3
{
    /// <summary>
    /// מנוע אחד, לכל כלי ולכל כיוון נסיעה.
    /// לולאה פשוטה: הולכים לאורך הגזרה, מחשבים פקודת הגה ומיישרים אליה לכל אורכה.
    /// </summary>
    public static class SweptEngine
    {
        /// <summary>
        /// Keeps the path points together with Cum[i], the arc length from P[0] to P[i], with
        /// Cum[0] = 0. For example, points (0,0), (3,4), (3,10) give Cum 0, 5, 11 and a Length of
        /// 11. At reads P[1], so the path needs at least two points.
        /// </summary>
        private class PathIdx
        {
            public List<V2> P;
            public double[] Cum;
            public PathIdx(IList<V2> p)
            {
                P = p.ToList();
                Cum = new double[P.Count];
                for (int i = 1; i < P.Count; i++) Cum[i] = Cum[i - 1] + (P[i] - P[i - 1]).Len;
            }
            public double Length => Cum[Cum.Length - 1];
            /// <summary>
            /// Projects q onto each segment from hint-20 to hint+window and keeps the closest
            /// projection. S is the arc length at that projection and ErrSigned is the cross
            /// product of the unit tangent with the offset to q. The window keeps the match near
            /// the previous segment, so on a path that loops back the match cannot jump to a far
            /// part. If every segment in range is degenerate, it returns P[0], tangent (1,0), S 0
            /// and seg = hint.
            /// </summary>
            public (V2 Closest, V2 Tangent, double S, int Seg, double ErrSigned) Nearest(V2 q, int hint, int window = 400)
            {
                double best = double.MaxValue;
                V2 cp = P[0], tan = new V2(1, 0);
                double s = 0; int seg = hint; double err = 0;
                int lo = Math.Max(0, hint - 20), hi = Math.Min(P.Count - 2, hint + window);
                for (int i = lo; i <= hi; i++)
                {
                    var a = P[i]; var d = P[i + 1] - a; var dd = V2.Dot(d, d);
                    if (dd < 1e-14) continue;
                    // Clamping t to [0,1] keeps the foot point on the segment. For a=(0,0),
                    // d=(2,0) and q=(3,1), the raw t is 1.5, so it is clamped to 1 and c = (2,0).
                    double t = Math.Max(0, Math.Min(1, V2.Dot(q - a, d) / dd));
                    var c = a + d * t;
                    double dist = (q - c).Len;
                    // The 1e-12 margin means a tie keeps the earlier segment.
                    if (dist < best - 1e-12) { best = dist; cp = c; tan = d.Unit; s = Cum[i] + t * Math.Sqrt(dd); seg = i; err = V2.Cross(tan, q - c); }
                }
                return (cp, tan, s, seg, err);
            }
            /// <summary>
            /// Maps an arc length to a point and a direction. When s is not an exact Cum value,
            /// BinarySearch returns the complement of the next larger index, and subtracting 1
            /// gives the segment start. With Cum 0, 5, 11 and s = 7, i becomes 1 and the point is
            /// P[1] + dir*2. Past the end, i is clamped to the last segment and Math.Min stops the
            /// point at the last vertex.
            /// </summary>
            public V2 At(double s, out V2 dir)
            {
                if (s <= 0) { dir = (P[1] - P[0]).Unit; return P[0]; }
                int i = Array.BinarySearch(Cum, s); if (i < 0) i = ~i - 1;
                i = Math.Max(0, Math.Min(P.Count - 2, i));
                var d = P[i + 1] - P[i]; double len = d.Len; dir = d.Unit;
                return P[i] + dir * Math.Min(len, s - Cum[i]);
            }
        }

        public static SweptResult Run(Vehicle v, IList<V2> path, SweptOptions o, IList<IList<V2>> obstacles = null)
        {
            // The resample spacing is min(0.25, 4*Ds). Ds 0.1 gives 0.25 and Ds 0.05 gives 0.2.
            var raw = new PathIdx(Geom.Resample(path, Math.Min(0.25, o.Ds * 4)));
            var r = new SweptResult { Veh = v, Opt = o };
            double L = v.Wheelbase, dmax = v.MaxSteerRad;
            // The steering change allowed per step is later rateRad*Ds.
            double rateRad = v.SteerRateDegPerM * Math.PI / 180.0;   // פר מטר נסיעה

            // כיוון התחלה: לפי קו המגע עם הגזרה
            var d0 = raw.P[1] - raw.P[0]; var u0 = d0.Unit;
            double th;
            V2 rear;
            // Forward: the front axle starts on the first path point, so the rear axle sits L
            // behind it. Reverse: the vehicle faces against the first segment and its rear axle
            // starts on the path.
            if (!o.Reverse) { th = Math.Atan2(u0.Y, u0.X); rear = raw.P[0] - V2.Dir(th) * L; }
            else { th = Math.Atan2(-u0.Y, -u0.X); rear = raw.P[0]; }

            // The trailer axle starts straight behind the kingpin at distance WB2. For a rigid
            // vehicle with zero offsets, king and taxle both equal rear.
            V2 king = rear - V2.Dir(th) * v.KingpinOffset;
            V2 taxle = king - V2.Dir(th) * v.WB2;

            double delta = 0, S = 0, sNey = 0;
            int hint = 0;
            double totalLen = raw.Length;
            // מרחק מבט: מספיק כדי לא לנסר פינות, לא כל כך כדי לא להערים מנסרת החלקה
            double look = o.Lookahead > 0 ? o.Lookahead : Math.Max(1.5, 0.8 * L);

            // Caps the iterations at 1.6 times the nominal step count plus 50, so a vehicle that
            // never reaches the end still stops. A 50 m path with Ds 0.1 allows 850 steps.
            int cap = (int)(totalLen / o.Ds * 1.6) + 50;
            for (int it = 0; it < cap; it++)
            {
                var front = rear + V2.Dir(th) * L;

                // ---- פקודת ההגה ----
                double cmd;
                double errSigned;
                if (!o.Reverse)
                {
                    var nr = raw.Nearest(front, hint);
                    hint = nr.Seg; sNey = nr.S; errSigned = nr.ErrSigned;
                    // The heading error to the path tangent is normalized, then atan(StanleyK*err)
                    // is subtracted so that lateral offset steers back toward the path.
                    cmd = Geom.NormAng(Math.Atan2(nr.Tangent.Y, nr.Tangent.X) - th) - Math.Atan(o.StanleyK * nr.ErrSigned);
                }
                else
                {
                    // בגלגול לאחור: מכוונים הגה כך שהרכב יחזור אל העקבות ויישאר עליהן.
                    var nr = raw.Nearest(rear, hint);
                    hint = nr.Seg; sNey = nr.S; errSigned = nr.ErrSigned;
                    // נקודת הייחוס נמצאת ב-look לאורך העקבות; מכווינים את ראש הרכב אליה.
                    V2 dirA; var tgt = raw.At(nr.S + look, out dirA);
                    // In reverse the direction of motion is th + pi.
                    double head = th + Math.PI;
                    var to = tgt - rear;
                    double errA = Geom.NormAng(Math.Atan2(to.Y, to.X) - head);
                    // Pursuit curvature is 2*sin(errA)/distance, with the distance floored at 0.3;
                    // multiplying by L and taking atan turns it into a wheel angle. The sign is
                    // negated because in reverse the same wheel angle turns th the other way (sgn
                    // = -1 below).
                    cmd = Math.Atan(-(2.0 * Math.Sin(errA) / Math.Max(0.3, to.Len)) * L);
                }
                // The command is clamped to lock, its change is then limited per step, and the
                // result is clamped again. For MaxSteerDeg 35 the default rate is 4.2 deg/m, so
                // with Ds 0.1 each step moves at most 0.42 deg, and reaching full lock takes about
                // 8.3 m.
                cmd = Math.Max(-dmax, Math.Min(dmax, cmd));
                double maxstep = o.IgnoreRateLimit ? double.MaxValue : rateRad * o.Ds;
                delta += Math.Max(-maxstep, Math.Min(maxstep, cmd - delta));
                delta = Math.Max(-dmax, Math.Min(dmax, delta));

                // ---- צעד ----
                double phi = Math.Atan2((king - taxle).Y, (king - taxle).X);
                // The pose is stored before integrating, so Steps[0] is the start pose with S = 0.
                r.Steps.Add(new SweptStep { S = S, Rear = rear, Th = th, Delta = delta, Front = front, King = king, TAxle = taxle, Phi = phi, PathErr = Math.Abs(errSigned) });

                // ---- עצירה ----
                if (sNey >= totalLen - 1e-6) break;
                if (sNey > totalLen - 3 * look)
                {
                    // בסוף הגזרה. ההצמדות הרוחבית מושכת את הצומת קרוב לקצה גם כשהרכב לגמרי לא שם, ולכן די במיקום.
                    if (!o.Reverse) { var d = front - raw.P[raw.P.Count - 1]; if (d.Len < o.Ds) break; }
                    else { var d = rear - raw.P[raw.P.Count - 1]; if (d.Len < o.Ds) break; }
                }

                // ---- אינטגרציה ----
                double sgn = o.Reverse ? -1 : 1;
                // Bicycle-model curvature: for example, curv 0.1 (R = 10) with Ds 0.1 turns the
                // heading by 0.01 rad per step.
                double curv = Math.Tan(delta) / L;
                double tw = sgn * o.Ds * curv;   // שינוי הכיוון בצעד

                // Near-zero curvature moves straight, which avoids dividing by zero.
                if (Math.Abs(curv) < 1e-9)
                    rear = rear + V2.Dir(th) * (sgn * o.Ds);
                else
                {
                    // צעד על קשת מעגל
                    double rr = 1.0 / curv;   // רדיוס מאת מרכז המעגל אל הסרן האחורי
                    // Exact arc displacement of the rear axle. With th = 0, rr = 10 and tw = 0.01,
                    // it moves by about (0.09998, 0.0005).
                    rear = rear + new V2(rr * (Math.Sin(th + tw) - Math.Sin(th)), -rr * (Math.Cos(th + tw) - Math.Cos(th)));
                }
                th += tw;
                S += o.Ds;
                king = rear - V2.Dir(th) * v.KingpinOffset;
                // The trailer axle is pulled along the line toward the new kingpin so it stays
                // exactly WB2 behind it. It moves only for articulated vehicles.
                if (v.Articulated) { var prev = king; var d = (king - taxle); taxle = prev - d.Unit * v.WB2; }
            }

            Post(r, obstacles);
            return r;
        }

        // ---------- גוף, הגדלה, מסלולים, מעטפת ----------

        /// <summary>פוליגון גוף הטרקטור, ובמפרקי גם פוליגון הגרר. inflate = הרחבה מכל הצדדים, עם פינות מעוגלות.</summary>
        public static List<List<V2>> Bodies(Vehicle v, SweptStep st, double inflate = 0)
        {
            // Element 0 is the tractor box, which runs from the rear axle forward by Wheelbase +
            // FrontOverhang and back by TractorRear or RearOverhang. For an articulated vehicle, a
            // trailer box based on the trailer axle follows.
            var res = new List<List<V2>>();
            V2 u = V2.Dir(st.Th);
            double front = v.Wheelbase + v.FrontOverhang;
            double rear = v.Articulated ? v.TractorRear : v.RearOverhang;
            double hw = v.Width / 2;
            res.Add(Box(st.Rear, u, front, rear, hw, inflate));
            if (v.Articulated)
            {
                V2 ut = (st.King - st.TAxle).Unit;
                res.Add(Box(st.TAxle, ut, v.WB2 + v.TrailerFront, v.TrailerRear, v.TrailerWidth / 2, inflate));
            }
            return res;
        }
        private static List<V2> Box(V2 o, V2 u, double front, double rear, double hw, double inflate = 0)
        {
            // The corners are ordered front +p, rear +p, rear -p, front -p. Post reads index 0 as
            // front-left and index 3 as front-right.
            V2 p = u.Perp;
            V2[] cs = { o + u * front + p * hw, o - u * rear + p * hw, o - u * rear - p * hw, o + u * front - p * hw };
            // With inflation, each corner becomes five points on a quarter circle of radius
            // inflate. Each arc starts at the outward normal of the preceding edge, which gives 20
            // points forming the box grown on every side with rounded corners.
            if (inflate <= 1e-9) return cs.ToList();
            V2[] us2 = { p, u * -1, p * -1, u };
            var outp = new List<V2>();
            for (int e = 0; e < 4; e++)
            {
                var prevu = us2[(e + 3) % 4];
                double a0 = Math.Atan2(prevu.Y, prevu.X);
                const int n = 4;   // פינה מעגלית
                for (int i = 0; i <= n; i++) outp.Add(cs[e] + V2.Dir(a0 + Math.PI / 2 * i / n) * inflate);
            }
            return outp;
        }

        private static void Post(SweptResult r, IList<IList<V2>> obstacles)
        {
            var v = r.Veh; var o = r.Opt;
            // Wheel tracks use half the Track, while trailer wheels use half the trailer width.
            double hw = v.Track / 2;
            foreach (var k in v.Articulated ? new[] { "FL", "FR", "RL", "RR", "TL", "TR", "FRONT_AXLE", "REAR_AXLE", "TRAILER_AXLE" }
                                            : new[] { "FL", "FR", "RL", "RR", "FRONT_AXLE", "REAR_AXLE" })
                r.Tracks[k] = new List<V2>();
            r.Tracks["CORNER_FL"] = new List<V2>(); r.Tracks["CORNER_FR"] = new List<V2>();
            r.Tracks["CORNER_RL"] = new List<V2>(); r.Tracks["CORNER_RR"] = new List<V2>();

            double nextSnap = 0;
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            var bodyPolys = new List<List<V2>>();
            var clrPolys = new List<List<V2>>();

            for (int i = 0; i < r.Steps.Count; i++)
            {
                var st = r.Steps[i];
                V2 u = V2.Dir(st.Th), n = u.Perp;
                // גלגלים קדמיים עוקבים אחר הגה, ייצוג למשתמש
                r.Tracks["FL"].Add(st.Front + n * hw);
                r.Tracks["FR"].Add(st.Front - n * hw);
                // אחוריים לא עוקבים אחריו
                r.Tracks["RL"].Add(st.Rear + n * hw);
                r.Tracks["RR"].Add(st.Rear - n * hw);
                r.Tracks["FRONT_AXLE"].Add(st.Front);
                r.Tracks["REAR_AXLE"].Add(st.Rear);
                if (v.Articulated)
                {
                    var ut = (st.King - st.TAxle).Unit; var nt = ut.Perp; double twh = v.TrailerWidth / 2;
                    r.Tracks["TL"].Add(st.TAxle + nt * twh); r.Tracks["TR"].Add(st.TAxle - nt * twh);
                    r.Tracks["TRAILER_AXLE"].Add(st.TAxle);
                    double art = Math.Abs(Geom.NormAng(st.Th - st.Phi)) * 180 / Math.PI;
                    r.MaxArticDeg = Math.Max(r.MaxArticDeg, art);
                }
                var body = Bodies(v, st, 0);
                // Without clearance, bodyInfl is the bare body, so the bounding box then covers
                // only the bare bodies.
                var bodyInfl = o.Clearance > 0 ? Bodies(v, st, o.Clearance) : body;
                r.Tracks["CORNER_FL"].Add(body[0][0]);
                r.Tracks["CORNER_FR"].Add(body[0][3]);
                // The last polygon gives the rear corners, which are the trailer's when there is
                // one.
                var bk = body[body.Count - 1];
                r.Tracks["CORNER_RL"].Add(bk[1]);
                r.Tracks["CORNER_RR"].Add(bk[2]);
                bodyPolys.AddRange(body);
                if (o.Clearance > 0) clrPolys.AddRange(bodyInfl);

                // bbox לפי הגדלה, כולל המעטפה (המאגרים הם קצה הגוף)
                foreach (var bp in bodyInfl)
                    foreach (var pt in bp)
                    { minx = Math.Min(minx, pt.X); miny = Math.Min(miny, pt.Y); maxx = Math.Max(maxx, pt.X); maxy = Math.Max(maxy, pt.Y); }

                // A snapshot is taken each SnapshotEvery metres and at the final step. A
                // SnapshotEvery of 0 snapshots every step.
                if (st.S >= nextSnap - 1e-9 || i == r.Steps.Count - 1)
                { r.Snapshots.AddRange(body); nextSnap += o.SnapshotEvery; }

                // ביצועים על הגה
                double dd = Math.Abs(st.Delta) * 180 / Math.PI;
                r.MaxSteerDeg = Math.Max(r.MaxSteerDeg, dd);
                // Counts the steps within 1e-6 degrees of full lock.
                if (dd >= v.MaxSteerDeg - 1e-6) r.StepsAtLock++;
                r.MaxPathErr = Math.Max(r.MaxPathErr, st.PathErr);

                if (obstacles != null) Hit(r, i, st, body, bodyInfl, obstacles);
            }

            // Both envelopes share the same bounding box and cell size, so their outlines line up.
            r.Envelope = Union(bodyPolys, minx, miny, maxx, maxy, o.Cell);
            if (o.Clearance > 0) r.ClearanceEnvelope = Union(clrPolys, minx, miny, maxx, maxy, o.Cell);
        }
        private static List<List<V2>> Union(List<List<V2>> polys, double x0, double y0, double x1, double y1, double cell)
        {
            var rs = new Raster(x0, y0, x1, y1, cell);
            foreach (var pl in polys) rs.FillPolygon(pl);
            return rs.Outlines();
        }

        /// <summary>
        /// A body hit takes precedence, and a clearance-only hit is tested only when the body
        /// misses. If the last record for the same obstacle has the same kind and is at most 2
        /// steps back, its Step is advanced instead of adding a new record. Steps 10, 11 and 12
        /// therefore give one record with Step 12 while keeping S and At from step 10.
        /// </summary>
        private static void Hit(SweptResult r, int i, SweptStep st, List<List<V2>> b, List<List<V2>> bi, IList<IList<V2>> obs)
        {
            for (int k = 0; k < obs.Count; k++)
            {
                var ob = obs[k];
                // מפגעים מוכרים בהנחיות מסמנים בקווים, ולכן נוגעים. האיסור הוא חדירה: גוף לתוך המפגע, או מאגר לתוך המפגע.
                bool hitB = b.Any(poly => Touch(poly, ob));
                bool hitI = !hitB && r.Opt.Clearance > 0 && bi.Any(poly => Touch(poly, ob));
                if (hitB || hitI)
                {
                    var last = r.Collisions.LastOrDefault(c => c.ObstacleIndex == k);
                    if (last != null && i - last.Step <= 2 && last.ClearanceOnly == !hitB) last.Step = i;
                    else r.Collisions.Add(new Collision { Step = i, S = st.S, At = Geom.Centroid(b[0]), ClearanceOnly = !hitB, ObstacleIndex = k });
                }
            }
        }
        /// <summary>
        /// Treats the obstacle as a polyline. It is a hit if any obstacle vertex lies inside the
        /// body or any obstacle segment crosses a body edge. An obstacle with one point is tested
        /// only by the final containment check, and an empty one returns false.
        /// </summary>
        private static bool Touch(IList<V2> body, IList<V2> ob)
        {
            for (int i = 0; i + 1 < ob.Count; i++)
            {
                if (Geom.PointInPolygon(ob[i], body)) return true;
                for (int k = 0; k < body.Count; k++)
                    if (Geom.SegCross(ob[i], ob[i + 1], body[k], body[(k + 1) % body.Count])) return true;
            }
            return ob.Count > 0 && Geom.PointInPolygon(ob[ob.Count - 1], body);
        }

        // ---------- מצב יציב ----------
        public class Steady
        {
            public double Rrear, Rfront, InnerRearWheel, OuterFrontWheel, OuterFrontBody, TrailerAxle, InnerTrailerWheel;
        }
        public static Steady SteadyState(Vehicle v, double deltaRad)
        {
            // The rear radius is L/tan δ and the front radius is L/sin δ. For L = 2.8 and δ = 30°,
            // these give 4.85 and 5.6.
            double Rr = v.Wheelbase / Math.Tan(deltaRad);
            double hw = v.Track / 2;
            var s = new Steady
            {
                Rrear = Rr,
                Rfront = v.Wheelbase / Math.Sin(deltaRad),
                InnerRearWheel = Rr - hw,
                OuterFrontWheel = Math.Sqrt((Rr + hw) * (Rr + hw) + v.Wheelbase * v.Wheelbase),
                OuterFrontBody = Math.Sqrt((Rr + v.Width / 2) * (Rr + v.Width / 2) + Math.Pow(v.Wheelbase + v.FrontOverhang, 2))
            };
            if (v.Articulated)
            {
                // רדיוס המפרק מהרדיוס האחורי וה-kingpin, ומשם רדיוס סרן הגרר
                double rk = Math.Sqrt(Rr * Rr + v.KingpinOffset * v.KingpinOffset);
                // The kingpin circles at sqrt(Rr² + offset²), and the trailer axle radius is the
                // perpendicular leg of a right triangle whose hypotenuse is that radius and whose
                // other side is WB2, floored at zero.
                s.TrailerAxle = Math.Sqrt(Math.Max(0, rk * rk - v.WB2 * v.WB2));
                s.InnerTrailerWheel = s.TrailerAxle - v.TrailerWidth / 2;
            }
            return s;
        }

        // ---------- בניית מיתאר ----------
        public class PathBuilder
        {
            public List<V2> Pts = new List<V2>();
            public double Heading;
            public PathBuilder(V2 start, double headingRad) { Pts.Add(start); Heading = headingRad; }
            public PathBuilder Straight(double len, double step = 0.1)
            {
                var c = Pts[Pts.Count - 1];
                // Splits the straight into equal steps of at most step. For example, len 1.05 with
                // step 0.1 gives 11 points 0.0955 apart.
                int n = Math.Max(1, (int)Math.Ceiling(len / step));
                for (int i = 1; i <= n; i++) Pts.Add(c + V2.Dir(Heading) * (len * i / n));
                return this;
            }
            /// <summary>ang חיובי שמאלה, שלילי ימינה</summary>
            public PathBuilder Arc(double R, double ang, double step = 0.1)
            {
                var c0 = Pts[Pts.Count - 1];
                double sgn = Math.Sign(ang);
                // The centre sits R to the side given by the sign of ang. At least two points are
                // added, and Heading advances by ang.
                V2 cen = c0 + V2.Dir(Heading).Perp * (sgn * R);
                int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(ang) * R / step));
                double a0 = Math.Atan2(c0.Y - cen.Y, c0.X - cen.X);
                for (int i = 1; i <= n; i++) Pts.Add(cen + V2.Dir(a0 + ang * i / n) * R);
                Heading += ang;
                return this;
            }
        }
    }
}
