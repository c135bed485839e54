/*
 * Helpers that compare string arrays element by element and hash them by content, for comparers
 * keyed on string arrays.
 */
using System;

namespace XmlMapper.Dto
{
    public class AbstractStringArrayComparer
    {
        protected bool EqualsList(string[] x, string[] y)
        {
            if (x == null || y == null || x.Length != y.Length)
            {
                // If either array is null or the lengths differ, the result is true only when both
                // are null.
                return x == y;
            }

            bool ret = true;

            for (int i = 0; i < x.Length && ret; ret &= object.Equals(x[i], y[i]), i++) ;
            return ret;
        }

        protected int GetHashCodeArray(string[] obj, int startTo = 0)
        {
            if (obj == null || startTo >= obj.Length)
            {
                return 0;
            }

            // The signs alternate: for three items the result is h0 - (h1 - h2), that is h0 - h1 +
            // h2.
            return (obj[startTo]?.GetHashCode() ?? 0) - this.GetHashCodeArray(obj, startTo + 1);
        }
    }
}
