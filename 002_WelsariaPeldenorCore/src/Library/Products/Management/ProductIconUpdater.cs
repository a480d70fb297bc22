using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Library.Products.Management
{
    //******************************************************************
    /// <summary>
    /// Visitor specialized on updating the catalog entries with new icons,
    /// after logical products update .
    /// </summary>
    public class ProductIconUpdater : AbstractProductVisitor
    {
        //------------------------------------------------------------------
        // ATTRIBUTES
        private IEnumerable<Icon> m_icons;
        //------------------------------------------------------------------

        /// <summary>
        /// Creates the visitor.
        /// </summary>
        /// <param name="icons"></param>
        public ProductIconUpdater(IEnumerable<Icon> icons)
        {   // parameters
            m_icons = icons;
        }

        /// <summary>
        /// Updates catalog entries icons
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public override bool Visit(CatalogEntry entry)
        {
            // The icon is replaced by the new icon with the same Id. With no match it becomes
            // null. Entries without an icon stay untouched.
            if (entry.Icon != null)
                entry.Icon = m_icons.FirstOrDefault(i => i.Id == entry.Icon.Id);
            // Catalog entry children are not visited.
            return false;
        }
    }
}
