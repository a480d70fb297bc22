/*
 * Pairs a section definition with an optional channel, keeps the definition's activation
 * condition, and builds a key from the section and channel ids that is cached on first read.
 */
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products
{
    internal class ProductSection
    {
        public Channel Channel { get; set; }

        private global::Welsaria.Peldenor.Core.Library.Commons.Section m_def;
        public global::Welsaria.Peldenor.Core.Library.Commons.Section Def
        {
            get => m_def;
            set
            {
                m_def = value;
                // A definition without activation leaves the current Activation as it is instead
                // of clearing it.
                if (value.Activation != null)
                {
                    this.Activation = value.Activation.Condition;
                }
            }
        }

        public IActivationCondition Activation { get; set; }

        private string m_key;
        public string Key
        {
            get
            {
                // Def and Channel must be set before the first read, because later changes do not
                // rebuild the cached key.
                if (m_key == null)
                {
                    m_key = BuildKey(this.Def, this.Channel);
                }
                return m_key;
            }
        }

        public static string BuildKey(global::Welsaria.Peldenor.Core.Library.Commons.Section section, Channel channel)
        {
            return BuildKey(section.Id, channel?.Id);
        }

        public static string BuildKey(string sectionId, string channelId)
        {
            // With channel "c1" and section "s1" the key is "c1|s1"; without a channel it is just
            // "s1".
            if (channelId != null)
            {
                return channelId + "|" + sectionId;
            }
            return sectionId;
        }
    }
}
