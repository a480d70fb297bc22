/*
 * Loads a widget type's localized label from an XML fragment. Each parameter element is handed to
 * the WidgetParameter of wt with the same id, which keeps its own localization under the given
 * language.
 */
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.WidgetTypes.L10N
{
    public class WidgetTypeL10N : AbstractL10N
    {
        private const string EL_PARAMETER = "parameter";
        private const string AT_ID = "id";

        public WidgetTypeL10N()
        {

        }

        public WidgetTypeL10N(AbstractL10N source):base(source)
        {

        }

        public void Read(string lang, XmlReader reader, WidgetType wt)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.ReadAttribute(reader, LABEL);
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_PARAMETER:
                                // First throws if wt has no parameter with that id. The subtree
                                // reader is disposed inside ReadL10N, which leaves this reader at
                                // the element's end so the loop resumes after it.
                                wt.Parameters.First(i => i.Id == reader.GetAttribute(AT_ID)).ReadL10N(lang, reader.ReadSubtree());

                                break;
                        }
                    }
                }
            }
        }
    }
}
