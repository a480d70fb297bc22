using System;

namespace Welsaria.Peldenor.Core.Configuration.Ets
{
    /// <summary>
    /// Gives the project manager of the ETS engine. The engine is an external program whose .NET
    /// side is installed beside the application and loaded by name, since it is built against
    /// these interfaces.
    /// </summary>
    public static class EtsProjectManagerFactory
    {
        internal const string ENGINE_ASSEMBLY = "Ets";

        public static IEtsProjectManager Create()
        {
            return (IEtsProjectManager)Activator.CreateInstance(Type.GetType("Ets.EtsProjectManager, " + ENGINE_ASSEMBLY, true));
        }
    }
}
