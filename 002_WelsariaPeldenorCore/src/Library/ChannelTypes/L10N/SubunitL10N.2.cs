/*
 * Holds a subunit's localized strings; Read takes only the label attribute of the fragment's root
 * element and disposes the reader it receives.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes.L10N
{
    public class SubunitL10N: AbstractL10N
    {
        public SubunitL10N() { }

        public SubunitL10N(AbstractL10N source) : base(source) { }

        public void Read(string lang, XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                ReadAttribute(reader, LABEL);
            }
        }
    }
}
