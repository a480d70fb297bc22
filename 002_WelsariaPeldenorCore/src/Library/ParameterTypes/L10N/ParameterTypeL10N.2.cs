/*
 * Holds one language's localization of a parameter type: the unit attribute, read through the base
 * class. For list types it also forwards each item's translations to the matching list item.
 */
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;
using System.Collections.Generic;
using System.Linq;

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

        public ParameterTypeL10N(AbstractL10N source) : base(source)
        {
        }

        #region Read/Write methods

        /// <summary>
        /// Disposes the given reader. Each item element is matched by id against items with First,
        /// so an id not present in items throws.
        /// </summary>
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
                        string elName = reader.LocalName;
                        if (elName == EL_ITEM)
                        {
                            items.First(i => i.Id == reader.GetAttribute(AT_ID)).ReadL10N(lang, reader.ReadSubtree());
                        }
                    }
                }
            }
        }

        #endregion
    }
}
