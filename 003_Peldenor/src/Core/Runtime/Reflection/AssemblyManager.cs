/*
 * Collects assemblies referenced by one or more assemblies and builds StrongName evidence from
 * assembly identities. Gathering is depth-first and loads each reference. Duplicates are dropped
 * by full name, so every assembly appears once however many paths reach it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Permissions;
using System.Security.Policy;

namespace Peldenor.Core.Runtime.Reflection
{
    internal static class AssemblyManager
    {
        public static StrongName GetStrongName(Assembly assembly)
        {
            AssemblyName name = assembly.GetName();
            // The evidence is built from the assembly's public key, simple name and version.
            StrongNamePublicKeyBlob blob = new StrongNamePublicKeyBlob(name.GetPublicKey());
            return new StrongName(blob, name.Name, name.Version);
        }

        public static List<StrongName> GetStrongNames(List<Assembly> assemblies)
        {
            checked
            {
                var list = new List<StrongName>(assemblies.Count);
                using (var enumerator = assemblies.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        var assembly = enumerator.Current;
                        list.Add(GetStrongName(assembly));
                    }
                }
                return list;
            }
        }

        public static List<Assembly> GetReferencedAssemblies(Assembly assembly, bool recursive)
        {
            var list = new List<Assembly>();
            BuildReferencedAssemblies(list, assembly, recursive);
            return list;
        }

        /// <summary>
        /// One list is shared by all roots, so duplicate removal spans them. A root itself is added
        /// only if another assembly references it.
        /// </summary>
        public static List<Assembly> GetReferencedAssemblies(List<Assembly> assemblies, bool recursive)
        {
            var list = new List<Assembly>();
            foreach (var assembly in assemblies)
            {
                BuildReferencedAssemblies(list, assembly, recursive);
            }
            return list;
        }

        private static void BuildReferencedAssemblies(List<Assembly> assemblies, Assembly assembly, bool recursive)
        {
            var referencedAssemblies = assembly.GetReferencedAssemblies();
            foreach (var assemblyName in referencedAssemblies)
            {
                var isListed = false;
                // A reference with a CodeBase is loaded from that location, and any other by its
                // full name; a reference that cannot be loaded throws out of the whole walk.
                var referencedAssembly = string.IsNullOrEmpty(assemblyName.CodeBase) ? Assembly.Load(assemblyName.FullName) : Assembly.LoadFrom(assemblyName.CodeBase);
                foreach (var listedAssembly in assemblies)
                {
                    // This is a linear scan by FullName, so two assemblies that differ only in
                    // location count as the same.
                    if (listedAssembly.FullName == referencedAssembly.FullName)
                    {
                        isListed = true;
                        break;
                    }
                }
                if (!isListed)
                {
                    assemblies.Add(referencedAssembly);
                    // Only newly added assemblies are descended into, so reference cycles end.
                    if (recursive)
                    {
                        BuildReferencedAssemblies(assemblies, referencedAssembly, recursive);
                    }
                }
            }
        }
    }
}
