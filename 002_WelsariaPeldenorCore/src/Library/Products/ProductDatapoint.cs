/*
 * Pairs a datapoint definition with the channel it belongs to, copying the definition's activation
 * condition and building a lookup key on first use. Unlike the section, parameter, instruction and
 * widget group keys, this key always includes the channel.
 */
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products
{
    internal class ProductDatapoint
    {
        private ChannelTypes.Datapoint m_def;
        private string m_key;

        public Channel Channel { get; set; }
        public ChannelTypes.Datapoint Def
        {
            get { return m_def; }
            set
            {
                m_def = value;
                Activation = value.Activation?.Condition;
            }
        }
        public IActivationCondition Activation { get; set; }

        public string Key
        {
            get
            {
                // Built on first read and cached, so later changes to Channel or Def do not alter
                // it.
                if (m_key == null)
                {
                    m_key = BuildKey(Channel, Def);
                }
                return m_key;
            }
        }

        /// <summary>
        /// Needs a non-null channel. For channel id "ch1" and datapoint id "dp2" the key is
        /// "ch1|dp2".
        /// </summary>
        public static string BuildKey(Channel channel, ChannelTypes.Datapoint dp)
        {
            return BuildKey(channel.Id, dp.Id);
        }

        public static string BuildKey(string channelId, string dpId)
        {
            return channelId + "|" + dpId;
        }
    }
}
