/*
 * Contract for producing a name string for a given bus device.
 */
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Configuration.SMode
{
  public interface IDeviceNamingStrategy
  {
    string GetName(BusDevice device);
  }
}
