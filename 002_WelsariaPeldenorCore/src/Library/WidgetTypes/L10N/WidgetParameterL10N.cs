/*
 * Loads one parameter's localized texts from an XML fragment. The LABEL attribute is read through
 * the base class's ReadAttribute, and the text of the first EL_DESC descendant is stored under
 * DESC.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.WidgetTypes.L10N
{
    public class WidgetParameterL10N : AbstractL10N 
    {
        public WidgetParameterL10N()
        {

        }

        public WidgetParameterL10N(AbstractL10N source):base(source)
        {

        }


        /// <summary>
        /// Disposes the reader it is given, so callers pass a subtree reader. If no EL_DESC element
        /// follows, DESC is left unset.
        /// </summary>
        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.ReadAttribute(reader, LABEL);
            
                reader.ReadToDescendant(EL_DESC);
                if (reader.IsStartElement() && reader.LocalName == EL_DESC)
                {
                    this[DESC] = reader.ReadElementContentAsString();
                }
            }
        }
    }
}
