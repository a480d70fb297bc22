using System.Collections.ObjectModel;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Library
{
    /// <summary>
    ///     This interface is the way to retrieve all widget groups associated to a datapoint
    ///     during the building of the knx.sqlite file
    /// </summary>
    public interface IWithWidgetGroups : IWithParameters
    {
#region [Support members]

        /// <summary>
        ///     Widget group collection
        /// </summary>
        ObservableCollection<WidgetGroup> WidgetGroups { get; }
#endregion

    }
}
