/*
 * Pairs a widget group definition with an optional channel and derives a key, cached on first use,
 * that identifies the group within a product.
 */
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products
{
    public class ProductWidgetGroup
    {
        private string m_key;

        public WidgetGroup Def { get; set; }
        public Channel Channel { get; set; }

        public string Key
        {
            get
            {
                if (m_key == null)
                {
                    m_key = BuildKey(Def, Channel);
                }
                return m_key;
            }
        }

        public static string BuildKey(WidgetGroup wg, Channel channel)
        {
            return BuildKey(wg.Id, channel?.Id);
        }

        /// <summary>
        /// A channel-scoped group gets "channelId|wgId", for example "ch1|grp", while a group with
        /// no channel gets just "grp".
        /// </summary>
        public static string BuildKey(string wgId, string channelId)
        {
            if (channelId != null)
            {
                return channelId + "|" + wgId;
            }
            else
            {
                return wgId;
            }
        }
    }
}
