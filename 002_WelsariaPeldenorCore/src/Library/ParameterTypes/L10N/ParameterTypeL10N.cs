/*
 * Reads one language's localization for a parameter type: the unit attribute of the element, plus
 * per-item texts that are routed to the matching list items. ParameterType.ReadL10N creates it and
 * supplies the list items when the type is a list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.ParameterTypes.L10N
{
    public class ParameterTypeL10N : AbstractL10N
    {
        public const string UNIT = "unit";

        private const string EL_ITEM = "item";
        private const string AT_ID = "id";

        public ParameterTypeL10N()
        {
        }
        public ParameterTypeL10N(AbstractL10N source)
            : base(source)
        {
        }

        public void Read(string lang, XmlReader reader, ICollection<ListItem> items)
        {
            using (reader)
            {
                reader.MoveToContent();

                ReadAttribute(reader, UNIT);

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_ITEM:
                                // Matches by item id. First throws InvalidOperationException when
                                // no list item has that id. items is only touched here, so null
                                // passes when no item element appears.
                                var val = items.First(i => i.Id == reader.GetAttribute(AT_ID));
                                val.ReadL10N(lang, reader.ReadSubtree());
                                break;
                        }
                    }
                }
            }
        }
    }
}
