using System;

namespace Welsaria.Peldenor.Core.Configuration.Ets
{
    /// <summary>
    /// Gives the bus access of the ETS engine, loaded by name as in EtsProjectManagerFactory.
    /// </summary>
    public static class EtsRuntimeNetworkFactory
    {
        public static IEtsRuntimeNetwork Create()
        {
            return (IEtsRuntimeNetwork)Activator.CreateInstance(Type.GetType("Ets.EtsRuntimeNetwork, " + EtsProjectManagerFactory.ENGINE_ASSEMBLY, true));
        }
    }
}
