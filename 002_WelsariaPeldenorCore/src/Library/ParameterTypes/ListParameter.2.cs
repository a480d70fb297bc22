/*
 * Holds the ordered items of a list-type parameter type and reads, writes and clones them, tying
 * each new item to the owning ParameterType. Read sorts and renumbers the items after loading.
 * WriteL10N writes only items that have non-empty translations for the requested language.
 */
using System.Collections.ObjectModel;
using Welsaria.Peldenor.Core.Library.Commons;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ParameterTypes
{
    public class ListParameter
    {
        public ObservableCollection<ListItem> Items { get; private set; }

        private ParameterType param;

        private const string EL_ITEM = "item";

        public ListParameter(ParameterType param)
        {
            this.param = param;
            this.Items = new ObservableCollection<ListItem>();
        }

        /// <summary>
        /// Appends copies of the source items and keeps any items already present; each copy is
        /// tied to this list's owner, not the source's.
        /// </summary>
        internal void Clone(ListParameter source)
        {
            foreach (ListItem item in source.Items)
            {
                ListItem item2 = new ListItem(param, null, 0);
                Items.Add(item2);
                item2.Clone(item);
            }
        }

        /// <summary>
        /// True as soon as any item has an entry for lang, even an empty one.
        /// </summary>
        internal bool HasLocalization(string lang)
        {
            foreach (var ite in Items)
            {
                if (ite.Localizations.ContainsKey(lang))
                    return true;
            }

            return false;
        }

        #region Read/Write methods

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
                                item.Read(reader.ReadSubtree());
                                Items.Add(item);
                                break;
                        }
                    }
                }

                // Sort the items and renumber them
                Items = new ObservableCollection<ListItem>(Items.OrderBy(i => i, new Utils.OrderedComparer<ListItem>()));
                // Items is replaced by a new collection before this call, so a handler subscribed
                // to the earlier collection does not see the sorted result.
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
                // Items with no entry for lang, or an empty one, are left out.
                if (item.Localizations.ContainsKey(lang) && !item.Localizations[lang].IsEmpty)
                {
                    writer.WriteStartElement(EL_ITEM);
                    item.WriteL10N(lang, writer);
                    writer.WriteEndElement();
                }
            }
        }

        #endregion

    }
}
