/*
 * Controls how Json.NET resolves type names while reading. A name is accepted only if it is one of
 * the application's types, or one of a few collections whose type arguments are primitives,
 * strings, objects or application types. Anything else throws before a type is returned. When
 * writing, type names go straight to the default binder.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Serialization;

namespace MetaFOAM
{
    /// <summary>
    /// Restricts JSON type binding to the application's own types and a few
    /// basic collection types.
    /// </summary>
    public sealed class MetaFoamSerializationBinder : ISerializationBinder
    {
        private static readonly DefaultSerializationBinder Default = new DefaultSerializationBinder();

        public Type BindToType(string assemblyName, string typeName)
        {
            // Both the assembly name and the full type name must begin with MetaFOAM. A null
            // assembly name fails this test.
            bool isOwnType = assemblyName != null
                && assemblyName.StartsWith("MetaFOAM", StringComparison.Ordinal)
                && typeName.StartsWith("MetaFOAM.", StringComparison.Ordinal);

            // The type is resolved to check its generic arguments only after a prefix matches.
            // Arrays have no generic arguments, so All is true for string[] and object[]. A nested
            // type fails: Dictionary<string, List<int>> is rejected because List<int> is neither
            // primitive nor an application type.
            bool isAllowedCollection =
                (typeName.StartsWith("System.Collections.Generic.Dictionary`2[[System.String,", StringComparison.Ordinal)
                || typeName.StartsWith("System.Collections.Generic.List`1[[System.", StringComparison.Ordinal)
                || typeName == "System.String[]"
                || typeName == "System.Object[]")
                && Default.BindToType(assemblyName, typeName).GetGenericArguments().All(IsAllowedArgument);

            if (!isOwnType && !isAllowedCollection)
            {
                throw new InvalidOperationException(
                    $"Type '{typeName}' from assembly '{assemblyName}' is not allowed in FileContainer JSON.");
            }

            return Default.BindToType(assemblyName, typeName);
        }

        // A collection's element or value type: a primitive, string, object or one of the application's own types.
        private static bool IsAllowedArgument(Type t)
            => t.IsPrimitive || t == typeof(string) || t == typeof(object) || t.Assembly == typeof(MetaFoamSerializationBinder).Assembly;

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            Default.BindToName(serializedType, out assemblyName, out typeName);
        }
    }
}
