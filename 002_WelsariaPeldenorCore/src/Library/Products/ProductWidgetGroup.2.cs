/*
 * Pairs a widget group definition with an optional channel and derives a key from their ids. The
 * key is cached on first read, so both must be set beforehand.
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
                    m_key = BuildKey(this.Def, this.Channel);
                }
                return m_key;
            }
        }

        public static string BuildKey(WidgetGroup wg, Channel channel)
        {
            return BuildKey(wg.Id, channel?.Id);
        }

        public static string BuildKey(string wgId, string channelId)
        {
            // For example, channel "c1" and group "g1" give "c1|g1", and no channel gives "g1".
            if (channelId != null)
            {
                return channelId + "|" + wgId;
            }
            return wgId;
        }
    }


}
