/*
 * Combines two, three or four values into one hash code. Each step multiplies the running hash by
 * HASH_NEXT and adds the next argument's GetHashCode, so the order of the arguments changes the
 * result. The int arithmetic wraps on overflow in the default unchecked context.
 */
namespace Welsaria.Peldenor.Core.Model
{
    internal static class HashCodeHelper
    {
        private static int HASH_INIT = 131071 * HASH_NEXT;
        private static int HASH_NEXT = 524287;

        public static int GetHashCode<T1, T2>(T1 arg1, T2 arg2)
        {
            int hash = HASH_INIT + arg1.GetHashCode();
            hash = (HASH_NEXT * hash) + (arg2.GetHashCode());
            return hash;
        }

        public static int GetHashCode<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3)
        {
            int hash = HASH_INIT + arg1.GetHashCode();
            hash = (HASH_NEXT * hash) + (arg2.GetHashCode());
            hash = (HASH_NEXT * hash) + (arg3.GetHashCode());
            return hash;
        }

        public static int GetHashCode<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            int hash = HASH_INIT + arg1.GetHashCode();
            hash = (HASH_NEXT * hash) + (arg2.GetHashCode());
            hash = (HASH_NEXT * hash) + (arg3.GetHashCode());
            hash = (HASH_NEXT * hash) + (arg4.GetHashCode());
            return hash;
        }
    }
}
