/*
 * Pairs a section definition with an optional channel, copying the definition's activation
 * condition and deriving a cached key that identifies the section inside a product.
 */
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products
{
    internal class ProductSection
    {
        private Section m_def;
        private string m_key;

        public Channel Channel { get; set; }
        public Section Def
        {
            get { return m_def; }
            set
            {
                m_def = value;
                // When the definition has no activation, Activation keeps whatever value it had
                // before.
                if (value.Activation != null)
                {
                    Activation = value.Activation.Condition;
                }
            }
        }
        public IActivationCondition Activation { get; set; }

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

        public static string BuildKey(Section section, Channel channel)
        {
            return BuildKey(section.Id, channel?.Id);
        }

        /// <summary>
        /// For channel "ch1" and section "main" the key is "ch1|main"; without a channel it is
        /// "main".
        /// </summary>
        public static string BuildKey(string sectionId, string channelId)
        {
            if (channelId != null)
            {
                return channelId + "|" + sectionId;
            }
            return sectionId;
        }
    }
}
