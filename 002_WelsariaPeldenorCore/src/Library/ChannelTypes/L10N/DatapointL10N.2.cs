/*
 * Holds a datapoint's localized strings; Read takes only the label attribute of the fragment's
 * root element and disposes the reader given to it.
 */
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes.L10N
{
    public class DatapointL10N : AbstractL10N
    {
        public DatapointL10N() {}
        
        public DatapointL10N(AbstractL10N source) : base(source) { }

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
