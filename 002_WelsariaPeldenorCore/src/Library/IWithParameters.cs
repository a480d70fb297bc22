using System;
using System.Collections.ObjectModel;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Products;
using FunctionDirection = Welsaria.Peldenor.Core.Library.ChannelTypes.FunctionDirection;

namespace Welsaria.Peldenor.Core.Library
{
    /// <summary>
    /// Base for every catalogue object that carries parameters; Id identifies it and Path comes
    /// from IModelObject.
    /// </summary>
    public interface IWithParameters : IModelObject
    {
        #region [Custom members]

        /// <summary>
        ///     Object identifier
        /// </summary>
        string Id { get; }

        #endregion


        /// <summary>
        ///     Parameter collection
        /// </summary>
        ObservableCollection<Parameter> Parameters { get; }

        /// <summary>
        ///     Section collection
        /// </summary>
        ObservableCollection<Section> Sections { get; }

        /// <summary>
        ///     Parameter collection including all derived objects
        /// </summary>
        ObservableCollection<Section> AllSections { get; }
    }
}
