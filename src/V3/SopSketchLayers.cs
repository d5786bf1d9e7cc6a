namespace SelteRio.V3
{
    /// <summary>
    /// Layer model for the SOP auto-sketch (Part 10.7). The sketch is a separate drawing that
    /// embeds the TR detail block; these names keep the separation explicit so nothing the
    /// sketch adds is ever mistaken for split-sheet CAD content. Colors are placeholders — the
    /// real palette is confirmed by the team before go-live, as the SOP already says.
    /// </summary>
    public static class SopSketchLayers
    {
        /// <summary>
        /// Every sketch layer uses the HR3_SOP_ prefix, so sketch content can be selected or purged
        /// by name without touching the split-sheet layers.
        /// </summary>
        public const string Axis    = "HR3_SOP_AXIS";     // axis line — dashdot
        public const string Design  = "HR3_SOP_DESIGN";   // design axis — dashed
        public const string Survey  = "HR3_SOP_SURVEY";   // survey reference
        public const string Element = "HR3_SOP_ELEMENT";  // generated element (stripes...)
        public const string Dim     = "HR3_SOP_DIM";      // chainage + dims
        public const string Mark    = "HR3_SOP_MARK";     // misuul/shear marks (SOP 9.2)
        public const string Legend  = "HR3_SOP_LEGEND";
        public const string Title   = "HR3_SOP_TITLE";    // project name + drawn from SOP

        /// <summary>
        /// These are AutoCAD colour index numbers. Element and Mark both use 1, so they can be told
        /// apart only by layer, not by colour.
        /// </summary>
        public const short AxisColor    = 7;   // white-ish, lowest priority
        public const short DesignColor  = 8;
        public const short SurveyColor  = 9;
        public const short ElementColor = 1;   // red — stands out from the survey state
        public const short DimColor     = 2;
        public const short MarkColor    = 1;
        public const short LegendColor  = 7;

        /// <summary>
        /// Text is placed with this style name, so the sketch drawing needs a text style with this
        /// name to exist.
        /// </summary>
        public const string TextStyle   = "Standard";
        // Existing library block the sketch embeds instead of redrawing a TR (SOP 10.7.3).
        public const string TrBlockHint = "TR_Block_1403050";
    }
}
