/*
 * Declares three visitors that are passed to Accept on channel type objects. In the pattern
 * Subunit.Accept shows, each Visit that returns bool decides whether the children of the visited
 * object are visited next. ParameterDeletedVisitor strips references to one parameter from preset
 * parameter lists and activation conditions. DatapointDeletedVisitor strips entries pointing at
 * one datapoint from widget group types. PresetIconUpdater re-points every preset icon to the icon
 * with the same Id in a given collection.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.ChannelTypes.Management;
using Welsaria.Peldenor.Core.Library.Commons;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes.Management
{
    #region XSD Inspection Visitors

    /// <summary>
    /// Call to delete references to a parameter that has been deleted
    /// </summary>
    internal class ParameterDeletedVisitor : IChannelTypeVisitor, IWithParamAttributesVisitor, IWithParameterVisitor, IActivationVisitor, IWithWidgetGroupVisitor
    {
        /// <summary>
        /// The deleted parameter; preset entries and criteria are matched against it with ==.
        /// </summary>
        Parameter param;

        public ParameterDeletedVisitor(Parameter param)
        {
            this.param = param;
        }

        // Presets
        public bool Visit(ChannelTypePreset preset)
        {
            // Remove the referenced parameter
            foreach (ChannelTypePresetParameter pp in preset.Parameters)
            {
                // Only the first matching entry is removed. The break also ends enumeration right
                // after the Remove, so the loop never goes on over a collection it has just
                // changed.
                if (pp.Parameter == param)
                {
                    preset.Parameters.Remove(pp);
                    break;
                }
            }
            // Returning false keeps the preset's children from being visited once its entry is
            // gone.
            return false;
        }

        // Activations and affectations
        public bool Visit(Activation act)
        {
            // Remove the condition
            if (act.Condition != null && act.Condition is ActivationCriterion && ((ActivationCriterion)act.Condition).Parameter == this.param)
            {
                // The activation keeps existing but loses its condition entirely.
                act.Condition = null;
            }
            return true;
        }
        public bool Visit(Affectation aff)
        {
            // An Affectation is handled as an Activation, so its condition is cleared the same
            // way.
            return Visit((Activation)aff);
        }
        public bool Visit(ActivationComposite comp)
        {
            // Iterates from the end so RemoveAt does not shift entries still to be checked. For
            // example, with conditions [A, P, P] where P refers to the parameter: i=2 removes, i=1
            // removes, and i=0 keeps A, leaving [A]. Only direct criteria are removed, not
            // criteria inside nested composites.
            for (int i = comp.Conditions.Count - 1; i >= 0; i--)
            {
                IActivationCondition cond = comp.Conditions[i];
                if (cond is ActivationCriterion && ((ActivationCriterion)cond).Parameter == this.param)
                {
                    comp.Conditions.RemoveAt(i);
                }
            }
            return true;
        }

        #region Ignored visit methods

        public bool Visit(ChannelType chanType)
        {
            return true;
        }

        public void Visit(ChannelTypePresetParameter param)
        {
        }

        public bool Visit(Section section)
        {
            return true;
        }

        public bool Visit(Core.Library.Commons.Attribute attribute)
        {
            return true;
        }

        public bool Visit(Parameter param)
        {
            return true;
        }

        public void Visit(ActivationCriterion crit)
        {
        }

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

        /// <summary>
        /// Returns false so the contents of widget group types are not visited.
        /// </summary>
        public bool Visit(WidgetGroupType type)
        {
            return false;
        }

        public void Visit(WidgetGroupTypeDatapoint dp)
        {
        }

        #endregion
    }

    /// <summary>
    /// Call to delete references to a datapoint that has been deleted
    /// </summary>
    internal class DatapointDeletedVisitor : IChannelTypeVisitor, IWithParamAttributesVisitor, IWithParameterVisitor, IActivationVisitor, IWithWidgetGroupVisitor
    {
        /// <summary>
        /// The deleted datapoint whose widget group type entries are removed.
        /// </summary>
        Datapoint dp;

        public DatapointDeletedVisitor(Datapoint dp)
        {
            this.dp = dp;
        }

        public bool Visit(WidgetGroup wg)
        {
            return true;
        }

        /// <summary>
        /// WidgetGroupType : Visit the type<br/>
        /// Do not visit widgets inside the widget group type
        /// </summary>
        /// <param name="type"></param>
        public bool Visit(WidgetGroupType type)
        {
            // Remove the referenced datapoint
            for (int i = type.Datapoints.Count - 1; i >= 0; i--)
            {
                // This local dp hides the field, which is why the comparison below names this.dp
                // for the deleted datapoint.
                WidgetGroupTypeDatapoint dp = type.Datapoints[i];
                if (dp.Datapoint == this.dp)
                {
                    type.Datapoints.RemoveAt(i);
                }
            }

            // Do not visit the contained widgets
            return false;
        }

        /// <summary>
        /// Channel type preset parameter.<br/>
        /// Called by the channel type preset, not registered in the IChannelTypeVisitable interface.
        /// </summary>
        public void Visit(ChannelTypePresetParameter param)
        {
        }

        #region Ignored visit methods

        public bool Visit(ChannelType ct)
        {
            return true;
        }

        /// <summary>
        /// Sections, parameters, presets, datapoints and activations return false, so the walk goes
        /// down only through the channel type, subunits and widget groups.
        /// </summary>
        public bool Visit(Section section)
        {
            return false;
        }

        public bool Visit(Core.Library.Commons.Attribute attribute)
        {
            return false;
        }

        public bool Visit(Parameter param)
        {
            return false;
        }

        public void Visit(ActivationCriterion crit)
        {
        }

        public bool Visit(Subunit su)
        {
            return true;
        }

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

        public void Visit(WidgetGroupTypeDatapoint dp)
        {
        }

        #endregion
    }

    #endregion

    #region Icons

    /// <summary>
    /// Icon update visitor
    /// </summary>
    public class PresetIconUpdater : IChannelTypeVisitor, IWithParamAttributesVisitor, IWithParameterVisitor, IActivationVisitor, IWithWidgetGroupVisitor
    {
        /// <summary>
        /// Icons that presets are re-pointed to; the collection is searched once for each preset
        /// that has an icon.
        /// </summary>
        private IEnumerable<Icon> m_icons;

        public PresetIconUpdater(IEnumerable<Icon> icons)
        {
            m_icons = icons;
        }

        public bool Visit(ChannelType chanType)
        {
            return true;
        }

        public bool Visit(ChannelTypePreset preset)
        {
            if (preset.Icon != null)
            {
                // Replaces the preset's icon with the icon in m_icons that has the same Id. If
                // none matches, the preset ends up with no icon. A preset with no icon stays
                // without one.
                preset.Icon = m_icons.FirstOrDefault(i => i.Id == preset.Icon.Id);
            }
            return false;
        }

        #region Ignored visit methods

        /// <summary>
        /// Everything except the channel type returns true for nothing, so the walk goes only as
        /// far as the objects directly below the channel type.
        /// </summary>
        public bool Visit(Subunit su)
        {
            return false;
        }

        public bool Visit(Datapoint dp)
        {
            return false;
        }

        public void Visit(ChannelTypePresetParameter param)
        {
        }

        public bool Visit(Section section)
        {
            return false;
        }

        public bool Visit(Core.Library.Commons.Attribute attribute)
        {
            return false;
        }

        public bool Visit(Parameter param)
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

        public void Visit(ActivationCriterion crit)
        {
        }

        public bool Visit(ActivationComposite comp)
        {
            return false;
        }

        public bool Visit(WidgetGroup wg)
        {
            return false;
        }

        public bool Visit(WidgetGroupType type)
        {
            return false;
        }

        public void Visit(WidgetGroupTypeDatapoint dp)
        {
        }

        #endregion
    }

    #endregion
}
