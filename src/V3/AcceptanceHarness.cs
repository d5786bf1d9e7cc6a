/*
 * Builds fixed sample quantity items and feeds altered copies into the SopQc checks to confirm
 * that each rule fires. Every fixture method returns a new CalcItem, so RunInjectedFaults can
 * change one copy without affecting another. The drawing-based fixtures run SegmentIds.Ensure on
 * their lines before setting the source fields. The daily and waste items carry no lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRio.V3 {
    /// <summary>Acceptance fixtures and injected-fault checks.</summary>
    public static class AcceptanceHarness {
        public static CalcItem LengthItem() {
            // Two open segments of 40 and 60 add up to 100, which equals ContractQty.
            var it = new CalcItem { Code = "01.010.1000", Desc = "Curb length", Unit = "מ'", Kind = QtyKind.Length, ContractQty = 100.0 };
            it.Lines.Add(new CalcLine { No = 1, Mark = "", Measure = 40, Factor = 1, Qty = 40, Handle = "H1", Formula = "40×1=40", Geo = new List<V2> { new V2(0,0), new V2(40,0) }, Closed = false });
            it.Lines.Add(new CalcLine { No = 2, Mark = "", Measure = 60, Factor = 1, Qty = 60, Handle = "H2", Formula = "60×1=60", Geo = new List<V2> { new V2(40,0), new V2(100,0) }, Closed = false });
            SegmentIds.Ensure(it.Lines); it.Source = "DWG acceptance.dwg"; it.BasedOn = "DWG acceptance.dwg";
            return it;
        }

        public static CalcItem AreaWithHole() {
            var it = new CalcItem { Code = "02.020.2000", Desc = "Paving area with hole", Unit = "מ\"ר", Kind = QtyKind.Area, ContractQty = 90.0, Deduct = 10.0 };
            it.Lines.Add(new CalcLine { No = 1, Mark = "", Measure = 100, Factor = 1, Qty = 100, Handle = "H3", Formula = "100-10=90", Closed = true, Geo = new List<V2> { new V2(0,0), new V2(10,0), new V2(10,10), new V2(0,10), new V2(0,0) } });
            SegmentIds.Ensure(it.Lines); it.Source = "DWG acceptance.dwg"; it.BasedOn = "DWG acceptance.dwg";
            return it;
        }

        public static CalcItem VolumeItem() {
            var it = new CalcItem { Code = "01.020.5000", Desc = "Excavation volume", Unit = "מ\"ק", Kind = QtyKind.Volume, ContractQty = 48.0, Thickness = 0.30 };
            // Qty 51 is the 170 length times Thickness 0.30, against a ContractQty of 48. Because
            // Thickness is above zero, CollectGaps does not add the volume-factor gap.
            it.Lines.Add(new CalcLine { No = 1, Mark = "", Measure = 170, Factor = 1, Qty = 51, Handle = "H4", Formula = "170×0.3=51", Closed = false, Geo = new List<V2> { new V2(0,0), new V2(170,0) } });
            SegmentIds.Ensure(it.Lines); it.Source = "DWG acceptance.dwg"; it.BasedOn = "DWG acceptance.dwg";
            return it;
        }

        public static CalcItem DailyItem() =>
            new CalcItem { Code = "99.010.0001", Desc = "Daily labour", Unit = "שעה", Kind = QtyKind.Count, ContractQty = 8, Source = "timesheet", BasedOn = "timesheet" };

        public static CalcItem WasteItem() =>
            new CalcItem { Code = "99.020.0001", Desc = "Waste disposal", Unit = "מ\"ק", Kind = QtyKind.Volume, ContractQty = 12, Source = "certificate C-1", BasedOn = "certificate C-1" };

        /// <summary>Injected faults set (should all produce ERROR findings).</summary>
        public static List<QcFinding> RunInjectedFaults() {
            var found = new List<QcFinding>();
            var a = LengthItem(); var b = AreaWithHole();
            // Handle H1 now appears under two different item codes, which makes CheckDuplicates
            // report BOQ.DUP. The same handle repeated within one code would pass.
            b.Lines[0].Handle = a.Lines[0].Handle; // duplicate handle
            found.AddRange(SopQc.CheckDuplicates(new[] { a, b }));

            var v = VolumeItem(); v.Unit = "טון"; // volume vs ton mismatch
            // The contract unit normalizes to m3 and the altered unit to ton, so this gives one
            // UNIT.MISMATCH.
            found.AddRange(SopQc.CheckUnits(v, "מ\"ק"));

            // Clearing both source fields and the contract quantity gives two SRC.MISSING
            // findings. The line still has a nonzero measure and a formula, so no segment gaps are
            // added.
            var noSrc = VolumeItem(); noSrc.Source = ""; noSrc.BasedOn = ""; noSrc.ContractQty = null;
            found.AddRange(SopQc.CheckMissingSource(noSrc));

            var open = AreaWithHole(); open.Lines[0].Closed = false; // area with hole open
            // The five-vertex ring meets the three-vertex threshold, so clearing Closed gives one
            // AREA.OPEN.
            found.AddRange(SopQc.CheckAreaHole(open));
            return found;
        }
    }
}
