/*
 * Pairs an instruction definition with an optional channel and derives a cached key that
 * identifies the instruction within a product.
 */
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products
{
    internal class ProductInstruction
    {
        private string m_key;

        public Instruction Def { get; set; }
        public Channel Channel { get; set; }

        public string Key
        {
            get
            {
                // Computed once on first access, so Def must be set by then.
                if (m_key == null)
                {
                    m_key = BuildKey(Def, Channel);
                }
                return m_key;
            }
        }

        public static string BuildKey(Instruction inst, Channel channel)
        {
            return BuildKey(inst.Id, channel?.Id);
        }

        /// <summary>
        /// A channel-scoped instruction gets "channelId|instId", for example "ch1|reset". With no
        /// channel the key is the bare instruction id.
        /// </summary>
        public static string BuildKey(string instId, string channelId)
        {
            if (channelId != null)
            {
                return channelId + "|" + instId;
            }
            else
            {
                return instId;
            }
        }
    }
}
