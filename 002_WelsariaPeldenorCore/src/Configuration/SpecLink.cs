/*
 * Wraps a model link together with the functions attached to it. The list starts empty and callers
 * fill it.
 */
using Welsaria.Peldenor.Core.Model;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Configuration
{
    internal class SpecLink
    {
        public Link Link { get; private set; }

        public List<SpecLinkedFunction> Functions { get; }

        public SpecLink(Link link)
        {
            Link = link;
            Functions = new List<SpecLinkedFunction>();
        }
    }
}
