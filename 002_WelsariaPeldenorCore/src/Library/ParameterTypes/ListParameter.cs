/*
 * Holds the ordered list items of a list-type parameter and moves them to and from XML. Every item
 * is created with the owning ParameterType passed to the constructor, both when read and when
 * cloned. Write emits each item in an item element, while WriteL10N emits only items with a
 * non-empty localization for the requested language.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ParameterTypes.L10N;

namespace Welsaria.Peldenor.Core.Library.ParameterTypes
{
    public class ListParameter
    {
        private const string EL_ITEM = "item";

        private ParameterType param;

        public ObservableCollection<ListItem> Items { get; private set; }

        public ListParameter(ParameterType param)
        {
            this.param = param;
            Items = new ObservableCollection<ListItem>();
        }

        internal void Clone(ListParameter source)
        {
            foreach (ListItem li in source.Items)
            {
                // Copies are bound to this list's owner, not to the source's, and are then filled
                // from the source item.
                ListItem copy = new ListItem(param, null, 0);
                Items.Add(copy);
                copy.Clone(li);
            }
        }

        /// <summary>
        /// True as soon as any item has a key for the language, even if that localization is empty;
        /// WriteL10N applies the stricter non-empty test.
        /// </summary>
        internal bool HasLocalization(string lang)
        {
            foreach (ListItem li in Items)
            {
                if (li.Localizations.ContainsKey(lang))
                {
                    return true;
                }
            }

            return false;
        }

        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_ITEM:
                                ListItem item = new ListItem(param, null, 0);
                                // ReadSubtree confines the item to its own element; disposing the
                                // subtree reader leaves this reader at that element's end.
                                item.Read(reader.ReadSubtree());
                                Items.Add(item);
                                break;
                        }
                    }
                }

                // Replaces Items with a new collection sorted by Utils.OrderedComparer and then
                // hands it to Utils.ReOrder. A reference to Items taken before Read does not see
                // this result.
                Items = new ObservableCollection<ListItem>(Items.OrderBy(i => i, new Utils.OrderedComparer<ListItem>()));
                Utils.ReOrder(Items);
            }
        }

        internal void Write(XmlWriter writer, bool export)
        {
            foreach (ListItem item in Items)
            {
                writer.WriteStartElement(EL_ITEM);
                item.Write(writer, export);
                writer.WriteEndElement();
            }
        }

        internal void WriteL10N(string lang, XmlWriter writer)
        {
            foreach (ListItem item in Items)
            {
                if (item.Localizations.ContainsKey(lang) && !item.Localizations[lang].IsEmpty)
                {
                    writer.WriteStartElement(EL_ITEM);
                    item.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
            }
        }
    }
}
