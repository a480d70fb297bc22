using Welsaria.Peldenor.Core.Model;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Validation
{
    /// <summary>
    /// Represents an input that requires validation (i.e. the only functions that can be directly validated).
    /// </summary>
    public class ValidableInput : ValidableFunction
    {
        public FunctionState State { get; set; }
        /// <summary>
        /// This is recomputed on every read from this input's own State and each output's
        /// aggregated state, so one Invalid output makes the whole input Invalid.
        /// </summary>
        public FunctionState AggregatedState => Validator.GetAggregatedState(
            Outputs
            .Select(o => o.AggregatedState)
            .Concat(new FunctionState[] { State }));
        public IEnumerable<ValidableOutput> Outputs { get; }
        public Link Link { get; internal set; }

        internal ValidableInput(IFunction func, IEnumerable<ValidableOutput> outputs)
            : base(func)
        {
            State = func.State;
            Outputs = outputs;
        }
    }
}
