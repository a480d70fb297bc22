using System.Diagnostics;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Library
{
    /// <summary>
    /// A package of the library: a named unit that owns parameter types, widget types, channel
    /// types and products, one library of each. The Package setters of ParameterType, WidgetType,
    /// ChannelType and Product keep each item in exactly one package library, so a library's Items
    /// always lists what belongs to the package. Connection codes and product categories are
    /// shared by the whole library and belong to no package.
    /// </summary>
    [DebuggerDisplay("Package {Id}")]
    public class Package
    {
        /// <summary>
        /// Creates an empty package.
        /// </summary>
        /// <param name="id">the package identifier, as products name it in their package elements</param>
        public Package(string id)
        {
            Id = id;
            ParameterTypeLib = new ParameterTypeLib();
            WidgetTypeLib = new WidgetTypeLib();
            ChannelTypeLib = new ChannelTypeLib();
            ProductLib = new ProductLib();
        }

        /// <summary>
        /// Package identifier
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// The parameter types of the package
        /// </summary>
        public ParameterTypeLib ParameterTypeLib { get; }

        /// <summary>
        /// The widget types of the package
        /// </summary>
        public WidgetTypeLib WidgetTypeLib { get; }

        /// <summary>
        /// The channel types of the package
        /// </summary>
        public ChannelTypeLib ChannelTypeLib { get; }

        /// <summary>
        /// The products of the package
        /// </summary>
        public ProductLib ProductLib { get; }

        public override string ToString() => Id;
    }
}
