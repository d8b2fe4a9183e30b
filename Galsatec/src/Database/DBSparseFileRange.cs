/*
 * Describes a byte range by its offset and length, with Extent as the exclusive end, and offers a
 * containment test and a merge with a write location.
 */
using System;

namespace Galsatec.Database
{
    public class DBSparseFileRange
    {
        public long Offset { get; set; }
        public long Length { get; set; }
        public long Extent { get { return Offset + Length; } }

        public DBSparseFileRange(long offset, long length)
        {
            Offset = offset;
            Length = length;
        }

        public bool DoesIncludeWriteLocation(long location, long count)
        {
            long extent = location + count;
            if (location >= Offset && extent <= Extent)
                return true;
            return false;
        }

        /// <summary>
        /// Returns a new merged range when the write overlaps or touches either end, otherwise
        /// null. With range (100, 50), a write at 80 for 30 gives (80, 70) and a write at 140 for
        /// 20 gives (100, 60). A write lying fully inside, or one apart from the range, gives null.
        /// </summary>
        public DBSparseFileRange RangeByExtendingWithWriteLocation(long location, long count)
        {
            long extent = location + count;
            if (location < Offset && extent >= Offset)
            {
                long newLength = Math.Max(extent, Extent) - location;
                return new DBSparseFileRange(location, newLength);
            }
            else if (location <= Extent && extent > Extent)
            {
                long newLength = Math.Max(extent, Extent) - Offset;
                return new DBSparseFileRange(Offset, newLength);
            }
            else
            {
                return null;
            }
        }
    }
}
