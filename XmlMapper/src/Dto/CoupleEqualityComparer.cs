/*
 * Equality comparer for pairs of a name and a string array that compares the name and the array
 * contents rather than array references. The constructor is private, so the only instance is the
 * shared Comparer, which DdlBuildStatus uses for its foreign-key set.
 */
using System;
using System.Collections.Generic;

namespace XmlMapper.Dto
{
    public class CoupleEqualityComparer : AbstractStringArrayComparer, IEqualityComparer<Tuple<string, string[]>>
    {
        private CoupleEqualityComparer()
        {
        }

        public static readonly CoupleEqualityComparer Comparer = new CoupleEqualityComparer();

        public bool Equals(Tuple<string, string[]> x, Tuple<string, string[]> y)
        {
            bool ret = false;

            if (x == null || y == null)
            {
                ret = x == y;
            }
            else
            {
                ret = object.Equals(x.Item1, y.Item1) && this.EqualsList(x.Item2, y.Item2);
            }

            return ret;
        }

        public int GetHashCode(Tuple<string, string[]> obj)
        {
            // A null tuple or null parts hash to 0, and equal names with equal contents give equal
            // hashes, as Equals requires.
            return (obj?.Item1?.GetHashCode() ?? 0) - this.GetHashCodeArray(obj?.Item2);
        }
    }
}
