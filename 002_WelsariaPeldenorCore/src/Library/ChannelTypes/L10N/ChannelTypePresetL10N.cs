/*
 * Holds one language's localization of a channel type preset. Read moves to the element, takes its
 * label attribute through the base ReadAttribute, and disposes the given reader.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes.L10N
{
    public class ChannelTypePresetL10N : AbstractL10N
    {
        public ChannelTypePresetL10N() : base()
        {
        }

        public ChannelTypePresetL10N(AbstractL10N source) : base(source)
        {
        }

        public void Read(string lang, XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                // Read attributes
                ReadAttribute(reader, LABEL);
            }
        }
    }
}
