using System.ComponentModel;

namespace Welsaria.Peldenor.Core.Library
{
    /// <summary>
    ///     All entities of the core have a valid path that finally identifies them
    ///     Path is used when assign a connector to a bus device and to find a console widget
    /// </summary>
    public interface IModelObject : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        ///     Object path in core
        /// </summary>
        string Path { get; }
    }
}
