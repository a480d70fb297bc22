/*
 * Contract for producing a name string for a given domain.
 */
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Configuration.SMode
{
  public interface IDomainNamingStrategy
  {
    string GetName(Domain domain);
  }
}
