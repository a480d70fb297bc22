/*
 * An object with parameters and sections that also exposes its instructions as an observable
 * collection, so changes raise notifications.
 */
using System.Collections.ObjectModel;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library
{
    public interface IWithInstructions : IWithParameters
    {
        /// <summary>
        ///     Instruction collection
        /// </summary>
        ObservableCollection<Instruction> Instructions { get; }
    }
}
