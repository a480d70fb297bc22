using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Bots.Controls
{
    /// <summary>
    /// Lists the public BotAIBase types of the assemblies in the user's AI folder.
    /// </summary>
    internal class AITypeChooser : TypeChooserBase
    {
        internal AITypeChooser()
            : base("Choose AI", string.Format("AI types found in {0}:", Game.UserAIDir), GetAITypes())
        {
        }

        private static List<Type> GetAITypes()
        {
            List<Type> types = new List<Type>();
            string engineName = typeof(BotAIBase).Assembly.GetName().Name;
            foreach (string file in Directory.GetFiles(Game.UserAIDir, "*.dll"))
            {
                try
                {
                    // The engine's own copy (the installer puts one there for AI writers) holds
                    // no AI.
                    if (AssemblyName.GetAssemblyName(file).Name == engineName)
                    {
                        continue;
                    }

                    Type[] assemblyTypes;
                    try
                    {
                        assemblyTypes = Assembly.LoadFrom(file).GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        assemblyTypes = ex.Types;
                    }
                    foreach (Type type in assemblyTypes)
                    {
                        if (type != null && type.IsPublic && !type.IsAbstract && type.IsSubclassOf(typeof(BotAIBase)))
                        {
                            types.Add(type);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Files that are not .NET assemblies, or that fail to load, offer no AI.
                    Tracer.WriteWarning("Skipping '{0}': {1}", file, ex.Message);
                }
            }
            return types;
        }
    }
}
