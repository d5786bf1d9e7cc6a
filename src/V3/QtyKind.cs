/*
 * Measured quantity kinds, with Unknown for anything not classified.
 */
namespace SelteRio.V3
{
    public enum QtyKind { Length, Area, Volume, Count, Weight, Unknown }
}
