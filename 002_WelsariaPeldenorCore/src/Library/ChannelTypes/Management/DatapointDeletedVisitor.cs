/*
 * Visitor that, given a datapoint, removes every WidgetGroupType entry that refers to it. All
 * other Visit overloads change nothing and only return a fixed value: true for channel types,
 * widget groups and subunits, false for the rest.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using System;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes.Management
{
    class DatapointDeletedVisitor : IChannelTypeVisitor, IWithParamAttributesVisitor, IWithParameterVisitor, IActivationVisitor, IWithWidgetGroupVisitor
    {

        /// <summary>
        /// The datapoint being deleted; widget group type entries are compared to it with ==.
        /// </summary>
        private Datapoint dp;

        public DatapointDeletedVisitor(Datapoint dp)
        {
            this.dp = dp;
        }

        public bool Visit(ChannelType ct)
        {
            return true;
        }

        public bool Visit(WidgetGroup wg)
        {
            return true;
        }

        public bool Visit(WidgetGroupType type)
        {
            // Walking from the end keeps the unchecked indices valid after RemoveAt. With entries
            // [A, dp, dp], i=2 and i=1 are removed and A at i=0 stays, while a forward loop would
            // skip the entry shifted into a removed slot.
            for (int i = type.Datapoints.Count - 1; i >= 0; i--)
                if (type.Datapoints[i].Datapoint == dp)
                    type.Datapoints.RemoveAt(i);
            return false;
        }




        public void Visit(ChannelTypePresetParameter param) { }

        public bool Visit(Section section)
        {
            return false;
        }

        public bool Visit(Commons.Attribute attribute)
        {
            return false;
        }

        public bool Visit(Parameter param)
        {
            return false;
        }

        public void Visit(ActivationCriterion crit) { }

        public bool Visit(Subunit su)
        {
            return true;
        }

        /// <summary>
        /// The argument shadows the field dp, and this overload uses neither.
        /// </summary>
        public bool Visit(Datapoint dp)
        {
            return false;
        }

        public bool Visit(ChannelTypePreset preset)
        {
            return false;
        }

        public bool Visit(Activation act)
        {
            return false;
        }

        public bool Visit(Affectation aff)
        {
            return false;
        }

        public bool Visit(ActivationComposite comp)
        {
            return false;
        }

        public void Visit(WidgetGroupTypeDatapoint dp) {}
    }
}
