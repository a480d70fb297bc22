/*
 * Visitor that re-links each preset's icon to the Icon object with the same Id in a supplied
 * collection. A preset whose icon Id has no match ends up with no icon. Apart from the preset
 * overload, only the ChannelType overload returns true; the rest do nothing and return false.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes.Management
{
    public class PresetIconUpdater : IChannelTypeVisitor, IWithParamAttributesVisitor, IWithParameterVisitor, IActivationVisitor, IWithWidgetGroupVisitor
    {

        /// <summary>
        /// Searched anew for every preset that has an icon, so a lazily built sequence is
        /// enumerated once per such preset.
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
            // Presets without an icon are left untouched, which also keeps preset.Icon.Id from
            // being read on null.
            if(preset.Icon != null)
                preset.Icon = m_icons.FirstOrDefault(i => i.Id == preset.Icon.Id);
            return false;
        }

        public bool Visit(Subunit su)
        {
            return false;
        }

        public bool Visit(Datapoint dp)
        {
            return false;
        }

        public void Visit(ChannelTypePresetParameter param) {}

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

        public bool Visit(Activation act)
        {
            return false;
        }

        public bool Visit(Affectation aff)
        {
            return false;
        }

        public void Visit(ActivationCriterion crit) { }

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

        public void Visit(WidgetGroupTypeDatapoint dp) { }
    }
}
