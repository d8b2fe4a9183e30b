using System;

namespace Galsatec.Utils;

public static class MathUtils
{
    /// <summary>
    /// Keeps value within min and max, both included.
    /// </summary>
    public static int Clamp(int value, int min, int max)
    {
        return Math.Clamp(value, min, max);
    }
}
