/*
 * Extension methods that apply type-specific rules to IFunction objects: setting state by
 * dispatching on function type, deciding whether a function needs a direction from its direction
 * and channel subunits, and looking up its business-category attribute value. The methods are
 * independent and share no state.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Model;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Design
{
    internal class FunctionActivation
    {
        public IActivableFunction Function { get; set; }
        public bool IsActive { get; set; }
    }

    public static class FunctionDesigner
    {
        /// <summary>
        /// Set the state of this function in a way dependent on the function type.
        /// Thus, this function is better than <see cref="IFunction.SetState(FunctionState)"/>
        /// which operates in a type-unware way.
        /// </summary>
        public static bool SetState(this IFunction func, FunctionState state)
        {
            // Bus and power functions go to their own designers; other types save only on a real
            // change, so passing the current state returns false without saving.
            switch (func.FunctionType)
            {
                case FunctionType.Bus:
                    return BusFunctionDesigner.SetState((BusFunction)func, state);
                case FunctionType.Power:
                    return PowerDesigner.SetState((PowerDevice)func, state);
                default:
                    if (state != func.State)
                    {
                        func.State = state;
                        func.Save();
                        return true;
                    }
                    return false;
            }
        }
        
        public static bool NeedsDirection(this IFunction func)
        {
            // Only functional functions can need a direction: non-bus ones always do, bus ones
            // only if some channel subunit is not neutral; no subunits gives false.
            if (func.Direction == FunctionDirection.Functional)
            {
                if (func.FunctionType == FunctionType.Bus)
                {
                    var busFunc = func as BusFunction;
                    foreach (Subunit su in busFunc.Channel.Type.Subunits)
                    {
                        if (su.Direction != SubunitDirection.Neutral) return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        public static string GetBusinessCategory(this IFunction func)
        {
            IEnumerable<BusAttribute> attributes;
            // Functions that are neither power devices nor AbstractFunction get null attributes,
            // so the method returns null.
            var powerDevice = func as PowerDevice;
            if(powerDevice != null)
            {
                attributes = powerDevice.GetAttributes(true);
            }
            else
            {
                attributes = (func as AbstractFunction)?.GetAttributes(true);
            }

            if (attributes == null) return null;
            // Null when no attribute has this definition id.
            var attr = attributes.FirstOrDefault(a => a.Definition.Id == "business-category");
            return attr?.Value;
        }

    }
}
