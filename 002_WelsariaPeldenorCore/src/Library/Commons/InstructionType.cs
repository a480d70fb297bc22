namespace Welsaria.Peldenor.Core.Library.Commons
{
    /// <summary>
    /// FONDAMENTAL
    /// Only values used in ReviewDatabase.UpdateInstructionTier(string productReference, string instrId)
    /// </summary>
    public enum InstructionType
    {
        /// <summary>
        /// Values start at 1 and order the lifecycle from power on to power off.
        /// </summary>
        PowerOn = 1,
        Localize,
        PreConfigure,
        Configure,
        PostConfigure,
        PowerOff
    }
}
