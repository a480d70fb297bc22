/*
 * An activation condition that can be resolved against a set of values and walked by channel type,
 * product and activation visitors.
 */
using System.Collections.Generic;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public interface IActivationCondition : IModelObject, IChannelTypeVisitable, IProductVisitable

    {
        IReadOnlyDictionary<string, ActivationCriterion> GetMergedCriterions();

        /// <summary>
        /// The result is True, False or Skip.
        /// </summary>
        ActivationCriterionResolution Resolve(Dictionary<string, string> values);

        bool IsValid { get; }

        void Accept(IActivationVisitor visitor);
    }
}
