namespace SelteRio.V3
{
    /// <summary>
    /// Locked accessibility dimensions (SOP v3.2 section 7, signed-off values). Referenced by
    /// the drawn marking, the green room verdict and the BOQ-out #34154 hatching so the three
    /// never disagree. Open items (hatch direction,TR block, fill ACI/paint ref) are recorded
    /// in the SOP and not invented here.
    /// </summary>
    public static class AccSpec
    {
        /// <summary>
        /// Index into the AutoCAD colour table for the marking fill.
        /// </summary>
        public const int    FillAci   = 172;
        public const string FillPaintRef = "כחול מק\"ט 448047";
        public const double LineW     = 0.10;     // stripe outline / hatch weight
        public const double SymbolW   = 1.22;     // drawn symbol bounding box
        public const double SymbolH   = 1.62;
        /// <summary>
        /// Smallest symbol size accepted on site, about half the drawn 1.22 by 1.62 box.
        /// </summary>
        public const double SymbolMinW = 0.60;    // field-check minima
        public const double SymbolMinH = 0.70;
        public const double SymbolCx  = 0.2625;   // SVG symbol centre
        public const double SymbolCy  = 0.4648;
        /// <summary>
        /// The drawn marking, the room verdict and the BOQ hatching all read these values, so a
        /// change here moves all three together.
        /// </summary>
        public const double HatchAngleDeg = 45.0; // direction still under procurement (SOP)
        public const double HatchSpacing  = 0.50;
        public const double HatchStripeW  = 0.10;
        /// <summary>
        /// Clipped hatch segments shorter than this are not drawn. At 0.50 spacing, this drops
        /// slivers under 0.15.
        /// </summary>
        public const double HatchMinSeg   = 0.15; // shorter clipped segments dropped
        public const double SignSize      = 0.50;
        public const double SignFromCurb  = 0.30;
        public const double TextH         = 0.30;
        public const string TxtVan        = "רכב גבוה";
        public const string TxtAisle      = "אין חניה";
    }
}
