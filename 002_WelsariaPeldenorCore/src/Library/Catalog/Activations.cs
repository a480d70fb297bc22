/*
 * Derives each product's activation and dependency data from its parsed definitions.
 * ProcessActivations first fills the product's keyed tables, then ANDs channel, section and
 * specialization conditions onto the matching parameters, attributes and datapoints. It then
 * records on each controlling parameter the items that depend on it for activation or affectation.
 * For bus products it finally assigns configuration orders. The section helpers and the
 * configuration order pass call themselves on child sections or on the next level of parameters,
 * and every lookup is by key into tables that CollectProductContents must fill first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Catalog
{
    /// <summary>
    /// Provides facility to process product activations on a complete parsed product.
    /// </summary>
    internal static class Activations
    {
        /// <summary>
        /// The start order for parameters.
        /// </summary>
        public const short START_ORDER = 10000;

        /// <summary>
        /// Processes activation on the specified product.
        /// When product activation is processed, it cannot be processed twice.
        /// </summary>
        /// <param name="prod">the product to process</param>
        public static void ProcessActivations(Product prod)
        {
            // The flag is set only after all steps below finish, so a second call on the same
            // product does nothing.
            if (!prod.IsActivationProcessed)
            {
                // Must run first: every FindProductParameter and FindProductSection call below
                // indexes these tables by key and assumes the entry exists.
                CollectProductContents(prod);

                // first process "root" activation
                foreach (Channel channel in prod.Channels)
                {
                    foreach (ParameterSpecialization spec in channel.ParameterSpecs)
                    {
                        // The key pairs the definition with the channel, so the same parameter
                        // definition used in two channels resolves to two distinct entries.
                        ProductParameter currProdParam = FindProductParameter(prod, spec.Parameter, channel);
                        // A specialization with its own condition ANDs it onto whatever the
                        // parameter already has; one without a condition contributes its
                        // affectations instead, appended after any already present.
                        if (spec.Activation != null) // composite activation
                        {
                            currProdParam.Activation = GetComposedActivation(spec.Activation.Condition, currProdParam.Activation);
                        }
                        else // affectation
                        {
                            foreach (Affectation affect in spec.Affectations)
                            {
                                currProdParam.Affectations.Add(affect);
                            }
                        }
                    }
                    // Each section specialization pushes its condition onto the section, its
                    // parameters and all nested sections of this channel.
                    foreach (SectionSpecialization section in channel.SectionSpecs)
                    {
                        ProductSection currProdSection = FindProductSection(prod, section.Section, channel);
                        // This uses the section's spec condition, not the section's own
                        // activation; the section's own activation is pushed down later by
                        // PropagateSectionActivation.
                        PropagateSectionSpec(currProdSection, section.Activation.Condition, prod, channel);
                    }
                    // A channel with a condition makes every parameter named in that condition
                    // control the channel, and gates every parameter, attribute and datapoint of
                    // the channel's type behind it.
                    if (channel.Activation != null)
                    {
                        // These criteria carry their own channel, so they are resolved in that
                        // channel rather than in the channel being processed.
                        foreach (ActivationCriterion criterion in channel.Activation.Condition.GetMergedCriterions().Values)
                        {
                            ProductParameter currProdParam = FindProductParameter(prod, criterion.Parameter, criterion.Channel);
                            currProdParam.AddActivated(channel);
                        }
                        foreach (Parameter param in channel.Type.Parameters)
                        {
                            ProductParameter currProdParam = FindProductParameter(prod, param, channel);
                            // Example: if the parameter already has condition A and the channel
                            // has C, the result is And(C, A); with no prior condition it is just
                            // C.
                            currProdParam.Activation = GetComposedActivation(channel.Activation.Condition, currProdParam.Activation);
                        }
                        foreach (Peldenor.Core.Library.Commons.Attribute attribute in channel.Type.Attributes)
                        {
                            ProductAttribute currProdAttribute = prod.ProductAttributes[ProductAttribute.BuildKey(attribute, channel)];
                            currProdAttribute.Activation = GetComposedActivation(channel.Activation.Condition, currProdAttribute.Activation);
                        }
                        foreach (Datapoint datapoint in channel.Type.Datapoints)
                        {
                            ProductDatapoint prodDatapoint = prod.ProductDatapoints[ProductDatapoint.BuildKey(channel, datapoint)];
                            prodDatapoint.Activation = GetComposedActivation(channel.Activation.Condition, prodDatapoint.Activation);
                        }
                    }
                }
                // At this point, sections contains overrides of parameters and sections activations that will be propagated

                // process all sections to propagate section activations
                foreach (ProductSection section in prod.ProductSections.Values)
                {
                    // Each section pushes its composed activation to its parameters and child
                    // sections, and this method also descends into child sections.
                    PropagateSectionActivation(prod, section);
                }

                // At this point, activation trees are built, with criterions where parameters activations are stored in form channel+param combination.
                // but combination where channel is not param parent must be convert to match real param
                // process all activation criterions to link them to their parameters
                // also process affectations
                foreach (ProductParameter currentProdParam in prod.ProductParameters.Values)
                {
                    // process activation of this parameter
                    if (currentProdParam.Activation != null)
                    {
                        // A criterion marked IsInChannelType names a parameter of the same channel
                        // type, so it is resolved in the dependent's own channel. Otherwise its
                        // stored channel is used. Example: a parameter of channel ch1 depending on
                        // P with IsInChannelType true links to entry (P, ch1).
                        foreach (ActivationCriterion criterion in currentProdParam.Activation.GetMergedCriterions().Values)
                        {
                            ProductParameter paramToActivateIt = FindProductParameter(prod, criterion.Parameter, criterion.IsInChannelType ? currentProdParam.Channel : criterion.Channel);
                            paramToActivateIt.AddActivated(currentProdParam);
                        }
                    }

                    // process also affectations of this parameter
                    foreach (Affectation affectation in currentProdParam.Affectations)
                    {
                        // Each parameter referenced by an affectation condition records this
                        // parameter as one it affects.
                        foreach (ActivationCriterion criterion in affectation.Condition.GetMergedCriterions().Values)
                        {
                            ProductParameter paramToAffectIt = FindProductParameter(prod, criterion.Parameter, criterion.IsInChannelType ? currentProdParam.Channel : criterion.Channel);
                            paramToAffectIt.AddAffected(currentProdParam);
                        }
                    }
                }
                // do the same with attributes (for activations only)
                foreach (ProductAttribute attribute in prod.ProductAttributes.Values)
                {
                    // Attributes get both activation and affectation links, resolved with the same
                    // channel rule as parameters.
                    if (attribute.Activation != null)
                    {
                        foreach (ActivationCriterion criterion in attribute.Activation.GetMergedCriterions().Values)
                        {
                            ProductParameter param = FindProductParameter(prod, criterion.Parameter, criterion.IsInChannelType ? attribute.Channel : criterion.Channel);
                            param.AddActivated(attribute);
                        }
                    }

                    // process also affectations of this attribute
                    foreach (Affectation affectation in attribute.Affectations)
                    {
                        foreach (ActivationCriterion criterion in affectation.Condition.GetMergedCriterions().Values)
                        {
                            ProductParameter paramToAffectIt = FindProductParameter(prod, criterion.Parameter, criterion.IsInChannelType ? attribute.Channel : criterion.Channel);
                            paramToAffectIt.AddAffected(attribute);
                        }
                    }
                }
                // do the same with datapoints (for activations only)
                foreach (ProductDatapoint datapoint in prod.ProductDatapoints.Values)
                {
                    // Links come from the datapoint definition's own activation, and each
                    // criterion is resolved in the datapoint's channel whatever its
                    // IsInChannelType says.
                    if (datapoint.Def.Activation != null)
                    {
                        foreach (ActivationCriterion criterion in datapoint.Def.Activation.Condition.GetMergedCriterions().Values)
                        {
                            ProductParameter param = FindProductParameter(prod, criterion.Parameter, datapoint.Channel);
                            param.AddActivated(datapoint);
                        }
                    }
                }
                // do the same with sections (for activations of sections only)
                foreach (ProductSection section in prod.ProductSections.Values)
                {
                    // Links each section's activation to its controlling parameters, recursing
                    // into sub-sections.
                    ProcessSectionActivation(prod, section);
                }
                // do the same with widget groups (for activations only)
                foreach (ProductWidgetGroup widgetgroup in prod.ProductWidgetGroups.Values)
                {
                    // Widget groups and instructions link from their definition's activation, with
                    // the usual channel rule.
                    if (widgetgroup.Def.Activation != null)
                    {
                        foreach (ActivationCriterion criterion in widgetgroup.Def.Activation.Condition.GetMergedCriterions().Values)
                        {
                            ProductParameter param = FindProductParameter(prod, criterion.Parameter, criterion.IsInChannelType ? widgetgroup.Channel : criterion.Channel);
                            param.AddActivated(widgetgroup);
                        }
                    }
                }
                // do the same with instructions (for activations only)
                foreach (ProductInstruction instruction in prod.ProductInstructions.Values)
                {
                    if (instruction.Def.Activation != null)
                    {
                        foreach (ActivationCriterion criterion in instruction.Def.Activation.Condition.GetMergedCriterions().Values)
                        {
                            ProductParameter param = FindProductParameter(prod, criterion.Parameter, criterion.IsInChannelType ? instruction.Channel : criterion.Channel);
                            param.AddActivated(instruction);
                        }
                    }
                }


                // At this point, parameters are all linked to other parameters that are depending on them (regarding their activations).
                // compute configuration order of each parameter
                // the first step is to find parameters without activated
                List<ProductParameter> roots = new List<ProductParameter>();
                // A root is a parameter that controls no channel, parameter or section: either
                // nothing at all or only attributes, datapoints, widget groups or instructions.
                foreach (ProductParameter param in prod.ProductParameters.Values)
                {
                    // A null Activateds means nothing was ever registered as depending on this
                    // parameter.
                    if (param.Activateds == null)
                    {
                        roots.Add(param);
                    }
                    else
                    {
                        bool hasChannelOrParameterOrSection = false;
                        foreach (object activated in param.Activateds.Values)
                        {
                            // One such dependent is enough to exclude the parameter from the
                            // roots.
                            if (activated is Channel || activated is ProductParameter || activated is ProductSection)
                            {
                                hasChannelOrParameterOrSection = true;
                                break;
                            }
                        }
                        if (!hasChannelOrParameterOrSection)
                        {
                            roots.Add(param);
                        }
                    }
                }
                // the second step is to compute configuration order, starting from these roots
                if (prod.ProductType == ProductType.Bus)
                {
                    // Only bus products get configuration orders; roots are the starting level and
                    // are not assigned an order themselves.
                    ComputeConfigurationOrder(prod, roots, START_ORDER);
                }

                // activation is processed
                prod.IsActivationProcessed = true;
            }
        }

        /// <summary>
        /// Fills the product's flattened contents, which the activation processing and the
        /// designers look up by key: the parameters, attributes, sections, widget groups and
        /// instructions of the product (without channel), and those of each channel's type with
        /// its datapoints (keyed by the channel).
        /// </summary>
        private static void CollectProductContents(Product prod)
        {
            // Product-level entries are keyed with a null channel. Assigning through the indexer
            // means a repeated key keeps the last definition.
            foreach (Parameter param in prod.Parameters)
                prod.ProductParameters[ProductParameter.BuildKey(param, null)] = new ProductParameter { Def = param };
            foreach (Peldenor.Core.Library.Commons.Attribute attribute in prod.Attributes)
                prod.ProductAttributes[ProductAttribute.BuildKey(attribute, null)] = new ProductAttribute { Def = attribute };
            foreach (Section section in prod.AllSections)
                prod.ProductSections[ProductSection.BuildKey(section, null)] = new ProductSection { Def = section };
            foreach (WidgetGroup widgetGroup in prod.WidgetGroups)
                prod.ProductWidgetGroups[ProductWidgetGroup.BuildKey(widgetGroup, null)] = new ProductWidgetGroup { Def = widgetGroup };
            foreach (Instruction instruction in prod.Instructions)
                prod.ProductInstructions[ProductInstruction.BuildKey(instruction, null)] = new ProductInstruction { Def = instruction };
            // Channel-level entries are keyed by definition plus channel and point back to the
            // channel; datapoints exist only at this level.
            foreach (Channel channel in prod.Channels)
            {
                foreach (Parameter param in channel.Type.Parameters)
                    prod.ProductParameters[ProductParameter.BuildKey(param, channel)] = new ProductParameter { Def = param, Channel = channel };
                foreach (Peldenor.Core.Library.Commons.Attribute attribute in channel.Type.Attributes)
                    prod.ProductAttributes[ProductAttribute.BuildKey(attribute, channel)] = new ProductAttribute { Def = attribute, Channel = channel };
                foreach (Section section in channel.Type.AllSections)
                    prod.ProductSections[ProductSection.BuildKey(section, channel)] = new ProductSection { Def = section, Channel = channel };
                foreach (WidgetGroup widgetGroup in channel.Type.WidgetGroups)
                    prod.ProductWidgetGroups[ProductWidgetGroup.BuildKey(widgetGroup, channel)] = new ProductWidgetGroup { Def = widgetGroup, Channel = channel };
                foreach (Datapoint datapoint in channel.Type.Datapoints)
                    prod.ProductDatapoints[ProductDatapoint.BuildKey(channel, datapoint)] = new ProductDatapoint { Def = datapoint, Channel = channel };
            }
        }

        /// <summary>
        /// Records this section on each parameter that controls its activation, then does the same
        /// for each nested section of the same channel.
        /// </summary>
        private static void ProcessSectionActivation(Product prod, ProductSection section)
        {
            if (section.Activation != null)
            {
                foreach (ActivationCriterion criterion in section.Activation.GetMergedCriterions().Values)
                {
                    ProductParameter param = FindProductParameter(prod, criterion.Parameter, criterion.IsInChannelType ? section.Channel : criterion.Channel);
                    param.AddActivated(section);
                }
            }
            foreach (Section subSection in section.Def.Sections)
            {
                ProductSection subProdSection = FindProductSection(prod, subSection, section.Channel);
                ProcessSectionActivation(prod, subProdSection);
            }
        }

        /// <summary>
        /// The section's own activation is ANDed onto its direct parameters and direct child
        /// sections before recursion. That way, each child then carries the parent condition down
        /// to its own descendants.
        /// </summary>
        private static void PropagateSectionActivation(Product prod, ProductSection prodSection)
        {
            if (prodSection.Activation != null)
            {
                foreach (Parameter param in prodSection.Def.Parameters)
                {
                    ProductParameter currProdParam = FindProductParameter(prod, param, prodSection.Channel);
                    currProdParam.Activation = GetComposedActivation(prodSection.Activation, currProdParam.Activation);
                }
                foreach (Section child in prodSection.Def.Sections)
                {
                    ProductSection childProdSection = FindProductSection(prod, child, prodSection.Channel);
                    childProdSection.Activation = GetComposedActivation(prodSection.Activation, childProdSection.Activation);
                }
            }
            // Recursion happens whether or not this section has an activation, so deeper sections
            // with their own conditions are still processed.
            foreach (Section section in prodSection.Def.Sections)
            {
                ProductSection subProdSection = FindProductSection(prod, section, prodSection.Channel);
                PropagateSectionActivation(prod, subProdSection);
            }
        }

        /// <summary>
        /// The same spec condition is ANDed onto the section, onto each of its parameters and, by
        /// recursion, onto every nested section and their parameters. All of these are resolved in
        /// the given channel.
        /// </summary>
        private static void PropagateSectionSpec(ProductSection prodSection, IActivationCondition specCond, Product prod, Channel channel)
        {
            prodSection.Activation = GetComposedActivation(specCond, prodSection.Activation);
            foreach (Parameter param in prodSection.Def.Parameters)
            {
                ProductParameter currProdParam = FindProductParameter(prod, param, channel);
                currProdParam.Activation = GetComposedActivation(specCond, currProdParam.Activation);
            }
            foreach (Section section in prodSection.Def.Sections)
            {
                PropagateSectionSpec(FindProductSection(prod, section, channel), specCond, prod, channel);
            }
        }

        /// <summary>
        /// Gets the computed composed activation condition.
        /// </summary>
        /// <param name="cond1">condition 1 to merge</param>
        /// <param name="cond2">condition 2 to merge</param>
        /// <returns>the resulting activation condition</returns>
        public static IActivationCondition GetComposedActivation(IActivationCondition cond1, IActivationCondition cond2)
        {
            // Null acts as "always active": composing with null returns the other operand
            // unchanged, and two nulls give null.
            if (cond1 == null)
            {
                return cond2; // return even if null
            }
            if (cond2 == null)
            {
                return cond1; // return even if null
            }
            // Each call builds a new AND node with cond1 first. Example: composing C onto And(A,
            // B) gives And(C, And(A, B)).
            ActivationComposite composed = new ActivationComposite(null);
            composed.Operator = ActivationConditionOperator.And;
            composed.Conditions.Add(cond1);
            composed.Conditions.Add(cond2);
            return composed;
        }

        /// <summary>
        /// The channel defaults to null, which selects the product-level entry created by
        /// CollectProductContents.
        /// </summary>
        private static ProductParameter FindProductParameter(Product prod, Parameter param, Channel channel = null)
        {
            return prod.ProductParameters[ProductParameter.BuildKey(param, channel)];
        }

        private static ProductSection FindProductSection(Product prod, Section section, Channel channel = null)
        {
            return prod.ProductSections[ProductSection.BuildKey(section, channel)];
        }

        /// <summary>
        /// Walks from a level of parameters to the parameters their activation criteria depend on,
        /// giving those one less than the current order. Example: starting at 10000, root A depends
        /// on B, which depends on C, so B gets 9999 and C 9998. A parameter reached at several
        /// levels keeps the last value assigned.
        /// </summary>
        private static void ComputeConfigurationOrder(Product prod, IEnumerable<ProductParameter> productParams, int currentOrder)
        {
            int count = productParams.Count();
            // Recursion ends when a level yields no criteria, leaving an empty next list.
            if (count > 0)
            {
                int newOrder = currentOrder - 1;
                List<ProductParameter> next = new List<ProductParameter>();
                foreach (ProductParameter param in productParams)
                {
                    // update recursively order for their dependents
                    if (param.Activation != null)
                    {
                        foreach (ActivationCriterion criterion in param.Activation.GetMergedCriterions().Values)
                        {
                            // The same channel rule as elsewhere: same-type criteria resolve in
                            // the dependent's channel.
                            ProductParameter paramToActivateIt = FindProductParameter(prod, criterion.Parameter, criterion.IsInChannelType ? param.Channel : criterion.Channel);
                            next.Add(paramToActivateIt);
                            paramToActivateIt.Order = newOrder;
                        }
                    }
                }
                // Hoping that none of the dependents refers to us, this algorithm is finite
                ComputeConfigurationOrder(prod, next, newOrder);
            }
        }
    }
}
