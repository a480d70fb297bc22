using Welsaria.Peldenor.Core.Library.Commons;
using System;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Library.Products.Management
{
    //******************************************************************
    /// <summary>
    /// Visitor specialized on updating the commulative product with deleted attribute.
    /// </summary>
    internal class AttributeDeletedVisitor : AbstractProductVisitor
    {
        //------------------------------------------------------------------
        // ATTRIBUTES
        private Commons.Attribute attribute;
        //------------------------------------------------------------------

        /// <summary>
        /// Creates the visitor.
        /// </summary>
        /// <param name="attribute"></param>
        public AttributeDeletedVisitor(Commons.Attribute attribute)
        {   // parameters
            this.attribute = attribute;
        }

        /// <summary>
        /// Visits the channels and remove attribute specialization if needed.
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        public override bool Visit(Channel channel)
        {
            // Only attributes of a channel type can be specialized on a channel. Product-level
            // attributes are skipped.
            if (attribute.ProductOrChannelType is ChannelTypes.ChannelType)
            {   // check if this channel is using the attribute
                // Removing inside foreach works only because the loop breaks right after, so only
                // the first matching spec is removed.
                foreach (AttributeSpecialization spec in channel.AttributeSpecs)
                    if (spec.Attribute == attribute)
                    {
                        channel.AttributeSpecs.Remove(spec);
                        break;
                    }
            }
            // True lets the traversal continue into the channel's children.
            return true;
        }
    }
}
