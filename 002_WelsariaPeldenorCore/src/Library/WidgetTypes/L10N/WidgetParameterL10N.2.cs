/*
 * Reads one parameter's localized text from an XML subtree: the label attribute of the element and
 * the text of its first description descendant.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.WidgetTypes.L10N
{
    public class WidgetParameterL10N : AbstractL10N
    {
        public WidgetParameterL10N() { }
        public WidgetParameterL10N(AbstractL10N source)
            : base(source) { } 

        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                ReadAttribute(reader, AbstractL10N.LABEL);
                reader.ReadToDescendant(AbstractL10N.EL_DESC);
                // When there is no description child, the reader is not left on a start element,
                // so the description stays unset.
                if (reader.IsStartElement()) { this[AbstractL10N.DESC] = reader.ReadElementContentAsString(); }
            }
        }
    }
}
