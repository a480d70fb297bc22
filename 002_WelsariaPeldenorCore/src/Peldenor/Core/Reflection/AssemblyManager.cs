using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Permissions;
using System.Security.Policy;

namespace Peldenor.Core.Reflection
{
    /// <summary>
    /// Provides assembly-level operations for finding referenced assemblies and determining strong names.
    /// </summary>
    public static class AssemblyManager
    {
        /// <summary>
        /// Gets a <see cref="StrongName"/> for an assembly.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <returns>A <see cref="StrongName"/> for the assembly.</returns>
        public static StrongName GetStrongName(Assembly assembly)
        {
            // Name, version and public key together form the identity that StrongName needs.
            var name = assembly.GetName();
            var blob = new StrongNamePublicKeyBlob(name.GetPublicKey());
            return new StrongName(blob, name.Name, name.Version);
        }

        /// <summary>
        /// Gets a collection of <see cref="StrongName"/> objects for a given collection of assemblies.
        /// </summary>
        /// <param name="assemblies">The assemblies.</param>
        /// <returns>A collection of <see cref="StrongName"/> objects.</returns>
        public static List<StrongName> GetStrongNames(List<Assembly> assemblies)
        {
            // Sized to the input; the result holds one strong name per assembly, in input order.
            var result = new List<StrongName>(assemblies.Count);

            foreach (Assembly assembly in assemblies)
            {
                result.Add(GetStrongName(assembly));
            }

            return result;
        }

        /// <summary>
        /// Gets the referenced assemblies for a given assembly.
        /// </summary>
        /// <param name="assembly">The assembly to retrieve referenced assemblies for.</param>
        /// <param name="recursive">If set to <c>true</c> include referenced assemblies recursively.</param>
        /// <returns>A collection of referenced assemblies.</returns>
        public static List<Assembly> GetReferencedAssemblies(Assembly assembly, bool recursive)
        {
            var assemblies = new List<Assembly>();
            // The same list is the output and the set of assemblies already seen. This keeps each
            // assembly once and ends the walk when references form a cycle.
            BuildReferencedAssemblies(assemblies, assembly, recursive);

            return assemblies;
        }

        /// <summary>
        /// Gets the referenced assemblies for a given collection of assemblies.
        /// </summary>
        /// <param name="assemblies">The assemblies.</param>
        /// <param name="recursive">If set to <c>true</c> include referenced assemblies recursively.</param>
        /// <returns>A collection of referenced assemblies.</returns>
        public static List<Assembly> GetReferencedAssemblies(List<Assembly> assemblies, bool recursive)
        {
            // One list is shared across all inputs, so an assembly referenced by several inputs
            // appears once. An input assembly is listed only if another assembly references it.
            var result = new List<Assembly>();

            foreach (Assembly assembly in assemblies)
            {
                BuildReferencedAssemblies(result, assembly, recursive);
            }

            return result;
        }

        #region Private Static Methods

        /// <summary>
        /// Builds a collection of referenced assemblies.
        /// </summary>
        /// <param name="assemblies">The collection of assemblies containing referenced assemblies.</param>
        /// <param name="assembly">The assembly being processed for referenced assemblies.</param>
        /// <param name="recursive">If set to <c>true</c> include referenced assemblies recursively.</param>
        private static void BuildReferencedAssemblies(List<Assembly> assemblies, Assembly assembly, bool recursive)
        {
            // Only direct references are listed here. Each one is loaded, so a reference that
            // cannot be resolved throws and ends the whole walk.
            var referencedAssemblies = assembly.GetReferencedAssemblies();

            foreach (AssemblyName assemblyName in referencedAssemblies)
            {
                bool exists = false;

                // Need to build an Assembly from the AssemblyName, therefore, if CodeBase is available, use that as LoadFrom will perform a Load anyway.
                // If CodeBase is not available, use Load and hope that the GAC has the assembly.
                Assembly assemblyToReference;

                if (!string.IsNullOrEmpty(assemblyName.CodeBase))
                {
                    assemblyToReference = Assembly.LoadFrom(assemblyName.CodeBase);
                }
                else
                {
                    assemblyToReference = Assembly.Load(assemblyName.FullName);
                }

                // Check if the assembly being referenced already exists.
                foreach (Assembly referencedAssembly in assemblies)
                {
                    // Compared by full name rather than by reference, so the same identity loaded
                    // once by LoadFrom and once by Load counts once.
                    if (referencedAssembly.FullName == assemblyToReference.FullName)
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    // Added before recursing so that a cycle back to this assembly finds it
                    // already present. The result is depth-first: each reference is followed by
                    // its own references.
                    assemblies.Add(assemblyToReference);

                    if (recursive)
                    {
                        BuildReferencedAssemblies(assemblies, assemblyToReference, recursive);
                    }
                }
            }
        }

        #endregion

    }
}
