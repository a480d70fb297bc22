/*
 * Parameterless, serializable exception type marking a canceled ETS download.
 */
using System;

namespace Welsaria.Peldenor.Core.Configuration.SMode
{
    [Serializable]
    public class EtsDownloadCanceledException : Exception
    {
        public EtsDownloadCanceledException()
        {
        }
    }
}
