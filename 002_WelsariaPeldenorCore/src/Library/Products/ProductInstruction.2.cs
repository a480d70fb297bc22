/*
 * Pairs an instruction definition with an optional channel and builds a key from their ids, which
 * is cached on first read.
 */
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products
{
    internal class ProductInstruction
    {
        public Instruction Def { get; set; }

        public Channel Channel { get; set; }

        private string m_key;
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

        public static string BuildKey(Instruction inst, Channel channel)
        {
            return BuildKey(inst.Id, channel?.Id);
        }

        public static string BuildKey(string instId, string channelId)
        {
            // Without a channel the key is the bare instruction id. With channel "c1" and
            // instruction "i1" it becomes "c1|i1".
            if (channelId != null)
            {
                return channelId + "|" + instId;
            }
            return instId;
        }
    }


}
