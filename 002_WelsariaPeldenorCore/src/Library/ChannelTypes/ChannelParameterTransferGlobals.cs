/*
 * Carries the data passed to a channel's parameter transfer: the power channel id, the input
 * parameters wrapped for lookup, and a writable output dictionary seeded from defaults. The inputs
 * dictionary is wrapped by reference, while outputs start as a separate copy that can be changed
 * freely.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    public class ParameterTransferGlobals
    {
        public ParameterTransferGlobals(string powerChannelId, Dictionary<string, string> inputs, Dictionary<string, string> defaultOutputs)
        {
            if (defaultOutputs == null)
            {
                throw new ArgumentNullException(nameof(defaultOutputs));
            }

            PowerChannelId = powerChannelId;            
            Inputs = new InputParametersList(inputs);

            // Copied into a new object-valued dictionary so that new outputs can be added or
            // replaced without touching the caller's defaults.
            Outputs = new Dictionary<string, object>(defaultOutputs.Count);
            foreach (var pair in defaultOutputs)
            {
                Outputs.Add(pair.Key, pair.Value);
            }
        }

        public InputParametersList Inputs { get; }
        public Dictionary<string, object> Outputs { get; }
        public string PowerChannelId { get; }       
    }

    public class InputParametersList
    {
        public Dictionary<string, string> Parameters { get; }
        public InputParametersList(Dictionary<string, string> parameters)
        {
            Parameters = parameters;
        }

        /// <summary>
        /// Returns defaultValue when the id is absent instead of throwing.
        /// </summary>
        public string Find(string id, string defaultValue)
        {
            string result;
            if (Parameters.TryGetValue(id, out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for a missing id, and the setter adds or
        /// overwrites an entry in the shared dictionary.
        /// </summary>
        public string this[string id]
        {
            get
            {
                return Parameters[id];
            }
            set
            {
                Parameters[id] = value;
            }
        }
    }
}
