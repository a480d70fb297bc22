using System.Collections.Generic;
using Welsaria.Peldenor.Core.Library;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    ///     This interface is the way to retrieve all widget groups associated to a datapoint
    ///     during the building of the knx.sqlite file
    /// </summary>
    public interface IWithWidgetGroups
    {
#region [Support members]

        /// <summary>
        /// Return the widget groups
        /// </summary>
        IReadOnlyCollection<WidgetGroup> WidgetGroups { get; }

        /// <summary>
        /// Return determined selected widget groups
        /// </summary>
        /// <param name="svType">the supervision type</param>
        /// <param name="activeOnly">only return active widget groups if true</param>
        /// <returns></returns>
        IReadOnlyCollection<SelectedWidgetGroup> GetSelectedWidgetGroups(SupervisionType svType = 0, bool activeOnly = true);
        
        /// <summary>
        /// Retrieve a specific product widget group
        /// </summary>
        /// <param name="wgId">the widget group identifier</param>
        /// <returns></returns>
        ProductWidgetGroup GetProductWidgetGroup(string wgId);

        /// <summary>
        /// Tells whether the widget groups belong to a bus device, a bus function or a power
        /// device.
        /// </summary>
        WidgetGroupItemType ItemType { get; }

        /// <summary>
        /// Integer identifier of the owning item, paired with ItemType to locate it.
        /// </summary>
        int Id { get; }

        /// <summary>
        /// Reloads the owning item from its id before widget groups are read.
        /// </summary>
        void LoadFromId(int id);
#endregion

    }
}
