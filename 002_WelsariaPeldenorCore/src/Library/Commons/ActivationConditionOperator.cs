namespace Welsaria.Peldenor.Core.Library.Commons
{
    /// <summary>
    /// Condition operator between criterions  
    /// </summary>
    public enum ActivationConditionOperator
    {
        /// <summary>
        /// Zero is Or, so a default-initialized operator combines criteria with Or.
        /// </summary>
        Or = 0,
        And
    }
}
