/*
 * Visitor that strips references to one parameter. It drops the first matching parameter entry of
 * a preset, clears an activation's or affectation's condition when that condition is a criterion
 * on the parameter, and removes such criteria from composite conditions. The preset and widget
 * group type overloads return false, the other bool overloads return true.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using System;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes.Management
{
    class ParameterDeletedVisitor : IChannelTypeVisitor, IWithParamAttributesVisitor, IWithParameterVisitor, IActivationVisitor, IWithWidgetGroupVisitor
    {

        private Parameter param;

        public ParameterDeletedVisitor(Parameter param)
        {
            this.param = param;
        }

        public bool Visit(ChannelTypePreset preset)
        {
            foreach (ChannelTypePresetParameter ctpp in preset.Parameters)
                if(ctpp.Parameter == param)
                {
                    preset.Parameters.Remove(ctpp);
                    return false;
                }
            return false;
        }


        public bool Visit(Activation act)
        {
            // Only a single criterion on this parameter is cleared; a composite condition is not
            // examined here.
            if (act.Condition != null && act.Condition is ActivationCriterion && ((ActivationCriterion)act.Condition).Parameter == param)
                act.Condition = null;
            return true;
        }

        public bool Visit(Affectation aff)
        {
            // The cast selects the Activation overload, so an affectation's condition is cleared
            // by the same rule.
            return Visit((Activation)aff);
        }

        public bool Visit(ActivationComposite comp)
        {
            // Iterating backwards means RemoveAt never shifts an entry not yet checked. With [c0,
            // p, p], where p are criteria on this parameter, indices 2 and 1 are removed and c0
            // stays.
            for(int i = comp.Conditions.Count - 1; i >= 0; i--)
            {
                IActivationCondition cond = comp.Conditions[i];
                if (cond is ActivationCriterion && ((ActivationCriterion)cond).Parameter == param)
                    comp.Conditions.RemoveAt(i);
            }
            return true;
        }

        public bool Visit(ChannelType ct)
        {
            return true;
        }

        public void Visit(ChannelTypePresetParameter param) {}

        public bool Visit(Section section)
        {
            return true;
        }

        public bool Visit(Commons.Attribute attribute)
        {
            return true;
        }

        public bool Visit(Parameter param)
        {
            return true;
        }

        public void Visit(ActivationCriterion crit) {}

        public bool Visit(Subunit su)
        {
            return true;
        }

        public bool Visit(Datapoint dp)
        {
            return true;
        }

        public bool Visit(WidgetGroup wg)
        {
            return true;
        }

        public bool Visit(WidgetGroupType type)
        {
            return false;
        }

        public void Visit(WidgetGroupTypeDatapoint dp) {}
    }
}
