/*
 * Builds ranked parking layouts inside a boundary polygon, then checks and adjusts them. Optimize
 * gathers candidate orientations from the boundary edges and a regular angular sweep. For each
 * stall angle, orientation and optional flip, it keeps the Build result with the most stalls over
 * every row offset. The top candidates can pass through Connect, which adds cross aisles and drops
 * the stalls under them. The survivors are deduplicated, and Finish places accessible stalls,
 * numbers all stalls and writes the check and approval notes. Validate simulates a reverse exit
 * for sampled stalls and proposes widenings; ApplyFixes applies them by matching stall numbers, so
 * it depends on Finish having numbered the layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRio.V3
{
    /// <summary>
    /// Parking layout optimizer.
    /// </summary>
    public static class ParkOptimizer
    {
        /// <summary>
        /// Outcome of one exit simulation from Validate, read back by ApplyFixes. No is matched
        /// against Stall.No. FixWiden stays 0 when no tried widening cleared every collision.
        /// FixSide is +1 or -1 and gives the direction of the shift along the stall's front edge.
        /// Applied is set only when ApplyFixes actually reshaped the stall.
        /// </summary>
        public class StallCheck
        {
            public int No;
            public bool Ok;
            public SweptResult Res;
            public double FixWiden;
            public int FixSide;
            public bool Applied;
            public string Why = ""; public string Fix = "";
        }

        /// <summary>Result of a crossing-feasibility evaluation at a candidate position.</summary>
        private class CrossEval
        {
            /// <summary>
            /// Start of the crossing along the layout's u axis; the crossing then spans c to c +
            /// Sc.
            /// </summary>
            public double C;
            /// <summary>
            /// Link rectangles plus any aisle extensions that this crossing needs. For each link,
            /// the link rectangle is added before its extensions.
            /// </summary>
            public List<List<V2>> Polys = new List<List<V2>>();
            /// <summary>
            /// Index k means aisle k is linked to aisle k + 1 in the V0-sorted aisle list.
            /// </summary>
            public HashSet<int> Links = new HashSet<int>();
        }

        // ---------------------------------------------------------------
        public static List<Layout> Optimize(IList<V2> boundary, IList<Obstacle> obstacles, ParkOptions o, int keep = 3)
        {

            // Works on a copy so the caller's list is never reversed. A negative signed area flips
            // the vertex order, so every later inside test sees a single winding.
            var poly = boundary.ToList();
            if (Geom.Area(poly) < 0) poly.Reverse();
            obstacles = obstacles ?? new List<Obstacle>();
            // Base orientations from the boundary normals, the per-angle axis deflection covers tolerance
            var oris = new List<double>();
            for (int k = 0; k < poly.Count; k++)
            {
                // Each edge of length at least 1 contributes its own direction and the
                // perpendicular to it. Shorter edges are skipped so tiny jogs add no orientations.
                V2 eg = poly[(k + 1) % poly.Count] - poly[k];
                if (eg.Len < 1) continue;
                double an = Math.Atan2(eg.Y, eg.X) * 180 / Math.PI;
                oris.Add(an); oris.Add(an + 90);
            }
            // Adds orientations 0, SweepDeg, 2*SweepDeg and so on below 180, whatever the
            // boundary's shape.
            double g = 0;
            while (g < 180) { oris.Add(g); g += o.SweepDeg; }
            // normalize
            var uniq = new List<double>();
            foreach (double ori in oris)
            {
                // Folds every angle into [0,180), because a row grid and its 180-degree rotation
                // cover the same positions; for example -30 becomes 150. A new angle is treated as
                // a duplicate when it lies within 0.5 degrees of a kept one, including across the
                // wrap: 179.8 and 0.1 differ by 179.7, which exceeds 179.5, so they count as one.
                double n = (ori % 180 + 180) % 180;
                if (!uniq.Any(c => Math.Abs(c - n) < 0.5 || Math.Abs(c - n) > 179.5)) uniq.Add(n);
            }
            var list = new List<Layout>();
            // The flipped direction (ori + 180) is tried only for one-way specs, where traffic
            // direction makes the two results differ.
            foreach (int ang in o.Angles)
                foreach (double ori in uniq)
                    foreach (bool flip in (ParkTables.Get(ang, o.W, o.Los)?.OneWay ?? false) ? new[] { false, true } : new[] { false })
                    {
                        double th = flip ? ori + 180 : ori;
                        // Angles with no table entry for this width and service level are skipped.
                        var spx = ParkTables.Get(ang, o.W, o.Los); if (spx == null) continue;
                        // One period is a double row of stalls plus its aisle. Offsets at or
                        // beyond it repeat the same grid. With D = 5 and S = 6 the period is 16,
                        // so an OffsetStep of 0.5 gives 32 Build calls.
                        double period = 2 * spx.D + spx.S;
                        Layout L = null;
                        for (double off = 0; off < period - 1e-9; off += o.OffsetStep)
                        {
                            var a = Build(poly, obstacles, spx, th, off, o);
                            // The comparison is strict, so on equal counts the smallest offset is
                            // kept.
                            if (L == null || a.Count > L.Count) L = a;
                        }
                        if (L != null) list.Add(L);
                    }
            // deduplicate near-identical first, keep top by count and compactness
            var res = new List<Layout>();
            // More stalls rank first; among equal counts, less aisle area ranks first.
            var ranked = list.OrderByDescending(x => x.Count).ThenBy(x => x.AisleArea).ToList();
            // Connected variants are computed for the top candidates, connected results are
            // ranked ahead of those that do not connect
            if (o.AutoConnect)
            {
                // Only the first Max(keep, RankTop) candidates are connected, and the rest are
                // dropped from ranking.
                ranked = ranked.Take(Math.Max(keep, o.RankTop)).ToList();
                foreach (var L in ranked) Connect(poly, obstacles, L, o);
                // Connect can remove stalls and set Connected, so the list is re-sorted with
                // connected layouts first.
                ranked = ranked.OrderByDescending(x => x.Connected ? 1 : 0).ThenByDescending(x => x.Count).ThenBy(x => x.AisleArea).ToList();
            }
            foreach (var L in ranked)
            {
                // A layout with the same stall angle and an orientation within 3 degrees of one
                // already kept is skipped.
                if (res.Any(r => r.Spec.Angle == L.Spec.Angle && Math.Abs(Geom.NormAng((r.OrientDeg - L.OrientDeg) * Math.PI / 180)) < 3 * Math.PI / 180)) continue;
                res.Add(L); if (res.Count >= keep) break;
            }
            // Finish runs only on the layouts that are returned.
            foreach (var L in res) Finish(poly, obstacles, L, o);
            return res;
        }

        /// <summary>
        /// Returns a parallelogram with a front edge of length P along u and sides along axis. The
        /// side length is D / |cross(u, axis)|, so the stall's depth measured perpendicular to the
        /// front line equals D. Example: at 60 degrees the cross is 0.866, so D = 5 gives sides of
        /// about 5.77.
        /// </summary>
        static List<V2> StallPoly(V2 frontA, V2 u, V2 axis, double P, double D)
        {
            // axis - the stall entry axis (signed; the caller determines + toward the aisle)
            double sa = Math.Abs(V2.Cross(u, axis));
            V2 depth = axis * (D / sa);
            return new List<V2> { frontA, frontA + u * P, frontA + u * P + depth, frontA + depth };
        }

        public static Layout Build(List<V2> poly, IList<Obstacle> obs, AngleSpec sp, double oriDeg, double off, ParkOptions o)
        {
            // Stores the orientation normalized into [0,360).
            var L = new Layout { Spec = sp, OrientDeg = (oriDeg % 360 + 360) % 360, Offset = off };
            double th = oriDeg * Math.PI / 180;
            V2 u = V2.Dir(th), n = u.Perp;
            // Projections of the boundary onto u (along rows) and n (across rows). These bound the
            // row scan and the stall scan.
            double uMin = poly.Min(p => V2.Dot(p, u)), uMax = poly.Max(p => V2.Dot(p, u));
            double nMin = poly.Min(p => V2.Dot(p, n)), nMax = poly.Max(p => V2.Dot(p, n));
            double cos = Math.Cos(sp.Angle * Math.PI / 180), sin = Math.Sin(sp.Angle * Math.PI / 180);
            double pitch = 2 * sp.D + sp.S;
            double extraE = ParkRegs.ColumnExtraE(sp.W, sp.Angle);
            double setback = ParkRegs.ColumnSetbackD(o.Los);
            int row = 0;
            // Each band spans pitch = 2D + S in n. Side-0 stall fronts sit at xS = NStart + D, the
            // aisle runs from xS to xE = xS + S, and side-1 fronts sit at xE. The first band
            // starts one pitch below nMin, plus the offset, so some band reaches the boundary's
            // low edge for every offset.
            for (double NStart = nMin - pitch + off; NStart < nMax; NStart += pitch)
            {
                double xS = NStart + sp.D, xE = xS + sp.S;
                for (int side = 0; side < 2; side++)
                {
                    // Stall axis for the requested angle. It points away from the aisle: toward -n
                    // for side 0 and +n for side 1, so stalls fill the D-deep strips on each side
                    // of the aisle.
                    V2 axisS = side == 0 ? u * cos - n * sin : u * cos + n * sin;
                    // At 90 degrees the axis is set to exactly ±n, because cos(90°) in floating
                    // point is not exactly zero.
                    if (sp.Angle == 90) axisS = side == 0 ? n * -1 : n;
                    double xFront = side == 0 ? xS : xE;
                    V2 into = side == 0 ? n : n * -1;
                    var stalls = new List<Stall>();
                    // Greedy scan along u, starting a little before uMin - P. After a valid stall
                    // the next candidate starts exactly P later, so the stalls abut. After a
                    // rejection it moves on only ScanStep. PlaceAccessible relies on this exact P
                    // spacing to detect adjacent runs.
                    for (double tU = uMin - sp.P - 5; tU < uMax + 5; )
                    {
                        V2 fa = u * tU + n * xFront;
                        var stPts = StallPoly(fa, u, axisS, sp.P, sp.D);
                        // The aisle strip directly in front of the stall, P wide and S deep, must
                        // also fit.
                        var aiPts = AisleFront(fa, u, into, sp.P, sp.S, 0);
                        if (Valid(poly, obs, stPts, aiPts, u, extraE, setback, o.EndClear, fa, into, sp))
                        {
                            // Row encodes band and side as row * 2 + side; Row / 2 recovers the
                            // band.
                            stalls.Add(new Stall { Poly = stPts, FrontMid = fa + u * (sp.P / 2), Axis = axisS, Row = row * 2 + side, U = tU });
                            tU += sp.P;
                        }
                        else tU += o.ScanStep;
                    }
                    L.Stalls.AddRange(stalls);
                }
                // aisle along the full free stretch (the crossing aisle completes the connectivity)
                var ivRow = L.Stalls.Where(s => s.Row / 2 == row).Select(s => s.U).ToList();
                if (ivRow.Count > 0)
                {
                    // The aisle runs from the first stall minus EndClear to the end of the last
                    // stall plus EndClear. Example: stalls at U = 2 and 12, P = 2.5 and EndClear =
                    // 1 give an aisle from 1 to 15.5.
                    double ua0 = ivRow.Min() - o.EndClear, ua1 = ivRow.Max() + sp.P + o.EndClear;
                    var a0 = u * ua0 + n * ((xS + xE) / 2);
                    var a1 = u * ua1 + n * ((xS + xE) / 2);
                    // one slab of the height band that connects all its stalls, cross aisles connect it to the network elsewhere
                    L.Aisles.Add(new AisleSeg { A = a0, B = a1, OneWay = sp.OneWay,
                        Poly = Geom.Rect(u * ua0 + n * xS, u, ua1 - ua0, sp.S), U0 = ua0, U1 = ua1, V0 = xS, V1 = xE });
                    // Accumulates the compactness tie-breaker that Optimize uses when ranking.
                    L.AisleArea += (ua1 - ua0) * sp.S;
                }
                row++;
            }
            return L;
        }

        /// <summary>
        /// Rectangle in front of a stall: length P along u, extended by ext at each end, and S deep
        /// in the into direction.
        /// </summary>
        static List<V2> AisleFront(V2 fa, V2 u, V2 into, double P, double S, double ext) { V2 o = fa - u * ext; return new List<V2> { o, o + u * (P + 2 * ext), o + u * (P + 2 * ext) + into * S, o + into * S }; }

        /// <summary>
        /// Accepts a candidate stall only if all of these hold. The stall and its front aisle strip
        /// lie inside the boundary, and so does the strip extended by endClear when endClear is
        /// positive. Neither the stall nor the strip overlaps any obstacle. Every column also keeps
        /// the clearances e and dcol.
        /// </summary>
        static bool Valid(List<V2> poly, IList<Obstacle> obs, List<V2> stall, List<V2> aisle, V2 u, double e, double dcol, double endClear, V2 fa, V2 into, AngleSpec sp)
        {
            if (!Geom.PolyInside(stall, poly)) return false;
            if (!Geom.PolyInside(aisle, poly)) return false;
            if (endClear > 0 && !Geom.PolyInside(AisleFront(fa, u, into, sp.P, sp.S, endClear), poly)) return false;
            foreach (var obj in obs)
            {
                if (Geom.PolyOverlap(stall, obj.Poly)) return false;
                if (Geom.PolyOverlap(aisle, obj.Poly)) return false;
                if (obj.IsColumn)
                {
                    // The stall widened by e at both ends along u. A column inside this margin
                    // rejects the stall even though the stall itself is clear.
                    var wide = new List<V2> { stall[0] - u * e, stall[1] + u * e, stall[2] + u * e, stall[3] - u * e };
                    if (Geom.PolyOverlap(wide, obj.Poly) && !Geom.PolyOverlap(stall, obj.Poly)) return false;
                    // The aisle strip grown by dcol on both long sides, back into the stall and
                    // further into the aisle. Any column inside it rejects the stall.
                    var z = new List<V2> { aisle[0] - into * dcol, aisle[1] - into * dcol, aisle[2] + into * dcol, aisle[3] + into * dcol };
                    if (Geom.PolyOverlap(z, obj.Poly)) return false;
                }
            }
            return true;
        }

        static void Finish(List<V2> poly, IList<Obstacle> obs, Layout L, ParkOptions o)
        {
            var sp = L.Spec;
            // A negative required count means the table gave only a note. The summary check then
            // writes just that note.
            var acc = ParkTables.AccessibleRequired(L.Count);
            L.AccRequired = acc.acc; L.VanRequired = acc.van; L.AccNote = acc.note;
            // Accessible stalls are placed before numbering, so the new ACC and VAN stalls receive
            // numbers too.
            if (o.PlaceAccessible && acc.acc > 0)
            {
                if (sp.Angle != 90) L.Approvals.Add("חניות נגישות בחניה אלכסונית: מידות ת\"י 1918-2 (רוחב x אורך) הוחלו בניצב לציר התא - לאישור");
                PlaceAccessible(poly, obs, L, o, acc.acc, acc.van);
            }
            // numbering: by row, then ascending along the aisle (U)
            var rows = L.Stalls.OrderBy(s => s.Row).ThenBy(s => s.U).ToList();
            int no = 1; foreach (var s in rows) s.No = no++;
            L.Checks.Add($"רוחב מעבר S={sp.S:0.00} מ' לתא W={sp.W:0.00} - {sp.Src}{(sp.Approve ? " (סתירה בין טבלה 3 לטבלאות 4-6 - נבחר המחמיר, לאישור)" : "")}");
            L.Checks.Add($"עומק תא D={sp.D:0.00} מ'{(sp.Angle == 90 ? " - פרק ד' טבלאות 4-6" : $" (מול רכב D2; מול קיר D1={sp.Dwall:0.00}) - {sp.Src}")}");
            if (sp.Angle != 90) L.Checks.Add("חניה אלכסונית: רמות שירות 2-3 בלבד, מעבר חד-סטרי, S>=3.50 - פרק ד' ס' 8.3 עמ' 29");
            L.Checks.Add($"תוספת e ליד עמוד={ParkRegs.ColumnExtraE(sp.W, sp.Angle):0.00} מ' (ס' 9.1 עמ' 32), מרחק עמוד מהמעבר d={ParkRegs.ColumnSetbackD(o.Los):0.00} מ' (טבלה 8)");
            L.Checks.Add(acc.acc >= 0
                ? $"חניות נגישות: נדרש {acc.acc} (מתוכן לרכב גבוה {acc.van}) - {acc.note}; תוכנן {L.AccCount} (רכב גבוה {L.VanCount}) - " + (L.AccCount >= acc.acc && L.VanCount >= acc.van ? "תקין" : "חסר!")
                : "חניות נגישות: " + acc.note);


            // This approval is added only when neither AutoConnect nor EndClear checked how the
            // aisle ends connect.
            if (!o.AutoConnect && o.EndClear <= 0) L.Approvals.Add("חיבור קצוות המעברים לדרך/מעבר רוחבי לא נבדק אוטומטית - הפעל AutoConnect או בדוק במסלול תנועה");
            if (o.AutoConnect)
            {
                // Connect's note becomes a check when the layout connected and an approval item
                // when it did not.
                if (L.Connected) L.Checks.Add(L.ConnectNote); else L.Approvals.Add(L.ConnectNote);
            }
        }

        /// <summary>
        /// Places need accessible stalls, one per iteration and vans first, for at most 200
        /// iterations. Each stall replaces a run of k adjacent regular stalls in one row with a
        /// single window rectangle: base1 along the layout direction and needW along the stall
        /// axis, anchored at the first stall's front corner. The first search accepts only windows
        /// that touch no other stall and no obstacle, and picks the one nearest the entry point (or
        /// the boundary centroid). If none exists, a fallback lets the window cut other regular
        /// stalls.
        /// </summary>
        static void PlaceAccessible(List<V2> poly, IList<Obstacle> obs, Layout L, ParkOptions o, int need, int van)
        {
            var sp = L.Spec;
            var c0 = o.Entry ?? Geom.Centroid(poly);
            V2 dir = V2.Dir(L.OrientDeg * Math.PI / 180);
            int placed = 0, placedVan = 0;
            for (int iter = 0; iter < 200 && placed < need; iter++)
            {
                bool wantVan = placedVan < van;
                // Window dimensions, larger while vans are still owed. needL is measured along the
                // row and needW along the stall axis.
                double needL = wantVan ? 4.6 : 3.5, needW = wantVan ? 6.0 : 5.0;
                // best window: a run of adjacent regular stalls nearest to the entry
                Stall[] best = null; List<V2> bestPoly = null; double bestD = double.MaxValue; double bestNeed = 0;
                foreach (var grp in L.Stalls.Where(s => s.Kind == "REG").GroupBy(s => s.Row))
                {
                    var rowS = grp.OrderBy(s => s.U).ToList();
                    if (rowS.Count == 0) continue;
                    var ax = rowS[0].Axis;
                    // For an angled row, stretching the run length to needL / |cross(dir, axis)|
                    // makes the width across the axis equal needL. The floor of 0.2 caps the
                    // stretch at five times.
                    double ucos = Math.Max(0.2, Math.Abs(V2.Cross(dir, ax)));
                    double base1 = needL / ucos;
                    // Number of stalls the window consumes. Example: 90 degrees, needL = 3.5 and P
                    // = 2.5 give base1 = 3.5 and k = ceil(1.4) = 2.
                    int k = (int)Math.Ceiling(base1 / sp.P - 1e-9);
                    for (int i = 0; i + k <= rowS.Count; i++)
                    {
                        bool adj = true;
                        // The k stalls count as adjacent only when each U is exactly P after the
                        // previous one, within 1e-6; a gap left by a rejected scan position breaks
                        // the run.
                        for (int q = 1; q < k; q++) if (Math.Abs(rowS[i + q].U - rowS[i + q - 1].U - sp.P) > 1e-6) adj = false;
                        if (!adj) continue;
                        V2 far = rowS[i].Poly[0];
                        var wp = new List<V2> { far, far + dir * base1, far + dir * base1 + ax * needW, far + ax * needW };
                        if (!Geom.PolyInside(wp, poly)) continue;
                        var ix = rowS.Skip(i).Take(k).ToList();
                        // the window must not touch any stall outside it
                        if (L.Stalls.Except(ix).Any(s => Geom.PolyOverlap(s.Poly, wp))) continue;
                        if (obs.Any(ob => Geom.PolyOverlap(ob.Poly, wp))) continue;
                        double dd = (Geom.Centroid(wp) - c0).Len;
                        if (dd < bestD) { bestD = dd; best = ix.ToArray(); bestPoly = wp; bestNeed = base1; }
                    }
                }
                // Fallback: the window that cuts the fewest other regular stalls
                List<Stall> fully = null;
                // Fallback search. Windows may overlap other regular stalls, but never ACC or VAN
                // stalls or aisle polygons. The fewest cut stalls wins, and distance to the entry
                // breaks ties.
                if (best == null)
                {
                    int bestCost = int.MaxValue;
                    foreach (var grp in L.Stalls.Where(s => s.Kind == "REG").GroupBy(s => s.Row))
                    {
                        var rowS = grp.OrderBy(s => s.U).ToList();
                        if (rowS.Count == 0) continue;
                        var ax = rowS[0].Axis;
                        double ucos = Math.Max(0.2, Math.Abs(V2.Cross(dir, ax)));
                        double base1 = needL / ucos;
                        int k = (int)Math.Ceiling(base1 / sp.P - 1e-9);
                        for (int i = 0; i + k <= rowS.Count; i++)
                        {
                            bool adj = true;
                            for (int q = 1; q < k; q++) if (Math.Abs(rowS[i + q].U - rowS[i + q - 1].U - sp.P) > 1e-6) adj = false;
                            if (!adj) continue;
                            V2 far = rowS[i].Poly[0];
                            var wp = new List<V2> { far, far + dir * base1, far + dir * base1 + ax * needW, far + ax * needW };
                            if (!Geom.PolyInside(wp, poly)) continue;
                            if (obs.Any(ob => Geom.PolyOverlap(ob.Poly, wp))) continue;
                            var ix = rowS.Skip(i).Take(k).ToList();
                            var cut = L.Stalls.Except(ix).Where(s => Geom.PolyOverlap(s.Poly, wp)).ToList();
                            if (cut.Any(s => s.Kind != "REG")) continue;
                            if (L.Aisles.Any(a => Geom.PolyOverlap(a.Poly, wp))) continue;
                            double dd = (Geom.Centroid(wp) - c0).Len;
                            if (cut.Count < bestCost || (cut.Count == bestCost && dd < bestD))
                            { bestCost = cut.Count; bestD = dd; best = ix.ToArray(); bestPoly = wp; bestNeed = base1; fully = cut; }
                        }
                    }
                }
                // When no window exists, one approval note is added and placement stops. Stalls
                // still owed are left unplaced.
                if (best == null) { L.Approvals.Add($"לא נמצא מקום ל{(wantVan ? "חניה נגישה לרכב גבוה" : "חניה נגישה")} - נדרש תיקון ידני"); break; }
                int row = best[0].Row; double u1 = best[0].U; double taken = sp.P * best.Length;
                var ax2 = best[0].Axis;
                // Removes the replaced run and, in the fallback case, the regular stalls the
                // window cut.
                foreach (var w in best) L.Stalls.Remove(w);
                if (fully != null) foreach (var fill in fully) L.Stalls.Remove(fill);
                // The accessible stall keeps the row and the first stall's U, so Finish numbers it
                // in sequence with its row.
                L.Stalls.Add(new Stall { Poly = bestPoly, Axis = ax2, Row = row, U = u1, Kind = wantVan ? "VAN" : "ACC", FrontMid = best[0].Poly[0] + dir * (bestNeed / 2) });
                // remainder of the window - free parking
                int rem = (int)Math.Floor((taken - bestNeed) / sp.P + 1e-9);
                for (int k = 0; k < rem; k++)
                {
                    V2 fa = best[0].Poly[0] + dir * (bestNeed + k * sp.P);
                    L.Stalls.Add(new Stall { Poly = StallPoly(fa, dir, ax2, sp.P, sp.D), Axis = ax2, Row = row, U = u1 + bestNeed + k * sp.P, FrontMid = fa + dir * (sp.P / 2) });
                }
                // Vans are placed first, because wantVan stays true until placedVan reaches van.
                placed++; if (wantVan) placedVan++;
            }
        }

        // ============================================================
        // Cross-connection: at a candidate position along the aisles, perpendicular segments
        // link adjacent aisles (extending an aisle where needed); stalls under them are removed.
        // Candidates are ranked by the number of separate aisle groups, then by the number of
        // stalls cut. One-way layouts use two crossings (a loop).
        // The crossing aisle width = S of the row.
        // ============================================================

        static CrossEval EvalCross(List<V2> poly, IList<Obstacle> obs, List<AisleSeg> ai, V2 u, V2 n, double c, double Sc)
        {
            // A piece counts as free when it lies inside the boundary and overlaps no obstacle.
            bool Free(List<V2> s) => Geom.PolyInside(s, poly) && !obs.Any(ob => Geom.PolyOverlap(ob.Poly, s));
            var e = new CrossEval { C = c };
            // Tests each pair of neighbouring aisles in V0 order at crossing position c.
            for (int k = 0; k + 1 < ai.Count; k++)
            {
                // two parallel aisles: a linking segment between their center lines
                var a = ai[k]; var b2 = ai[k + 1];
                double mid1 = (a.V0 + a.V1) / 2, mid2 = (b2.V0 + b2.V1) / 2;
                // Link rectangle Sc wide along u, spanning n between the two aisle centre lines.
                var links = Geom.Rect(u * c + n * Math.Min(mid1, mid2), u, Sc, Math.Abs(mid2 - mid1));
                // The rectangle is shrunk inward by 0.01 on every side before testing, so edges
                // that only touch the boundary or an obstacle do not fail it.
                if (!Free(new List<V2> { links[0] + u * 0.01 + n * 0.01, links[1] - u * 0.01 + n * 0.01, links[2] - u * 0.01 - n * 0.01, links[3] + u * 0.01 - n * 0.01 })) continue;
                var pol = new List<List<V2>> { links };
                bool ok = true;
                foreach (var ae in new[] { a, b2 })
                {
                    // Each linked aisle must cover the span c to c + Sc. Otherwise an extension
                    // covering the union is built, and it must be free too. A blocked extension
                    // cancels this link only, and the other pairs are still tried.
                    double u0 = Math.Min(ae.U0, c), u1 = Math.Max(ae.U1, c + Sc);
                    if (u0 < ae.U0 - 1e-6 || u1 > ae.U1 + 1e-6)
                    {
                        var ext = Geom.Rect(u * u0 + n * ae.V0, u, u1 - u0, ae.V1 - ae.V0);
                        if (!Free(new List<V2> { ext[0] + u * 0.01 + n * 0.01, ext[1] - u * 0.01 + n * 0.01, ext[2] - u * 0.01 - n * 0.01, ext[3] + u * 0.01 - n * 0.01 })) { ok = false; break; }
                        pol.Add(ext);
                    }
                }
                if (ok) { e.Links.Add(k); e.Polys.AddRange(pol); }
            }
            return e;
        }

        /// <summary>
        /// Counts connected groups among nA aisles, where each link k joins aisles k and k + 1. It
        /// uses union-find with path compression. Example: nA = 3 and links {0} give groups {0,1}
        /// and {2}, so 2.
        /// </summary>
        static int Components(int nA, IEnumerable<int> links)
        {
            var p = Enumerable.Range(0, nA).ToArray();
            Func<int, int> f = null; f = x => p[x] == x ? x : p[x] = f(p[x]);
            foreach (int k in links) p[f(k)] = f(k + 1);
            return Enumerable.Range(0, nA).Select(f).Distinct().Count();
        }

        /// <summary>
        /// Adds cross aisles so the parallel aisles form one connected network, and removes every
        /// stall under the new aisles. Two-way layouts try one crossing first and fall back to a
        /// pair when one crossing leaves more than one group. One-way layouts always use a pair so
        /// traffic can loop. It sets Connected, Components and ConnectNote.
        /// </summary>
        public static void Connect(List<V2> poly, IList<Obstacle> obs, Layout L, ParkOptions o)
        {
            var sp = L.Spec;
            // Cost of a choice: the number of stalls overlapped by any of its polygons, meaning
            // the stalls that would be lost.
            int Conn(IEnumerable<List<V2>> polys)
            {
                var pl = polys.ToList();
                return L.Stalls.Count(s => pl.Any(q => Geom.PolyOverlap(q, s.Poly)));
            }
            double th = L.OrientDeg * Math.PI / 180;
            var u = V2.Dir(th); var n = u.Perp;
            // Only row aisles take part, sorted by V0, so neighbouring indices are neighbouring
            // bands as EvalCross assumes.
            var ai = L.Aisles.Where(a => !a.Cross).OrderBy(a => a.V0).ToList();
            if (ai.Count == 0) { L.Connected = false; L.Components = 0; L.ConnectNote = "אין מעברים"; return; }
            if (ai.Count == 1 && !sp.OneWay) { L.Connected = true; L.Components = 1; L.ConnectNote = "מעבר יחיד דו-סטרי - קישוריות תקינה (חיבור לכניסה לבדיקה במסלול תנועה)"; return; }
            double S = sp.S;
            double uMin = poly.Min(p => V2.Dot(p, u)), uMax = poly.Max(p => V2.Dot(p, u));
            var cand = new List<CrossEval>();
            // Candidate crossing starts step by CrossStep over the boundary's u extent while an
            // S-wide crossing still fits. Positions that link no pair are dropped.
            for (double c = uMin; c <= uMax - S; c += o.CrossStep)
            {
                var e = EvalCross(poly, obs, ai, u, n, c, S);
                if (e.Links.Count > 0) cand.Add(e);
            }
            int maxSeg = sp.OneWay ? 2 : 1;
            List<CrossEval> pick = null; int best = int.MaxValue; int bestLen = int.MaxValue;
            if (maxSeg == 1) // one single crossing
                foreach (var e in cand)
                {
                    int n1 = Components(ai.Count, e.Links);
                    if (n1 > best) continue;
                    int len = Conn(e.Polys); // fewest aisle groups first, then fewest stalls cut
                    // Fewer aisle groups wins. Among equal group counts, fewer lost stalls wins.
                    if (n1 < best || len < bestLen) { pick = new List<CrossEval> { e }; best = n1; bestLen = len; }
                }
            if (maxSeg == 2 || best > 1)
            {
                // two crossings: always for a one-way layout (loop), otherwise as a fallback
                var cs = cand.OrderBy(e => Components(ai.Count, e.Links)).ThenBy(e => Conn(e.Polys)).Take(40).ToList();
                for (int i2 = 0; i2 < cs.Count; i2++)
                    for (int j = i2 + 1; j < cs.Count; j++)
                    {
                        var e1 = cs[i2]; var e2 = cs[j];
                        // The two crossings must start at least 2S apart.
                        if (Math.Abs(e1.C - e2.C) < 2 * S) continue;
                        int n2 = Components(ai.Count, e1.Links.Concat(e2.Links));
                        // For one-way layouts, a pair is penalised by 100 unless both crossings
                        // link every neighbouring pair, so full loops win. A penalised pair can
                        // still be chosen if nothing better exists.
                        if (maxSeg == 2 && (e1.Links.Count < ai.Count - 1 || e2.Links.Count < ai.Count - 1)) n2 += 100;
                        if (n2 > best) continue;
                        int len = Conn(e1.Polys.Concat(e2.Polys));
                        if (n2 < best || len < bestLen) { pick = new List<CrossEval> { e1, e2 }; best = n2; bestLen = len; }
                    }
            }
            if (pick == null)
            {
                L.Connected = false; L.Components = ai.Count;
                L.ConnectNote = $"לא נמצא מעבר רוחבי שמחבר את {ai.Count} המעברים - נדרש תכנון ידני של הקישוריות";
                return;
            }
            // stalls under the crossing aisles are removed
            var all = pick.SelectMany(b => b.Polys).ToList();
            int before = L.Stalls.Count;
            // Every stall overlapping any chosen link or extension is removed.
            L.Stalls.RemoveAll(s => all.Any(q => Geom.PolyOverlap(q, s.Poly)));
            // aisles
            foreach (var pe in pick)
            {
                // The first polygon of each choice gets a centre line spanning all aisles from the
                // lowest V0 to the highest V1. Extensions are added as polygon-only cross aisles.
                L.Aisles.Add(new AisleSeg { Cross = true, OneWay = sp.OneWay, Poly = pe.Polys.First(),
                    A = u * (pe.C + S / 2) + n * ai.Min(a => a.V0), B = u * (pe.C + S / 2) + n * ai.Max(a => a.V1), U0 = pe.C, U1 = pe.C + S });
                foreach (var ep in pe.Polys.Skip(1)) L.Aisles.Add(new AisleSeg { Cross = true, OneWay = sp.OneWay, Poly = ep });
            }
            // The penalty is stripped for the stored count, but Connected needs best == 1. A
            // penalised pick therefore always reports as not connected.
            L.Components = best >= 100 ? best - 100 : best;
            L.Connected = best == 1;
            string segs = pick.Count == 2 ? "2 מעברים רוחביים (לולאה)" : "מעבר רוחבי";
            L.ConnectNote = L.Connected
                ? $"קישוריות: {ai.Count} מעברים מחוברים ב{segs} ברוחב {S:0.00} מ' (רוחב = S של השורה - לאישור); בוטלו {before - L.Stalls.Count} תאים"
                : $"קישוריות חלקית: {L.Components} קבוצות מעברים נפרדות אחרי {segs} - נדרש תכנון ידני";
        }
        /// <summary>
        /// Builds the obstacle list for an exit simulation as closed polylines. The boundary is
        /// index 0, the obstacles are 1 to obs.Count, and other stalls follow as parked vehicles.
        /// Validate relies on this order to label collisions. The stall under test and extraIgnore
        /// are left out.
        /// </summary>
        static List<IList<V2>> ObstaclesFor(List<V2> boundary, IList<Obstacle> obs, Layout L, Stall s, Stall extraIgnore = null)
        {
            static IList<V2> pl(IEnumerable<V2> p) => p.Concat(new[] { p.First() }).ToList();
            var list = new List<IList<V2>> { pl(boundary) };
            foreach (var o in obs) list.Add(pl(o.Poly));
            foreach (var x in L.Stalls.Where(x => !ReferenceEquals(x, s) && !ReferenceEquals(x, extraIgnore)))
            {
                // parked vehicle: the stall inset by 0.30 from the sides and the front edge
                var pp = x.Poly; V2 uu = (pp[1] - pp[0]).Unit, vv = (pp[3] - pp[0]).Unit;
                // The parked vehicle is the stall inset 0.3 from both sides and from the front
                // edge. The rear corners are inset only from the sides.
                var v = new List<V2> { pp[0] + uu * 0.3 + vv * 0.3, pp[1] - uu * 0.3 + vv * 0.3, pp[2] - uu * 0.3, pp[3] + uu * 0.3 };
                list.Add(pl(v));
            }
            return list;
        }

        /// <summary>
        /// Simulates reversing out of stall s and returns the tried path with the fewest real
        /// collisions. The first such path wins ties. The start lies on the stall axis at 0.25 +
        /// front overhang + wheelbase in front of the rear edge midpoint. For widening tests it
        /// moves by shift along u.
        /// </summary>
        static (SweptResult best, List<Collision> col) ExitSim(Stall s, Vehicle veh, List<IList<V2>> obstacles, double shift = 0, V2 u = default)
        {
            var rear = Geom.Centroid(new[] { s.Poly[2], s.Poly[3] });
            var front = s.FrontMid;
            var axS = (front - rear).Unit;
            var start = rear + axS * (0.25 + veh.FrontOverhang + veh.Wheelbase) + u * shift;
            SweptResult best = null; List<Collision> bestCol = null;
            // Reverse out: straight back past the stall front, a quarter arc to either side, then straight
            double needD = V2.Dot((front + u * shift) - start, axS) + 0.3;
            // Tries both turn directions, four adjustments of the straight length and three arc
            // radii: 24 paths at most.
            foreach (double fwd in new[] { 1.0, -1.0 })
                foreach (double dely in new[] { 0.0, -0.6, -1.2, 0.8 })
                    foreach (double lead in new[] { 1.05, 1.3, 1.6 })
                    {
                        // arc radius as a multiple of the minimum turning radius
                        double rr = lead * veh.Wheelbase / Math.Tan(veh.MaxSteerRad);
                        // Once a collision-free path is found, each remaining inner loop stops at
                        // once, so no further paths are simulated.
                        if (best != null && bestCol.Count == 0) break;
                        var pb = new SweptEngine.PathBuilder(start, Math.Atan2(axS.Y, axS.X));
                        pb.Straight(Math.Max(0.1, needD + dely), 0.1).Arc(rr, fwd * Math.PI / 2, 0.1).Straight(4, 0.1);
                        var r = SweptEngine.Run(veh, pb.Pts, new SweptOptions { Ds = 0.05, SnapshotEvery = 100, Reverse = true, IgnoreRateLimit = true }, obstacles);
                        // Clearance-only hits are ignored when comparing paths.
                        var real = r.Collisions.Where(c => !c.ClearanceOnly).ToList();
                        if (best == null || real.Count < bestCol.Count) { best = r; bestCol = real; }
                    }
            return (best, bestCol);
        }

        /// <summary>
        /// Checks a sample of stalls for a one-move reverse exit. The sample holds the first and
        /// last regular stall of each row plus the stall nearest each column, deduplicated and
        /// capped at maxStalls. A non-null only list replaces the sample entirely. When tryFix is
        /// set, failed stalls retry with the start shifted 0.25 to 1.0 along u, smallest first and
        /// +1 before -1. The first collision-free shift is recorded as the proposed widening.
        /// </summary>
        public static List<StallCheck> Validate(List<V2> boundary, IList<Obstacle> obs, Layout L, Vehicle veh, int maxStalls = 12, bool tryFix = true, IList<Stall> only = null)
        {
            var res = new List<StallCheck>();
            var sample = new List<Stall>();
            foreach (var grp in L.Stalls.Where(s => s.Kind == "REG").GroupBy(s => s.Row))
            { var s = grp.OrderBy(s => s.U).ToList(); sample.Add(s.First()); sample.Add(s.Last()); }
            foreach (var c in obs.Where(x => x.IsColumn))
                // one stall next to each column
            { var cc = Geom.Centroid(c.Poly); var near = L.Stalls.OrderBy(x => (Geom.Centroid(x.Poly) - cc).Len).FirstOrDefault(); if (near != null) sample.Add(near); }
            sample = sample.Distinct().Take(maxStalls).ToList();
            if (only != null) sample = only.ToList();
            foreach (var s in sample)
            {
                V2 u = (s.Poly[1] - s.Poly[0]).Unit;
                var obstacles = ObstaclesFor(boundary, obs, L, s);
                var ex = ExitSim(s, veh, obstacles);
                var res0 = ex.best; var col = ex.col;
                var st = new StallCheck { No = s.No, Ok = col.Count == 0, Res = res0,
                    Why = col.Count == 0 ? "יציאה לאחור במהלך אחד - תקין" : $"מגע ב-{col.Count} מכשולים (s={col[0].S:0.0} מ'; {string.Join(",", col.Select(h => h.ObstacleIndex == 0 ? "גבול" : h.ObstacleIndex <= obs.Count ? "עמוד/מכשול" : "רכב חונה").Distinct())})" };
                if (!st.Ok && tryFix)
                {
                    foreach (double extra in new[] { 0.25, 0.5, 0.75, 1.0 })
                    {
                        foreach (int side in new[] { +1, -1 })
                        {
                            // The obstacle list is unchanged; only the start point moves, which
                            // stands for the stall being wider on that side.
                            var ex2 = ExitSim(s, veh, obstacles, side * extra, u);
                            var res2 = ex2.best;
                            if (ex2.col.Count == 0) { st.FixWiden = extra; st.FixSide = side; st.Res = res2; break; }
                        }
                        if (st.FixWiden > 0) break;
                    }
                    // Both outcomes write a Fix text. ApplyFixes logs it unchanged only when
                    // FixWiden stayed 0.
                    st.Fix = st.FixWiden > 0 ? $"הרחבת התא ב-{st.FixWiden:0.00} מ' לצד {(st.FixSide > 0 ? "+" : "-")}u מאפשרת יציאה במהלך אחד" : "יציאה בשני מהלכים (סימון 2M) - אין פתרון בהרחבה עד 1.00 מ'";
                }
                res.Add(st);
            }
            return res;
        }

        // Widening a stall by shifting the rest of its row on the widening side.
        // A shift that leaves the boundary or collides with obstacles or other stalls is rejected.
        static bool TryShiftRow(List<V2> boundary, IList<Obstacle> obs, Layout L, Stall s, V2 shift, int side)
        {
            // Stalls of the same row that lie beyond s on the widening side: greater U for side
            // +1, smaller U for side -1. With none, the method returns false and the caller tries
            // its next option.
            var row = L.Stalls.Where(x => x.Row == s.Row && !ReferenceEquals(x, s) && (side > 0 ? x.U > s.U : x.U < s.U)).ToList();
            if (row.Count == 0) return false;
            var u2 = shift.Unit;
            // columns keep the extra clearance e beside the shifted stalls
            double ext = ParkRegs.ColumnExtraE(L.Spec.W, L.Spec.Angle);
            // Every shifted polygon is tested before any stall is changed, so a single failure
            // leaves the whole row untouched.
            var newPolys = row.Select(x => x.Poly.Select(p => p + shift).ToList()).ToList();
            var others = L.Stalls.Where(x => !ReferenceEquals(x, s) && !row.Contains(x)).ToList();
            foreach (var p in newPolys)
            {
                if (!Geom.PolyInside(p, boundary)) return false;
                // Columns must stay e clear of each shifted stall's sides, as in Build.
                var wide = new List<V2> { p[0] - u2 * ext, p[1] + u2 * ext, p[2] + u2 * ext, p[3] - u2 * ext };
                if (obs.Any(o => Geom.PolyOverlap(o.Poly, p) || o.IsColumn && Geom.PolyOverlap(o.Poly, wide))) return false;
                // shrunk slightly so that touching edges do not count as overlap
                var clear = new List<V2> { p[0] + (p[2] - p[0]) * 0.01, p[1] + (p[3] - p[1]) * 0.01, p[2] + (p[0] - p[2]) * 0.01, p[3] + (p[1] - p[3]) * 0.01 };
                if (others.Any(x => Geom.PolyOverlap(x.Poly, clear))) return false;
            }
            for (int i = 0; i < row.Count; i++)
            {
                row[i].Poly = newPolys[i];
                row[i].FrontMid = row[i].FrontMid + shift;
                // shift is parallel to u2, so the dot product is the shift length. Multiplying by
                // side moves U forward for +1 and backward for -1.
                row[i].U += V2.Dot(shift, u2) * side;
            }
            return true;
        }

        /// <summary>
        /// For each failed check, in order: marks the stall two-move when no widening was found.
        /// Otherwise it widens the stall if the added strip is free. Failing that, it shifts the
        /// rest of the row. If dropNeighbour is set and exactly one stall blocks the strip, it
        /// removes that stall. If none of these works, the stall is marked two-move. Stalls are
        /// found by No, so the layout must be numbered first.
        /// </summary>
        public static List<string> ApplyFixes(List<V2> boundary, IList<Obstacle> obs, Layout L, List<StallCheck> checks, bool dropNeighbour = false)
        {
            var log = new List<string>();
            foreach (var c in checks.Where(x => !x.Ok))
            {
                // Checks whose number no longer matches a stall are skipped.
                var s = L.Stalls.FirstOrDefault(x => x.No == c.No); if (s == null) continue;
                V2 u = (s.Poly[1] - s.Poly[0]).Unit;
                if (c.FixWiden <= 0) { s.TwoMove = true; s.Note = "2M"; log.Add($"#{c.No}: {c.Fix}"); continue; }
                var p0 = s.Poly;
                var shift = u * (c.FixSide * c.FixWiden);
                // p1 is the widened stall: side +1 moves the corners at index 1 and 2 by the
                // shift, and side -1 moves those at 0 and 3 (the shift then points toward -u). add
                // is the strip gained between the old and new edge.
                var p1 = (c.FixSide <= 0 ? new List<V2> { p0[0] + shift, p0[1], p0[2], p0[3] + shift } : new List<V2> { p0[0], p0[1] + shift, p0[2] + shift, p0[3] });
                var add = (c.FixSide <= 0 ? new List<V2> { p1[0], p0[0], p0[3], p1[3] } : new List<V2> { p0[1], p1[1], p1[2], p0[2] });
                // The strip is shrunk 1% toward its diagonals so shared edges with neighbours do
                // not count as overlap.
                var addS = new List<V2> { add[0] + (add[2] - add[0]) * 0.01, add[1] + (add[3] - add[1]) * 0.01, add[2] + (add[0] - add[2]) * 0.01, add[3] + (add[1] - add[3]) * 0.01 };
                bool ok = Geom.PolyInside(p1, boundary) && !obs.Any(o => Geom.PolyOverlap(o.Poly, addS));
                var neigh = L.Stalls.Where(x => !ReferenceEquals(x, s) && Geom.PolyOverlap(x.Poly, addS)).ToList();
                if (ok && neigh.Count == 0)
                {
                    // FrontMid moves by half the shift so it stays at the middle of the wider
                    // front edge.
                    s.Poly = p1; s.FrontMid = s.FrontMid + shift * 0.5; s.Note = $"+{c.FixWiden:0.00}"; c.Applied = true;
                    log.Add($"#{c.No}: הורחב ב-{c.FixWiden:0.00} מ' (יציאה במהלך אחד)");
                }
                else if (ok && TryShiftRow(boundary, obs, L, s, shift, c.FixSide))
                {
                    // the rest of the row was shifted to make room, no stall is lost
                    s.Poly = p1; s.FrontMid = s.FrontMid + shift * 0.5; s.Note = $"+{c.FixWiden:0.00}"; c.Applied = true;
                    log.Add($"#{c.No}: הורחב ב-{c.FixWiden:0.00} מ' בהזזת יתרת השורה (ללא אובדן תאים)");
                }
                else if (ok && dropNeighbour && neigh.Count == 1)
                {
                    // last resort: the single neighbouring stall is given up for the widening
                    L.Stalls.Remove(neigh[0]);
                    s.Poly = p1; s.FrontMid = s.FrontMid + shift * 0.5; s.Note = $"+{c.FixWiden:0.00}"; c.Applied = true;
                    log.Add($"#{c.No}: הורחב ב-{c.FixWiden:0.00} מ' על חשבון תא #{neigh[0].No}");
                }
                else
                {
                    s.TwoMove = true; s.Note = "2M";
                    log.Add($"#{c.No}: הרחבה נדרשת {c.FixWiden:0.00} מ' אינה פנויה ({(neigh.Count>0 ? $"תא שכן #{neigh[0].No} - אפשר לוותר עליו" : "גבול/מכשול")}) - סומן 2M");
                }
            }
            // All log entries go into one approval line; nothing is added when no check failed.
            if (log.Count > 0) L.Approvals.Add("בדיקת יציאה (מסלול תנועה): " + string.Join("; ", log));
            return log;
        }
    }
}
