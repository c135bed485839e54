/*
 * Equality comparer for string arrays, exposed as one shared instance through Comparer because the
 * constructor is private. Equals and GetHashCode both delegate to AbstractStringArrayComparer,
 * which keeps them on one notion of equality.
 */
using System.Collections.Generic;

namespace XmlMapper.Dto
{
    /// <summary>
    /// Compare array of string (it take into consideration empty and null strings as the same string).
    /// </summary>
    public class StringArrayEqualityComparer : AbstractStringArrayComparer, IEqualityComparer<string[]>
    {
        /// <summary>
        /// Unique instance of the <code>StringArrayEqualityComparer</code>
        /// </summary>
        public readonly static StringArrayEqualityComparer Comparer = new StringArrayEqualityComparer();

        /// <summary>
        /// Private constructor to create the unique instance.
        /// </summary>
        private StringArrayEqualityComparer()
        { }



        /// <summary>
        /// Tells if the given array are equals.
        /// </summary>
        /// <param name="x">Array of string.</param>
        /// <param name="y">Array of string.</param>
        /// <returns><code>true</code> if the given array are the same.</returns>
        public bool Equals(string[] x, string[] y)
        {
            return EqualsList(x, y);
        }
        
        /// <summary>
        /// Return the hash code of the given array.
        /// </summary>
        /// <param name="obj">Array of string.</param>
        /// <returns>The array of the given hash code.</returns>
        public int GetHashCode(string[] obj)
        {
            // Any two arrays that EqualsList treats as equal must get the same code here, or
            // lookups in dictionaries and hash sets using this comparer will miss.
            return GetHashCodeArray(obj);
        }
    }
}
