namespace Welsaria.Peldenor.Core.Library.Commons
{
    /// <summary>
    /// Scene value controled by DPT number
    /// </summary>
    public enum SceneValueConverter
    {
        /// <summary>
        /// Zero: no converter.
        /// </summary>
        None = 0,
        /// <summary>
        /// Starts at 1; zero is no converter.
        /// </summary>
        SVC_0_255 = 1,
        SVC_OO_0_5,
        SVC_0_180_Step10,
        SVC_MTN6003_0003,
        SVC_HM_0_3
    }
}
