/*
 * Holds an instruction's localized text. Read copies only the text of the first description
 * element below the current one into the DESC entry, then disposes the reader.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Commons.L10N
{
    public class InstructionL10N : AbstractL10N
    {
        public InstructionL10N()
        {
        }

        public InstructionL10N(AbstractL10N source) : base(source)
        {
        }

        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                // If there is no description element, the reader does not end on a start element,
                // so DESC stays unset.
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
