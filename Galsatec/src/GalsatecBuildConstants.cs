/*
 * Declares an empty internal static class that holds no members yet.
 */
namespace Galsatec
{
    internal static class GalsatecBuildConstants
    {
    }
}
