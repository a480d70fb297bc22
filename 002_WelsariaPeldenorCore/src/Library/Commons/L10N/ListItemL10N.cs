/*
 * Holds a list item's localized strings, read from the LABEL and BASIC_LABEL attributes of the
 * current element.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Commons.L10N
{
    public class ListItemL10N : AbstractL10N
    {
        public ListItemL10N()
        {
        }

        public ListItemL10N(AbstractL10N source) : base(source)
        {
        }

        /// <summary>
        /// The reader is disposed on return, so callers must not use it afterwards.
        /// </summary>
        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                ReadAttribute(reader, LABEL);
                ReadAttribute(reader, BASIC_LABEL);
            }
        }
    }
}
