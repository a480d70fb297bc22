/*
 * Event arguments that carry one item of any type, set once in the constructor and exposed
 * read-only.
 */
using System;

namespace Peldenor.Core
{
    public class ItemEventArgs<TItem> : EventArgs
    {
        private readonly TItem _item;
        public TItem Item { get { return _item; } }

        public ItemEventArgs(TItem item)
        {
            _item = item;
        }
    }
}
