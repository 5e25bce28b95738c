using System;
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
            bool isOwnType = assemblyName != null
                && assemblyName.StartsWith("MetaFOAM", StringComparison.Ordinal)
                && typeName.StartsWith("MetaFOAM.", StringComparison.Ordinal);

            bool isAllowedCollection =
                typeName.StartsWith("System.Collections.Generic.Dictionary`2[[System.String,", StringComparison.Ordinal)
                || typeName.StartsWith("System.Collections.Generic.List`1[[System.", StringComparison.Ordinal)
                || typeName == "System.String[]"
                || typeName == "System.Object[]";

            if (!isOwnType && !isAllowedCollection)
            {
                throw new InvalidOperationException(
                    $"Type '{typeName}' from assembly '{assemblyName}' is not allowed in FileContainer JSON.");
            }

            return Default.BindToType(assemblyName, typeName);
        }

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            Default.BindToName(serializedType, out assemblyName, out typeName);
        }
    }
}
