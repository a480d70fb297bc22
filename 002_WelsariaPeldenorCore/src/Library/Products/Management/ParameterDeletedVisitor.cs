using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Library.Products.Management
{
    //******************************************************************
    /// <summary>
    /// Visitor specialized on updating the commulative product with deleted parameter.
    /// </summary>
    internal class ParameterDeletedVisitor : AbstractProductVisitor
    {
        //------------------------------------------------------------------
        // ATTRIBUTES
        private Parameter param;
        //------------------------------------------------------------------

        /// <summary>
        /// Creates the visitor.
        /// </summary>
        /// <param name="param"></param>
        public ParameterDeletedVisitor(Parameter param)
        {   // parameters
            this.param = param;
        }

        /// <summary>
        /// Visits the channels and remove parameter specialization if needed.
        /// </summary>
        /// <param name="chan"></param>
        /// <returns></returns>
        public override bool Visit(Channel chan)
        {
            // Only parameters of a channel type can be specialized on a channel. Product-level
            // parameters are skipped.
            if (param.ProductOrChannelType is ChannelType)
            {   // check if this channel is using the parameter
                // Removing inside foreach works only because the loop breaks right after, so only
                // the first matching spec is removed.
                foreach (ParameterSpecialization spec in chan.ParameterSpecs)
                    if (spec.Parameter == param)
                    {
                        chan.ParameterSpecs.Remove(spec);
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// Remove parameter from preset, if any.
        /// </summary>
        /// <param name="preset"></param>
        /// <returns></returns>
        public override bool Visit(ProductPreset preset)
        {
            // The loop variable shadows the field, hence this.param. The loop runs over a
            // copy, so every match is removed.
            foreach (ProductPresetParameter param in preset.Parameters.Cast<ProductPresetParameter>().ToList())
                if (param.Parameter == this.param)
                {
                    preset.Parameters.Remove(param);
                }
            return false;
        }

        /// <summary>
        /// Clean parameter conditions, if any.
        /// </summary>
        /// <param name="act"></param>
        /// <returns></returns>
        public override bool Visit(Commons.Activation act)
        {   // clean parameter-based conditions
            // Only a single criterion held directly by the activation is cleared. Criteria inside
            // a composite are handled in Visit(ActivationComposite).
            if (act.Condition != null
                && act.Condition is ActivationCriterion
                && ((ActivationCriterion)act.Condition).Parameter == param)
                // remove
                act.Condition = null;
            return true;
        }

        /// <summary>
        /// Clean parameter conditions, if any.
        /// </summary>
        /// <param name="aff"></param>
        /// <returns></returns>
        public override bool Visit(Affectation aff)
        {
            // The cast selects the Activation overload. Without it this call would resolve to this
            // same method and recurse.
            return Visit((Activation)aff);
        }

        /// <summary>
        /// Clean parameter conditions, if any.
        /// </summary>
        /// <param name="comp"></param>
        /// <returns></returns>
        public override bool Visit(ActivationComposite comp)
        {   // clean parameter-based conditions, descending
            // The loop runs backwards so RemoveAt does not shift items not yet checked. Every
            // matching criterion is removed.
            for (int i = comp.Conditions.Count - 1; i >= 0; i--)
            {
                IActivationCondition cond = comp.Conditions[i];
                if (cond is ActivationCriterion 
                    && ((ActivationCriterion)cond).Parameter == param)
                    // remove
                    comp.Conditions.RemoveAt(i);
            }
            return true;
        }

        #region Overriden methods
        //------------------------------------------------------------------
        /// <summary>
        /// Visits all product children.
        /// </summary>
        /// <param name="prod"></param>
        /// <returns></returns>
        public override bool Visit(Product prod)
        {   // visit all children
            // These overrides all return true, so the visitor descends through each of these nodes
            // into its children.
            return true;
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Visits all product children.
        /// </summary>
        /// <param name="spec"></param>
        /// <returns></returns>
        public override bool Visit(ParameterSpecialization spec)
        {   // visit all children
            return true;
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Visits all product children.
        /// </summary>
        /// <param name="spec"></param>
        /// <returns></returns>
        public override bool Visit(SectionSpecialization spec)
        {   // visit all children
            return true;
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Visits all product children.
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        public override bool Visit(Section section)
        {   // visit all children
            return true;
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Visits all product children.
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public override bool Visit(Parameter param)
        {   // visit all children
            // Inside this method the parameter named param shadows the field.
            return true;
        }
        //------------------------------------------------------------------
        /// <summary>
        /// Visits all product children.
        /// </summary>
        /// <param name="wg"></param>
        /// <returns></returns>
        public override bool Visit(Commons.WidgetGroup wg)
        {   // visit all children
            return true;
        }
        //------------------------------------------------------------------
        #endregion Overriden methods
    }
}
