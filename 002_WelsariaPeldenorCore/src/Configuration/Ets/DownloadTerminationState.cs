namespace Welsaria.Peldenor.Core.Configuration.Ets
{
    /// <summary>
    /// How the last download or unload of the ETS engine ended
    /// </summary>
    public enum DownloadTerminationState
    {
        NotEnded,
        Success,
        Failed,
        Canceled
    }
}
