using System;

namespace Welsaria.Peldenor.Core.Configuration.Ets
{
    /// <summary>
    /// The parameter kept another value than the one set.
    /// </summary>
    [Serializable]
    public class ParameterNotSetException : Exception
    {
        public string Current { get; }
        public string Expected { get; }

        public ParameterNotSetException(string current, string expected)
        {
            Current = current;
            Expected = expected;
        }
    }
}
