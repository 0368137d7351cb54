using System;
using System.Collections.Generic;

namespace UtilitiesLibrary.Reflection
{
    /// <summary>
    /// Contains a helper method to get the reflected type object by string.
    /// </summary>
    public static class Types
    {
        /// <summary>
        /// Dictionary to cache the results.
        /// </summary>
        private readonly static Dictionary<string, Type> typeDictionary = new Dictionary<string, Type>();

        /// <summary>
        /// Gets the reflected System.Type object corresponding to the specified name.
        /// </summary>
        /// <param name="typeName">The full name of the type to get.</param>
        /// <exception cref="System.ArgumentNullException">typeName is null.</exception>
        /// <returns>The reflected System.Type object corresponding to the specified name.</returns>
        public static Type GetTypeByString(string typeName)
        {
            // Stays null when no loaded assembly defines the name; that null result is cached too.
            Type type = null;
            // The lock keeps concurrent calls from racing on this check and on the Add below.
            lock (typeDictionary)
            {
                if (typeDictionary.ContainsKey(typeName))
                {
                    type = typeDictionary[typeName];
                }
                else
                {
                    // Only assemblies already loaded in the current AppDomain are searched, and the
                    // first match in enumeration order wins.
                    foreach (System.Reflection.Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // Lookup is case-sensitive and returns null instead of throwing when the type
                        // is missing.
                        type = a.GetType(typeName, false, false);
                        if (type != null)
                        {
                            break;
                        }
                    }
                    // Caches misses as well, so a type from an assembly loaded later is not found for
                    // a name that missed earlier.
                    typeDictionary.Add(typeName, type);
                }
            }
            return type;
        }
    }
}
