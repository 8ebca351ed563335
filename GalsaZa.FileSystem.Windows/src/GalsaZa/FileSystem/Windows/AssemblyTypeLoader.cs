using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Helper class that returns all types from all loaded assssemblies.
    /// </summary>
    public class AssemblyTypeLoader
    {

        /// <summary>
        /// Gets all types from assemblies.
        /// </summary>
        /// <returns>List of types.</returns>
        public static List<Type> GetAllTypesFromAssemblies() 
        {
            // Collects types from every assembly loaded in the current AppDomain at the time of
            // the call. Assemblies loaded later are not included.
            List<Type> allTypes = new List<Type>();

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                try
                {
                    // GetTypes throws ReflectionTypeLoadException when some types cannot be
                    // loaded, for example when a dependency is missing.
                    allTypes.AddRange(assembly.GetTypes());
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // The exception's Types array has null entries for the types that failed to
                    // load. Those are dropped and the loadable ones are kept.
                    allTypes.AddRange(ex.Types.Where(t => t != null));
                }
            }

            return allTypes;
        }
    }
}
