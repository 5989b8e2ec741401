/*
 * Limits BinaryFormatter type binding for old metadata to an allow-list: the listed entity names,
 * the listed System types, arrays of allowed types, and List<T> or Nullable<T> over one allowed
 * argument. BindToType turns a null from Resolve into a SerializationException, which ends the
 * deserialization. Resolve recurses through array suffixes and generic arguments, so every nested
 * name meets the same checks. ParseGenericArguments and SplitQualifiedName split the bracketed
 * argument text into pairs of type name and assembly name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using TelriDex.MetaKit.Contracts;

namespace TelriDex.MetaKit.AmiPlugin.Data
{
    /// <summary>
    /// Chỉ dùng để ĐỌC metadata cũ (MetaKit 5 lưu bằng BinaryFormatter). Binder từ chối mọi kiểu
    /// ngoài danh sách cho phép, và chuyển từng tên <c>MetaKit.Entities.*</c> trong stream về đúng kiểu Contracts.
    /// </summary>
    internal sealed class LegacyEntitiesBinder : SerializationBinder
    {
        /// <summary>
        /// Matched against the short assembly name ignoring case, while the namespace prefix and
        /// both dictionaries compare names case-sensitively.
        /// </summary>
        private const string EntitiesAssembly = "MetaKit.Entities";
        private const string EntitiesNamespace = "MetaKit.Entities.";

        /// <summary>
        /// Keyed by the class name after the namespace prefix: "MetaKit.Entities.Quote" looks up
        /// "Quote" and binds to the Contracts Quote.
        /// </summary>
        private static readonly Dictionary<string, Type> EntityTypes = new Dictionary<string, Type>(StringComparer.Ordinal)
        {
            { "SymbolItem", typeof(SymbolItem) },
            { "SymbolType", typeof(SymbolType) },
            { "SymbolInfo", typeof(SymbolInfo) },
            { "Quote", typeof(Quote) },
            { "RealtimeInfo", typeof(RealtimeInfo) },
        };

        /// <summary>
        /// These full names are accepted only when the assembly is mscorlib or absent; any other
        /// System type, enum or object is refused.
        /// </summary>
        private static readonly Dictionary<string, Type> SystemTypes = new Dictionary<string, Type>(StringComparer.Ordinal)
        {
            { "System.String", typeof(string) },
            { "System.Boolean", typeof(bool) },
            { "System.Byte", typeof(byte) },
            { "System.Int16", typeof(short) },
            { "System.Int32", typeof(int) },
            { "System.Int64", typeof(long) },
            { "System.Single", typeof(float) },
            { "System.Double", typeof(double) },
            { "System.Decimal", typeof(decimal) },
            { "System.DateTime", typeof(DateTime) },
            { "System.TimeSpan", typeof(TimeSpan) },
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Resolve(assemblyName, typeName);
            if (type == null)
                throw new SerializationException("Kiểu không được phép trong metadata MetaKit 5: " + typeName + ", " + assemblyName);
            return type;
        }

        internal static Type Resolve(string assemblyName, string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            // Tested before generics. "MetaKit.Entities.Quote[]" resolves Quote and returns
            // Quote[], and a trailing "[]" after a generic name gives an array of that list or
            // nullable.
            if (typeName.EndsWith("[]", StringComparison.Ordinal))
            {
                Type elementType = Resolve(assemblyName, typeName.Substring(0, typeName.Length - 2));
                return elementType == null ? null : elementType.MakeArrayType();
            }

            string assemblyShortName = ShortAssemblyName(assemblyName);
            if (string.Equals(assemblyShortName, EntitiesAssembly, StringComparison.OrdinalIgnoreCase))
            {
                if (!typeName.StartsWith(EntitiesNamespace, StringComparison.Ordinal)) return null;
                Type entityType;
                return EntityTypes.TryGetValue(typeName.Substring(EntitiesNamespace.Length), out entityType) ? entityType : null;
            }
            // An empty assembly name passes here. SplitQualifiedName gives null for an argument
            // with no assembly part, and ShortAssemblyName turns that into empty.
            if (assemblyShortName.Length != 0 && !string.Equals(assemblyShortName, "mscorlib", StringComparison.OrdinalIgnoreCase))
                return null;

            int genericIndex = typeName.IndexOf('[');
            if (genericIndex > 0)
            {
                string genericDefinition = typeName.Substring(0, genericIndex);
                // Example: "System.Collections.Generic.List`1[[MetaKit.Entities.SymbolItem,
                // MetaKit.Entities]]" yields one pair, the entity name and its assembly, and
                // resolves to List<SymbolItem>.
                List<KeyValuePair<string, string>> arguments = ParseGenericArguments(typeName, genericIndex);
                if (arguments == null || arguments.Count != 1) return null;
                Type argument = Resolve(arguments[0].Value, arguments[0].Key);
                if (argument == null) return null;
                if (genericDefinition == "System.Collections.Generic.List`1")
                    return typeof(List<>).MakeGenericType(argument);
                // Checked here because MakeGenericType would throw for a reference type; returning
                // null lets BindToType report the name instead.
                if (genericDefinition == "System.Nullable`1" && argument.IsValueType)
                    return typeof(Nullable<>).MakeGenericType(argument);
                return null;
            }

            Type primitive;
            return SystemTypes.TryGetValue(typeName, out primitive) ? primitive : null;
        }

        private static string ShortAssemblyName(string assemblyName)
        {
            if (string.IsNullOrEmpty(assemblyName)) return string.Empty;
            int comma = assemblyName.IndexOf(',');
            return (comma < 0 ? assemblyName : assemblyName.Substring(0, comma)).Trim();
        }

        /// <summary>BinaryFormatter bọc từng type argument (kèm tên assembly) trong dấu ngoặc vuông.</summary>
        private static List<KeyValuePair<string, string>> ParseGenericArguments(string text, int open)
        {
            if (open >= text.Length || text[open] != '[' || text[text.Length - 1] != ']') return null;
            string body = text.Substring(open + 1, text.Length - open - 2);
            var result = new List<KeyValuePair<string, string>>();
            int depth = 0;
            int start = -1;
            for (int i = 0; i < body.Length; i++)
            {
                char c = body[i];
                if (c == '[')
                {
                    // Only an outermost '[' starts a new argument; nested brackets stay inside its
                    // substring.
                    if (depth == 0) start = i + 1;
                    depth++;
                }
                else if (c == ']')
                {
                    depth--;
                    // A ']' without a matching '[' makes the whole name invalid.
                    if (depth < 0) return null;
                    if (depth == 0 && start >= 0)
                    {
                        result.Add(SplitQualifiedName(body.Substring(start, i - start)));
                        start = -1;
                    }
                }
            }
            // An unclosed '[' also fails. Text outside brackets is skipped, so an unbracketed
            // argument like "List`1[System.Int32]" yields no pairs and Resolve refuses it.
            return depth == 0 ? result : null;
        }

        private static KeyValuePair<string, string> SplitQualifiedName(string qualified)
        {
            int depth = 0;
            for (int i = 0; i < qualified.Length; i++)
            {
                char c = qualified[i];
                // Tracking bracket depth keeps commas inside nested generic arguments from
                // splitting the name.
                if (c == '[') depth++;
                else if (c == ']') depth--;
                else if (c == ',' && depth == 0)
                    return new KeyValuePair<string, string>(qualified.Substring(0, i).Trim(), qualified.Substring(i + 1).Trim());
            }
            // With no top-level comma, the whole text is the type name and the assembly is null.
            return new KeyValuePair<string, string>(qualified.Trim(), null);
        }
    }
}
