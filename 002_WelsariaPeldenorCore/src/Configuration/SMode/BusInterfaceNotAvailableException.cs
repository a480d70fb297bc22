/*
 * Exception type signalling that no bus interface is available; it has only a parameterless
 * constructor.
 */
using System;

namespace Welsaria.Peldenor.Core.Configuration.SMode
{
    [Serializable]
    public class BusInterfaceNotAvailableException : Exception
    {
        public BusInterfaceNotAvailableException() : base()
        {
        }
    }
}
