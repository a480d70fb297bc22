/*
 * Walks a product with the visitor pattern and gathers everything it depends on: its categories,
 * plus the parameter types, widget types, connection codes, channel types, icons and images
 * reached through its channels, parameters, widget groups and instructions. Categories are not
 * shared with the source. Each category used is copied, together with its ancestors, into a new
 * tree under Categories whose roots are copies of root categories. Shared channel types and widget
 * types are walked by explicit Accept calls, and only when HashSet.Add reports them as new.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.ProductCategories;
using Welsaria.Peldenor.Core.Library.ProductCategories.L10N;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Library.Catalog
{
    class ProductContentsCollector :
        AbstractProductVisitor,
        IChannelTypeVisitor,
        IWithParamAttributesVisitor,
        IWithParameterVisitor,
        IActivationVisitor,
        IWithWidgetGroupVisitor,
        IWidgetTypeVisitor
    {
        #region Fields

        /// <summary>
        /// Holds every category of the tree passed to the constructor, flattened, so a product's
        /// category ids can be resolved at any depth.
        /// </summary>
        HashSet<ProductCategory> m_availableCategories;

        #endregion Fields

        public HashSet<ProductCategory> Categories { get; private set; }
        public HashSet<ParameterType> ParameterTypes { get; private set; }
        public HashSet<WidgetType> WidgetTypes { get; private set; }
        public HashSet<ConnectionCode> ConnectionCodes { get; private set; }
        public HashSet<ChannelType> ChannelTypes { get; private set; }
        public HashSet<Icon> Icons { get; private set; }
        public IDictionary<string, byte[]> Images { get; private set; }

        public ProductContentsCollector(IEnumerable<ProductCategory> categories)
        {
            m_availableCategories = new HashSet<ProductCategory>();
            BuildAvailableCategories(categories);
            Categories = new HashSet<ProductCategory>();
            ParameterTypes = new HashSet<ParameterType>();
            WidgetTypes = new HashSet<WidgetType>();
            ConnectionCodes = new HashSet<ConnectionCode>();
            ChannelTypes = new HashSet<ChannelType>();
            Icons = new HashSet<Icon>();
            Images = new Dictionary<string, byte[]>();
        }

        /// <summary>
        /// Recurses through SubCategories, adding each level's categories to the flat set.
        /// </summary>
        void BuildAvailableCategories(IEnumerable<ProductCategory> categories)
        {
            m_availableCategories.UnionWith(categories);
            foreach (var cat in categories)
            {
                BuildAvailableCategories(cat.SubCategories);
            }
        }

        public override bool Visit(Product prod)
        {
            // Resolves each category id against the flattened set. An id not found there makes
            // First throw InvalidOperationException when the loop enumerates it.
            var categories = prod.Categories.Select(cat => m_availableCategories.First(i => i.Id == cat));
            foreach (var cat in categories)
            {
                // A category is not copied when a top-level copy already reports it as a
                // subcategory.
                if (!Categories.Any(c => c.HasSubCategory(cat.Id)))
                {
                    CreateCategory(cat);
                }
            }
            return true;
        }

        /// <summary>
        /// Copies Id, Order and each localization, but not subcategories, and hangs the copy under
        /// a copy of its parent, creating parents up to the root as needed. For a source path A
        /// &gt; B &gt; C with nothing copied yet, copying C creates B, and creating B creates A and
        /// adds it to Categories. B is then attached to A and C to B, and C is returned.
        /// </summary>
        ProductCategory CreateCategory(ProductCategory sourceCategory)
        {
            var cat = new ProductCategory()
            {
                Id = sourceCategory.Id,
                Order = sourceCategory.Order
            };
            foreach (var loc in sourceCategory.Localizations)
            {
                cat.Localizations.Add(loc.Key, new ProductCategoryL10N(loc.Value));
            }
            if (sourceCategory.Parent == null)
            {
                Categories.Add(cat);
            }
            else
            {
                // The whole copy tree is searched, so a parent already copied at any depth is
                // reused rather than copied again.
                var parent = FindCopy(Categories, sourceCategory.Parent);
                if (parent == null)
                {
                    parent = CreateCategory(sourceCategory.Parent);
                }
                parent.AddSubCategory(cat);
            }
            return cat;
        }

        /// <summary>
        /// Searches the copy tree depth-first by Id and returns the first match, or null if there
        /// is none.
        /// </summary>
        ProductCategory FindCopy(IEnumerable<ProductCategory> copies, ProductCategory source)
        {
            foreach (var c in copies)
            {
                if (c.Id == source.Id)
                {
                    return c;
                }
                var found = FindCopy(c.SubCategories, source);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public override void Visit(ProductReference reference)
        {
            if (reference.Image != null)
            {
                // The "reference_" and "instruction_" prefixes keep the two kinds of image apart
                // in one dictionary. Visiting the same id of one kind twice makes Dictionary.Add
                // throw.
                Images.Add("reference_" + reference.Id, reference.Image);
            }
        }

        public override bool Visit(Channel channel)
        {
            // The channel type is walked only the first time it is added, so a type shared by
            // several channels is collected once.
            if (ChannelTypes.Add(channel.Type))
            {
                channel.Type.Accept(this);
            }
            return false;
        }

        public override bool Visit(Parameter param)
        {
            if (param.Type != null)
            {
                ParameterTypes.Add(param.Type);
            }
            return false;
        }

        public override bool Visit(Commons.Attribute attribute)
        {
            if (attribute.Type != null)
            {
                ParameterTypes.Add(attribute.Type);
            }
            return false;
        }

        public override bool Visit(WidgetGroup wg)
        {
            return true;
        }

        public override bool Visit(WidgetGroupType wgt)
        {
            // Uses the same once-only walk as for channel types, here for the widget type behind a
            // group.
            if (WidgetTypes.Add(wgt.Type))
            {
                wgt.Type.Accept(this);
            }
            return true;
        }

        public bool Visit(WidgetType wt)
        {
            return true;
        }

        public void Visit(WidgetParameter param)
        {
            if (param.Type != null)
            {
                ParameterTypes.Add(param.Type);
            }
        }

        /// <summary>
        /// Widget datapoints contribute their CC, while channel type datapoints below contribute
        /// MainCC instead.
        /// </summary>
        public void Visit(WidgetDatapoint dp)
        {
            if (dp.CC != null)
            {
                ConnectionCodes.Add(dp.CC);
            }
        }

        public bool Visit(ChannelType channelType)
        {
            return true;
        }

        public bool Visit(Subunit su)
        {
            return true;
        }

        public bool Visit(Datapoint dp)
        {
            if (dp.MainCC != null)
            {
                ConnectionCodes.Add(dp.MainCC);
            }
            return false;
        }

        public bool Visit(ChannelTypePreset preset)
        {
            if (preset.Icon != null)
            {
                Icons.Add(preset.Icon);
            }
            return false;
        }

        public override bool Visit(Instruction instruction)
        {
            if (instruction.Image != null)
            {
                Images.Add("instruction_" + instruction.Id, instruction.Image);
            }
            return false;
        }

        public void Visit(ChannelTypePresetParameter param)
        {
        }
    }
}
