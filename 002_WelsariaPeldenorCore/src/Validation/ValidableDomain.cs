using Welsaria.Peldenor.Core.Model;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Validation
{
    /// <summary>
    /// Represents a domain containing devices whose inputs will be validated.
    /// </summary>
    public class ValidableDomain
    {
        public Domain Domain { get; }
        /// <summary>
        /// This is recomputed on every read from the devices' states, which in turn roll up their
        /// inputs and outputs.
        /// </summary>
        public FunctionState State => Validator.GetAggregatedState(Devices.Select(i => i.State));
        public IEnumerable<ValidableDevice> Devices { get; }

        internal ValidableDomain(Domain domain, IEnumerable<ValidableDevice> devices)
        {
            Domain = domain;
            Devices = devices;
        }
    }
}
