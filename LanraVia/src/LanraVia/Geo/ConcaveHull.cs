/*
 * Declares an empty internal class in the geometry namespace; it has no members.
 */
namespace LanraVia.Geo
{
    class ConcaveHull
    {
    }
}
