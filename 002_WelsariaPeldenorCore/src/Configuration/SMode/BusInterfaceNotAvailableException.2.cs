/*
 * Defines a serializable exception with only a parameterless constructor, carrying no message or
 * extra data.
 */
using System;

namespace Welsaria.Peldenor.Core.Configuration.SMode
{
    [Serializable]
    public class BusInterfaceNotAvailableException: Exception
    {
        public BusInterfaceNotAvailableException()
        {
        }
    }
}
