/*
 * Holds a parameter's localized strings: three label attributes of the current element and the
 * text of its description child.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Commons.L10N
{
    public class ParameterL10N : AbstractL10N
    {
        /// <summary>
        /// Attribute name passed to ReadAttribute for the tuning label.
        /// </summary>
        public const string TUNING_LABEL = "tuningLabel";

        public ParameterL10N()
        {
        }

        public ParameterL10N(AbstractL10N source) : base(source)
        {
        }

        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                ReadAttribute(reader, LABEL);
                ReadAttribute(reader, BASIC_LABEL);
                ReadAttribute(reader, TUNING_LABEL);
                // The attributes are read before this call because ReadToDescendant moves the
                // reader off the element that carries them.
                reader.ReadToDescendant(EL_DESC);
                if (reader.IsStartElement())
                {
                    if (reader.LocalName == EL_DESC)
                    {
                        this[DESC] = reader.ReadElementContentAsString();
                    }
                }
            }
        }
    }
}
