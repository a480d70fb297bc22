using Welsaria.Peldenor.Core.Model;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Validation
{
    /// <summary>
    /// Represents an output to validate in a <see cref="ValidableInput">input's</see> validation process.
    /// </summary>
    public class ValidableOutput : ValidableFunction
    {
        private Dictionary<ValidableInput, FunctionState> m_states;

        public IReadOnlyDictionary<ValidableInput, FunctionState> States => m_states;
        public FunctionState AggregatedState { get; private set; }

        internal ValidableOutput(IFunction func)
            : base(func)
        {
            // This holds the function's stored state only until the first SetState; after that it
            // is rebuilt solely from the per-input states.
            AggregatedState = func.State;
            m_states = new Dictionary<ValidableInput, FunctionState>();
        }

        /// <summary>
        /// Sets this function's state when an input is validated.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="state"></param>
        public void SetState(ValidableInput input, FunctionState state)
        {
            // A later call for the same input replaces its entry. Example: input A Validated and
            // input B Untested gives Untested.
            m_states[input] = state;
            AggregatedState = Validator.GetAggregatedState(States.Values);
        }
    }
}
