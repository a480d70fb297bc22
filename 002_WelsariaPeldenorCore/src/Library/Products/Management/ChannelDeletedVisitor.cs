using Welsaria.Peldenor.Core.Library.Commons;
using System.Linq;

namespace Welsaria.Peldenor.Core.Library.Products.Management
{
    //******************************************************************
    /// <summary>
    /// Visitor specialized on updating the commulative product with deleted channel.
    /// </summary>
    internal class ChannelDeletedVisitor : AbstractProductVisitor
    {
        //------------------------------------------------------------------
        // ATTRIBUTES
        private Channel chan;
        //------------------------------------------------------------------

        /// <summary>
        /// Creates the visitor.
        /// </summary>
        /// <param name="chan"></param>
        public ChannelDeletedVisitor(Channel chan)
        {   // parameters
            this.chan = chan;
        }

        /// <summary>
        /// Remove channel parameters from preset, if any.
        /// </summary>
        /// <param name="preset"></param>
        /// <returns></returns>
        public override bool Visit(ProductPreset preset)
        {
            // The loop runs backwards so RemoveAt does not shift items not yet checked. Every
            // matching parameter is removed.
            for (int i = preset.Parameters.Count - 1; i >= 0; i--)
            {
                ProductPresetParameter param = preset.Parameters[i];
                if (param.Channel == chan)
                    preset.Parameters.RemoveAt(i);
            }
            // Preset children are not visited.
            return false;
        }

        /// <summary>
        /// Clean channel conditions, if any.
        /// </summary>
        /// <param name="act"></param>
        /// <returns></returns>
        public override bool Visit(Commons.Activation act)
        {   // clean channel-based conditions
            // Only a single criterion held directly by the activation is cleared. Criteria inside
            // a composite are handled in Visit(ActivationComposite).
            if (act.Condition != null
                && act.Condition is ActivationCriterion
                && ((ActivationCriterion)act.Condition).Channel == chan)
                // remove
                act.Condition = null;
            // True lets the traversal reach nested conditions.
            return true;
        }

        /// <summary>
        /// Clean channel conditions, if any.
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
        /// Clean channel conditions, if any.
        /// </summary>
        /// <param name="comp"></param>
        /// <returns></returns>
        public override bool Visit(ActivationComposite comp)
        {   // clean channel-based conditions, descending
            // The loop runs backwards so RemoveAt does not shift items not yet checked.
            for (int i = comp.Conditions.Count - 1; i >= 0; i--)
            {
                IActivationCondition cond = comp.Conditions[i];
                if (cond is ActivationCriterion
                    && ((ActivationCriterion)cond).Channel == chan)
                    // remove
                    comp.Conditions.RemoveAt(i);
            }
            return true;
        }

        /// <summary>
        /// Remove channel datapoints from widget group type, if any.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public override bool Visit(WidgetGroupType type)
        {
            // The loop runs backwards so RemoveAt does not shift items not yet checked. Every
            // datapoint of the channel is removed.
            for (int i = type.Datapoints.Count - 1; i >= 0; i--)
            {
                WidgetGroupTypeDatapoint tDp = type.Datapoints[i];
                if (tDp.Channel == chan)
                    type.Datapoints.RemoveAt(i);
            }
            // Widget group type children are not visited.
            return false;
        }
    }
    //------------------------------------------------------------------
}
