namespace Welsaria.Peldenor.Core.Library.Commons
{
    /// <summary>
    /// Result of an activation condition resolution
    /// </summary>
    public enum ActivationCriterionResolution
    {
        /// <summary>
        /// Skip lets a criterion be left out of the combination instead of forcing true or false.
        /// </summary>
        False = 0,
        True,
        Skip
    }
}
