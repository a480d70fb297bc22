/*
 * A parameterized object exposing an observable attribute collection; the alias binds Attribute to
 * the Commons type, avoiding ambiguity with System.Attribute.
 */
using System;
using System.Collections.ObjectModel;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Attribute = Welsaria.Peldenor.Core.Library.Commons.Attribute;

namespace Welsaria.Peldenor.Core.Library
{
    public interface IWithParamAttributes : IWithParameters
    {
        /// <summary>
        ///     Attribute collection
        /// </summary>
        ObservableCollection<Attribute> Attributes { get; }
    }
}
