namespace Galsatec.Utils;

public static class LongExtensions
{
    /// <summary>
    /// Megabytes to bytes: 1 gives 1,048,576.
    /// </summary>
    public static long BytesForMB(this long megabytes)
    {
        return megabytes * 1024L * 1024L;
    }
}
