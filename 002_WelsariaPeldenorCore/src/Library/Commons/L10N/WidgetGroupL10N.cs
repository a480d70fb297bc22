/*
 * Holds a widget group's localized strings. WidgetGroup.ReadL10N creates one per language, and
 * Read takes only the LABEL attribute before disposing the reader.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Commons.L10N
{
    public class WidgetGroupL10N : AbstractL10N
    {
        public WidgetGroupL10N()
        {
        }

        public WidgetGroupL10N(AbstractL10N source) : base(source)
        {
        }

        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                ReadAttribute(reader, LABEL);
            }
        }
    }
}
