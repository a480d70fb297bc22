/*
 * Event argument types that carry the deleted link or the deactivated function. Their constructors
 * are internal, so only code in this assembly can create them, as Installation's raisers do.
 */
using System;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
    public class LinkDeletedEventArgs: EventArgs
    {
        public Link Link { get; }

        internal LinkDeletedEventArgs(Link link)
        {
            this.Link = link;
        }
    }

    public class FunctionDeactivatedEventArgs : EventArgs
    {
        public IFunction Function { get; private set; }

        internal FunctionDeactivatedEventArgs(IFunction func)
        {
            this.Function = func;
        }
    }
}
