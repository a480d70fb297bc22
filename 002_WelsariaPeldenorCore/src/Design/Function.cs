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
        /// Activa o desactiva la función.
        /// </summary>
        /// <returns>True si se aplica un cambio de configuración, false en caso
        /// de que el estado ya fuera el indicado.</returns>
        public static bool SetState(this IFunction func, FunctionState state)
        {
            switch (func.FunctionType)
            {
                case FunctionType.Bus:
                    return BusFunctionDesigner.SetState((BusFunction)func, state);
                case FunctionType.Power:
                    return PowerDesigner.SetState((PowerDevice)func, state);
                default:
                    // Saves only on a real change, so a repeated call writes nothing and returns
                    // false.
                    if (state != func.State)
                    {
                        func.State = state;
                        func.Save();
                        return true;
                    }
                    else
                        return false;
            }
        }

        /// <summary>
        /// Indica si la función permite la programación del sentido de audio.
        /// </summary>
        public static bool NeedsDirection(this IFunction func)
        {
            // Only functions with Functional direction can take a programmed direction; every
            // non-bus type among them returns true.
            if (func.Direction == FunctionDirection.Functional)
            {
                if (func.FunctionType == FunctionType.Bus)
                {
                    BusFunction bus = func as BusFunction;
                    // A bus is directional only if at least one subunit of its channel type is not
                    // neutral; a bus with no subunits returns false.
                    foreach (Subunit su in bus.Channel.Type.Subunits)
                    {
                        if (su.Direction != SubunitDirection.Neutral)
                            return true;
                    }
                }
                else
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Devuelve la categoría de negocio de la función.
        /// </summary>
        public static string GetBusinessCategory(this IFunction func)
        {
            IEnumerable<BusAttribute> atts;
            // Functions that are neither PowerDevice nor AbstractFunction yield null.
            if (func is PowerDevice pd)
                atts = pd.GetAttributes(true);
            else
                atts = (func as AbstractFunction)?.GetAttributes(true);
            if (atts == null)
                return null;
            else
            {
                // Takes the first matching attribute; null when the attribute is absent.
                return atts.FirstOrDefault(a => a.Definition.Id == "business-category")?.Value;
            }
        }

        /// <summary>
        /// En caso de que la función sea una potencia, devuelve la función que alimenta;
        /// en caso contrario se devuelve la misma función.
        /// </summary>
        public static IFunction GetWorkFunction(this IFunction function)
        {
            if (function is PowerDevice power)
            {
                var conn = power.GetConnectedFunctions();
                // With several fed functions only the first is returned; with none, the power
                // device itself.
                if (conn.Count > 0)
                    return conn.First();
            }
            return function;
        }
    }
}
