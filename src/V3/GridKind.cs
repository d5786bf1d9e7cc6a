/*
 * Two grid kinds, E and N, with no data or behaviour attached.
 */
namespace SelteRio.V3
{
    public enum GridKind { E, N }
}
