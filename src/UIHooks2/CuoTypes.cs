/*
 * Loads an assembly from a path and searches the non-public nested delegate types of
 * ClassicUO.UnmanagedAssistantHost for one named after the given name with a leading "d",
 * returning that type or null.
 */
using System;
using System.Linq;
using System.Reflection;

#nullable enable

namespace uo_copilot.UIHooks2
{
    internal class CuoTypes
    {
        /// <summary>
        /// Throws TypeLoadException when the host type is absent. For example, delegateName
        /// "CastSpell" matches only a nested delegate named dCastSpell. Errors from
        /// Assembly.LoadFrom propagate to the caller.
        /// </summary>
        internal static Type? getTypeFromCUO(string libName, string delegateName)
        {
            // Load the assembly
            Assembly assembly = Assembly.LoadFrom(libName);

            // Get the nested type
            Type? unmanagedHost = assembly.GetType("ClassicUO.UnmanagedAssistantHost");

            if (unmanagedHost == null)
                throw new TypeLoadException("Could not find UnmanagedAssistantHost type");

            // Get all nested types
            var nestedTypes = unmanagedHost.GetNestedTypes(BindingFlags.NonPublic)
                .Where(t => typeof(Delegate).IsAssignableFrom(t));

            foreach (var type in nestedTypes)
            {
                string name = type.Name;
                if (name == $"d{delegateName}")
                {
                    Console.WriteLine($"\nFound delegate type: {name}");
                    return type;
                }
            }

            return null;
        }
    }
}
