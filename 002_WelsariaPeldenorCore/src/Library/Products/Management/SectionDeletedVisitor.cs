using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Library.Products.Management
{
    //******************************************************************
    /// <summary>
    /// Visitor specialized on updating the commulative product with deleted section.
    /// </summary>
    internal class SectionDeletedVisitor : AbstractProductVisitor
    {
        //------------------------------------------------------------------
        // ATTRIBUTES
        private Section section;
        //------------------------------------------------------------------

        /// <summary>
        /// Creates the visitor.
        /// </summary>
        /// <param name="section"></param>
        public SectionDeletedVisitor(Section section)
        {   // parameters
            this.section = section;
        }

        /// <summary>
        /// Visits all children.
        /// </summary>
        /// <param name="prod"></param>
        /// <returns></returns>
        public override bool Visit(Product prod)
        {   // visit
            // True lets the traversal reach the product's channels.
            return true;
        }

        /// <summary>
        /// Visits the channels and remove section specialization if needed.
        /// </summary>
        /// <param name="chan"></param>
        /// <returns></returns>
        public override bool Visit(Channel chan)
        {
            // Only sections of a channel type can be specialized on a channel. Product-level
            // sections are skipped.
            if (section.ProductOrChannelType is ChannelType)
            {   // check if this channel is using the section
                // Removing inside foreach works only because the loop breaks right after, so only
                // the first matching spec is removed.
                foreach (SectionSpecialization spec in chan.SectionSpecs)
                    if (spec.Section == section)
                    {
                        chan.SectionSpecs.Remove(spec);
                        break;
                    }
            }
            // Channel children are not visited.
            return false;
        }
    }
}
