/*
 * Binds an attribute definition to an optional channel and derives a key for that pair. It copies
 * the definition's activation condition and affectations so each instance can change them on its
 * own.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Library.Products
{
    internal class ProductAttribute
    {
        private Attribute m_def;
        private string m_key;

        public Channel Channel { get; set; }

        public Attribute Def
        {
            get
            {
                return m_def;
            }
            // Copies the affectations into a new list, or an empty one when the definition has
            // none, so Affectations is never null after Def is set.
            set
            {
                m_def = value;
                Activation = value.Activation?.Condition;
                if (value.Affectations != null)
                    Affectations = new List<Affectation>(value.Affectations);
                else
                    Affectations = new List<Affectation>();
            }
        }

        public IActivationCondition Activation { get; set; }

        public List<Affectation> Affectations { get; private set; }

        public string Key
        {
            get
            {
                // Built on first read and cached, so later changes to Def or Channel do not update
                // it.
                if (m_key == null)
                    m_key = BuildKey(Def, Channel);
                return m_key;
            }
        }

        public static string BuildKey(Attribute attr, Channel channel)
        {
            return BuildKey(attr.Id, channel);
        }

        /// <summary>
        /// A channel-bound key is the channel id and attribute id joined by a bar, for example
        /// channel ch1 and attribute gain give ch1|gain. Without a channel, the key is just the
        /// attribute id.
        /// </summary>
        public static string BuildKey(string attrId, Channel channel)
        {
            if (channel != null)
                return channel.Id + "|" + attrId;
            return attrId;
        }
    }
}
