/*
 * Combines the hash codes of two, three or four values into one int: it starts from HASH_INIT plus
 * the first value's hash, then for each further value multiplies the running hash by HASH_NEXT and
 * adds that value's hash, so swapping arguments usually changes the result.
 */
namespace Welsaria.Peldenor.Core.Model
{
    internal static class HashCodeHelper
    {
        #region C#
        public static int GetHashCode<T1, T2>(T1 arg1, T2 arg2)
        {
            // Overflow from the multiplications wraps around instead of throwing
            // OverflowException, even under a checked build.
            unchecked
            {
                // A null reference-type argument makes GetHashCode throw NullReferenceException.
                int hash = HASH_INIT + arg1.GetHashCode();
                hash = HASH_NEXT * hash + arg2.GetHashCode();
                return hash;
            }
        }

        public static int GetHashCode<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3)
        {
            unchecked
            {
                int hash = HASH_INIT + arg1.GetHashCode();
                hash = HASH_NEXT * hash + arg2.GetHashCode();
                hash = HASH_NEXT * hash + arg3.GetHashCode();
                return hash;
            }
        }

        public static int GetHashCode<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            unchecked
            {
                int hash = HASH_INIT + arg1.GetHashCode();
                hash = HASH_NEXT * hash + arg2.GetHashCode();
                hash = HASH_NEXT * hash + arg3.GetHashCode();
                hash = HASH_NEXT * hash + arg4.GetHashCode();
                return hash;
            }
        }
        #endregion

        #region Visual Basic
        private static int HASH_INIT = 131071 * HASH_NEXT;
        /// <summary>
        /// Multiplier applied once per argument after the first.
        /// </summary>
        private static int HASH_NEXT = 524287;
        #endregion
    }
}
