/*
 * Helpers for ordered collections. ReOrder renumbers IOrdered items as 1, 2, 3… while keeping
 * their relative order by Order. RemoveAll empties a non-generic list from its end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Library
{
    public class Utils
    {
        /// <summary>
        /// Sorts a copy, so the collection's own sequence is untouched and only each item's Order
        /// changes. For example, Orders 5, 0, 5 become 2, 1, 3 or 3, 1, 2, because List.Sort is not
        /// stable for ties.
        /// </summary>
        public static void ReOrder<T>(ICollection<T> col) where T : IOrdered
        {
            var list = col.ToList();

            list.Sort(new OrderedComparer<T>());

            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                item.Order = i + 1;
            }
        }

        internal class OrderedComparer<T> : IComparer<T> where T : IOrdered
        {
            public int Compare(T x, T y)
            {
                return x.Order - y.Order;
            }
        }

        public static void RemoveAll(IList list)
        {
            while (list.Count > 0)
            {
                list.RemoveAt(list.Count - 1);
            }
        }
    }
}
