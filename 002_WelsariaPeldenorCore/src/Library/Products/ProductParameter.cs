/*
 * Ties a parameter definition to an optional channel for use inside a product. It copies the
 * definition's activation condition and affectations and records which other product items the
 * parameter activates or affects. Those items are stored under a type-prefixed key so that a
 * parameter, section and datapoint sharing the same key do not collide. A parameter is never
 * recorded against itself.
 */
using System.Collections.Generic;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products
{
    internal sealed class ProductParameter
    {
        private Parameter m_def;
        private string m_key;

        public Channel Channel { get; set; }
        public Parameter Def
        {
            get { return m_def; }
            set
            {
                m_def = value;
                Activation = value.Activation?.Condition;
                if (value.Affectations != null)
                {
                    // A new list, so adding or removing affectations here does not change the
                    // definition's own list.
                    Affectations = new List<Affectation>(value.Affectations);
                }
                else
                {
                    Affectations = new List<Affectation>();
                }
            }
        }
        public int Order { get; set; }

        public string Key
        {
            get
            {
                if (m_key == null)
                {
                    // Cached on first use. Def must already be set, and later changes to Def or
                    // Channel do not refresh it.
                    m_key = BuildKey(Def, Channel);
                }
                return m_key;
            }
        }

        public static string BuildKey(Parameter param, Channel channel)
        {
            return BuildKey(param.Id, channel?.Id);
        }

        public static string BuildKey(string paramId, string channelId)
        {
            if (channelId != null)
            {
                return channelId + "|" + paramId;
            }
            else
            {
                return paramId;
            }
        }

        public IActivationCondition Activation { get; set; }

        public List<Affectation> Affectations { get; private set; }

        /// <summary>
        /// Both dictionaries stay null until the first AddActivated or AddAffected call.
        /// </summary>
        public Dictionary<string, object> Activateds { get; private set; }

        public Dictionary<string, object> Affecteds { get; private set; }

        public ProductParameter()
        {
            Order = Catalog.Activations.START_ORDER;
        }

        internal void AddActivated(object obj)
        {
            if (Activateds == null)
            {
                Activateds = new Dictionary<string, object>();
            }
            var key = GetActivatedKey(obj);
            // Skips self-references. For a parameter with key "ch1|speed", adding itself yields
            // "p|ch1|speed" and is ignored. A repeated key replaces the earlier entry.
            if (key != $"p|{Key}")
            {
                Activateds[key] = obj;
            }
        }

        internal void AddAffected(object obj)
        {
            if (Affecteds == null)
            {
                Affecteds = new Dictionary<string, object>();
            }
            var key = GetActivatedKey(obj);
            if (key != $"p|{Key}")
            {
                Affecteds[key] = obj;
            }
        }

        /// <summary>
        /// Prefixes each supported type with a tag (c, p, a, s, dp, wg, inst) before its key; a
        /// Channel uses its Id rather than a key. Any other type raises ArgumentException.
        /// </summary>
        private string GetActivatedKey(object obj)
        {
            if (obj is Channel)
            {
                return $"c|{((Channel)obj).Id}";
            }
            if (obj is ProductParameter)
            {
                return $"p|{((ProductParameter)obj).Key}";
            }
            if (obj is ProductAttribute)
            {
                return $"a|{((ProductAttribute)obj).Key}";
            }
            if (obj is ProductSection)
            {
                return $"s|{((ProductSection)obj).Key}";
            }
            if (obj is ProductDatapoint)
            {
                return $"dp|{((ProductDatapoint)obj).Key}";
            }
            if (obj is ProductWidgetGroup)
            {
                return $"wg|{((ProductWidgetGroup)obj).Key}";
            }
            if (obj is ProductInstruction)
            {
                return $"inst|{((ProductInstruction)obj).Key}";
            }
            throw new System.ArgumentException("The object type is not supported: " + obj.GetType());
        }
    }
}
