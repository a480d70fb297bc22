using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Configuration.SMode
{
    /// <summary>
    /// Le strategie di naming: concrete strategies
    /// </summary>
    public interface IGroupAddressNamingStrategy
    {
        /// <summary>
        /// Returns the display name for a group address; each concrete strategy applies its own
        /// naming rule.
        /// </summary>
        string GetName(GroupAddress address);
    }
}
