/*
 * Pairs a datapoint definition with its channel, copies the definition's activation condition and
 * derives a lookup key from the channel id and datapoint id.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ChannelTypes;

namespace Welsaria.Peldenor.Core.Library.Products
{
    internal class ProductDatapoint
    {

        public Channel Channel { get; set; }
        
        private Datapoint m_def;
        public Datapoint Def
        {
            get => m_def;
            set
            {
                m_def = value;
                // A definition without an activation block sets Activation to null, so assigning a
                // new Def never leaves an older condition in place.
                this.Activation = value.Activation?.Condition;
            }
        }
        public IActivationCondition Activation { get; set; }

        private string m_key;
        public string Key
        {
            get
            {
                // The key is built on the first read and then cached, so Channel and Def must be
                // set before it is read; changing them later does not update it.
                if (m_key == null)
                {
                    m_key = ProductDatapoint.BuildKey(this.Channel, this.Def);
                }
                return m_key;
            }
        }



        public static string BuildKey(Channel channel, Datapoint dp)
        {
            return ProductDatapoint.BuildKey(channel.Id, dp.Id);
        }

        public static string BuildKey(string channelId, string dpId)
        {
            // The channel part is always included here. For example, channel "c1" and datapoint
            // "d1" give "c1|d1".
            return channelId + "|" + dpId;
        }
    }


}
