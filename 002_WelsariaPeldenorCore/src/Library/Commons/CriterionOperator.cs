namespace Welsaria.Peldenor.Core.Library.Commons
{
    /// <summary>
    /// Operator used for criterion comparison
    /// </summary>
    public enum CriterionOperator
    {
        /// <summary>
        /// Zero is Equal, so an unset operator compares for equality.
        /// </summary>
        Equal = 0,
        Greater,
        GreaterOrEqual,
        Lesser,
        LesserOrEqual,
        NonEqual
    }
}
