namespace Welsaria.Peldenor.Core.Library.ParameterTypes
{
    public enum DataFormat
    {
        /// <summary>
        /// Zero is Integer, the default for an unset format.
        /// </summary>
        Integer = 0,
        Float,
        String
    }
}
