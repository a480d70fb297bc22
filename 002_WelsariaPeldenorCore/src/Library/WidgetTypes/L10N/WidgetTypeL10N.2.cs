/*
 * Reads a widget type's localized text from an XML subtree. It takes the label attribute of the
 * root element, then handles each parameter child. Each child is matched by id to a parameter
 * already loaded into the widget type, and is read into that parameter's localizations for the
 * given language.
 */
using System;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.WidgetTypes.L10N
{
    public class WidgetTypeL10N : AbstractL10N
    {
        private const string EL_PARAMETER = "parameter";

        private const string AT_ID = "id";

        public WidgetTypeL10N() { }
        public WidgetTypeL10N(AbstractL10N source)
            : base(source) { } 

        public void Read(String lang, XmlReader reader, WidgetType wt)
        {
            using (reader)
            {
                reader.MoveToContent();

                ReadAttribute(reader, AbstractL10N.LABEL);

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case WidgetTypeL10N.EL_PARAMETER:
                                {
                                    // First throws if no loaded parameter has this id, so the
                                    // widget type must be read before its localization.
                                    WidgetParameter item = wt.Parameters.First(i => i.Id == reader.GetAttribute(WidgetTypeL10N.AT_ID));
                                    item.ReadL10N(lang, reader.ReadSubtree());
                                }
                                break;
                        }
                    }
                }
            }
        }
    }
}
