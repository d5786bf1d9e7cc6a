using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRio.V3 {
    // ===== Swept-path computation ========================================================
    public class SweptOptions {
        /// <summary>
        /// Smaller steps give a finer trace and more SweptStep entries per metre.
        /// </summary>
        public double Ds = 0.05;          // advance step along the path (m)
        public double SnapshotEvery = 5;  // m between silhouette snapshots
        public bool Reverse;              // back the truck up
        /// <summary>
        /// Any value above zero makes collision hits record ClearanceOnly when the gap is under
        /// this distance.
        /// </summary>
        public double Clearance;          // 0: outer contour; >0: required clearance (m)
        public double StanleyK = 2.5;     // path-following gain
        public double Cell = 0.05;        // collision-grid resolution (m)
        public double Lookahead;          // look-ahead distance (m)
        public bool IgnoreRateLimit;      // disable the steering-rate limit (debug)
    }

    public class SweptStep {
        public double S;       // arc length along the plan (m)
        public V2 Rear;        // rear reference point
        public double Th;      // body heading (rad)
        public double Delta;   // front hinge angle (rad, + = left)
        public V2 Front;       // front hinge position
        /// <summary>
        /// Equals Front on a non-articulated vehicle, so code using it needs no special case.
        /// </summary>
        public V2 King;        // king pin (tractor only; = Front otherwise)
        public V2 TAxle;       // tractor rear-axle centre
        /// <summary>
        /// Stays 0 on a single vehicle, which is why MaxArticDeg is reported only for articulated
        /// ones.
        /// </summary>
        public double Phi;     // actual articulation angle (0 = single vehicle)
        public double PathErr; // lateral deviation of the tractor axle from the plan (m)
    }

    public class Collision {
        public int Step;
        public double S;
        public V2 At;
        /// <summary>
        /// Kept apart from real contacts. Summary counts the two kinds separately.
        /// </summary>
        public bool ClearanceOnly; // separated by less than the requested clearance
        public int ObstacleIndex;  // index into the obstacle list
    }

    public class SweptResult {
        public Vehicle Veh;
        public SweptOptions Opt;
        public List<SweptStep> Steps = new List<SweptStep>();
        public Dictionary<string, List<V2>> Tracks = new Dictionary<string, List<V2>>();
        public List<List<V2>> Snapshots = new List<List<V2>>(); // ghost outlines
        public List<List<V2>> Envelope = new List<List<V2>>(); // outer boundary
        public List<List<V2>> ClearanceEnvelope = new List<List<V2>>();
        public List<Collision> Collisions = new List<Collision>();
        public double MaxSteerDeg;    // max |commanded front hinge angle|
        public double MaxPathErr;      // worst lateral deviation of the tractor axle from the plan
        /// <summary>
        /// Counted in steps. Summary converts it to distance with Ds, for example 40 steps x 0.05 =
        /// 2.0 m.
        /// </summary>
        public int StepsAtLock;        // steps at steering lock
        public double MaxArticDeg;     // max |articulation angle| (0 = single vehicle)
        public string Summary() {
            // Needs Veh, Opt and at least one step, because Last() and the property reads run
            // unconditionally.
            return $"{Veh.Code}: steps={Steps.Count} len={Steps.Last().S:0.00} m, max steer={MaxSteerDeg:0.0}° (lock {Veh.MaxSteerDeg:0.0}°), at lock {StepsAtLock * Opt.Ds:0.0} m, max path dev={MaxPathErr:0.000} m" +
                (Veh.Articulated ? $", max articulation={MaxArticDeg:0.0}°" : "") +
                $", collisions={Collisions.Count(c=>!c.ClearanceOnly)}, clearance hits={Collisions.Count(c=>c.ClearanceOnly)}";
        }
    }
}
