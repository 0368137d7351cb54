using System;

namespace UtilitiesLibrary.Data
{
    /// <summary>
    /// Contains helper methods to test an array with another one.
    /// </summary>
    public static class Arrays
    {
        /// <summary>
        /// Determines whether the specified one-dimensional arrays have the same bounds and all elements in an array is equal to the corresponding element in another array.
        /// </summary>
        /// <typeparam name="T">The type of all the elements in the specified array.</typeparam>
        /// <param name="a">A one-dimensional array.</param>
        /// <param name="b">The one-dimensional array to compare with.</param>
        /// <returns>true if both arrays are equal; otherwise, false.</returns>
        public static bool Compare<T>(T[] a, T[] b) where T : System.IComparable
        {
            // Check if both arrays, or both the same object (or null)
            if (a == b) return true;
            // Check both or either arrays null references
            if (a == null || b == null) return a == b;
            // Check bounds of arrays
            if (a.GetLowerBound(0) != b.GetLowerBound(0)) return false;
            // With equal lower and upper bounds the lengths match, so the indexed loop below
            // cannot go out of range on b.
            if (a.GetUpperBound(0) != b.GetUpperBound(0)) return false;
            // Compare each element of the two arrays; a null element equals only a null element
            for (int i = a.GetLowerBound(0); i <= a.GetUpperBound(0); i++)
                if (a[i] == null ? b[i] != null : a[i].CompareTo(b[i]) != 0) return false;
            // Both arrays match
            return true;
        }
    }
}
