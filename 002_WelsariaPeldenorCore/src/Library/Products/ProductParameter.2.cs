/*
 * Binds a parameter definition to an optional channel, copies the definition's activation
 * condition and affectations, and builds a key from the two ids. It also records, in two
 * dictionaries, the product elements this parameter activates or affects. Each entry is keyed by
 * the element's kind and key, and the parameter itself is left out.
 */
using System.Collections.Generic;
using Welsaria.Peldenor.Core.Library.Commons;
using System;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Library.Products
{
    internal sealed class ProductParameter
    {
        public Channel Channel { get; set; }

        private global::Welsaria.Peldenor.Core.Library.Commons.Parameter m_def;
        public global::Welsaria.Peldenor.Core.Library.Commons.Parameter Def
        {
            get => m_def;
            set
            {
                m_def = value;
                this.Activation = value.Activation?.Condition;
                // The affectations are copied into a new list, so additions here leave the
                // definition's list untouched. A definition with no affectations gets an empty
                // list rather than null.
                this.Affectations = value.Affectations != null ? new List<Affectation>(value.Affectations) : new List<Affectation>();
            }
        }

        public int Order { get; set; }

        private string m_key;
        public string Key
        {
            get
            {
                // The key is computed once and cached, so Def and Channel must be set before the
                // first read.
                if (m_key == null)
                {
                    m_key = BuildKey(this.Def, this.Channel);
                }
                return m_key;
            }
        }


        public ProductParameter()
        {
            this.Order = 10000;
        }

        public static string BuildKey(global::Welsaria.Peldenor.Core.Library.Commons.Parameter param, Channel channel)
        {
            return BuildKey(param.Id, channel?.Id);
        }

        public static string BuildKey(string paramId, string channelId)
        {
            if (channelId != null)
            {
                return channelId + "|" + paramId;
            }
            return paramId;
        }

        public IActivationCondition Activation { get; set; }

        public List<Affectation> Affectations { get; private set; }

        public Dictionary<string, object> Activateds { get; private set; }

        public Dictionary<string, object> Affecteds { get; private set; }

        /// <summary>
        /// Activateds and Affecteds stay null until the first add, so readers must handle null.
        /// Adding an object whose key is already present replaces the earlier entry.
        /// </summary>
        internal void AddActivated(object obj)
        {
            if (this.Activateds == null)
            {
                this.Activateds = new Dictionary<string, object>();
            }
            String k = GetActivatedKey(obj);
            if (k != "p|"+this.Key)  // do NOT add the parameter itself
            {
                this.Activateds[k] = obj;
            }
        }

        internal void AddAffected(object obj)
        {
            if (this.Affecteds == null)
            {
                this.Affecteds = new Dictionary<string, object>();
            }
            String k = GetActivatedKey(obj);
            if (k != "p|" + this.Key)  // do NOT add the parameter itself
            {
                this.Affecteds[k] = obj;
            }
        }

        /// <summary>
        /// Prefixes each key with its kind so that elements of different kinds with the same key
        /// stay apart. For example, a parameter keyed "c1|p1" becomes "p|c1|p1" and a channel with
        /// id "c1" becomes "c|c1". Any other type throws ArgumentException.
        /// </summary>
        private string GetActivatedKey(object obj)
        {
            if (obj is Channel)
            {
                return "c|" + ((Channel)obj).Id;
            }
            else if (obj is ProductParameter)
            {
                return "p|" + ((ProductParameter)obj).Key;
            }
            else if (obj is ProductAttribute)
            {
                return "a|" + ((ProductAttribute)obj).Key;
            }
            else if (obj is ProductSection)
            {
                return "s|" + ((ProductSection)obj).Key;
            }
            else if (obj is ProductDatapoint)
            {
                return "dp|" + ((ProductDatapoint)obj).Key;
            }
            else if (obj is ProductWidgetGroup)
            {
                return "wg|" + ((ProductWidgetGroup)obj).Key;
            }
            else if (obj is ProductInstruction)
            {
                return "inst|" + ((ProductInstruction)obj).Key;
            }
            throw new ArgumentException("The object type is not supported: " + obj.GetType());
        }        
    }
}
