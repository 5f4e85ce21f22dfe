using System.Collections;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Server
{
    /// <summary>
    /// Helper class for converting tool argument properties to JSON schema.
    /// </summary>
    internal static class SchemaConversionHelper
    {
        /// <summary>
        /// Builds a JSON schema representation for a given type.
        /// Handles public instance properties with MinLength support for collections.
        /// </summary>
        /// <param name="type">The type to build schema for.</param>
        /// <param name="typeAttributes">Optional type-level attributes (e.g., MinLength for collections).</param>
        /// <returns>An object representing the JSON schema.</returns>
        internal static object BuildSchemaForType(Type type, List<Attribute>? typeAttributes = null)
        {
            // Handle nullable types - use underlying type
            Type underlyingType = Nullable.GetUnderlyingType(type) ?? type;

            // Check for MinLength attribute on the type itself (for arrays and collections)
            MinLengthAttribute? minLengthAttr = typeAttributes?.OfType<MinLengthAttribute>().FirstOrDefault();

            // Handle arrays
            if (underlyingType.IsArray)
            {
                // The element schema is built without the outer attributes, so a MinLength on the
                // array becomes minItems here and never reaches the items.
                Type elementType = underlyingType.GetElementType()!;
                var schema = new Dictionary<string, object>
                {
                    ["type"] = "array",
                    ["items"] = BuildSchemaForType(elementType)
                };

                // Apply MinLength as minItems for arrays
                if (minLengthAttr != null)
                {
                    // Length is copied as given; a MinLength of 3 on int[] yields
                    // {"type":"array","items":{"type":"integer"},"minItems":3}.
                    schema["minItems"] = minLengthAttr.Length;
                }

                return schema;
            }

            // Handle generic collections (List<T>, IEnumerable<T>, ICollection<T>, IList<T>)
            if (underlyingType.IsGenericType)
            {
                // Only these four definitions are treated as collections; HashSet<T>,
                // IReadOnlyList<T> and other generic types fall through to the primitive and
                // object checks below.
                Type genericTypeDef = underlyingType.GetGenericTypeDefinition();

                // Handle List<T>, IList<T>, IEnumerable<T>, ICollection<T>
                if (genericTypeDef == typeof(List<>) ||
                    genericTypeDef == typeof(IList<>) ||
                    genericTypeDef == typeof(IEnumerable<>) ||
                    genericTypeDef == typeof(ICollection<>))
                {
                    // A closed List<int> has exactly one generic argument, so index 0 is always
                    // the element type.
                    Type elementType = underlyingType.GetGenericArguments()[0];

                    // Build the schema with the element type
                    var schema = new Dictionary<string, object>
                    {
                        ["type"] = "array",
                        ["items"] = BuildSchemaForType(elementType)
                    };

                    // Apply MinLength as minItems for collections
                    if (minLengthAttr != null)
                    {
                        schema["minItems"] = minLengthAttr.Length;
                    }

                    return schema;
                }

                // Handle Dictionary<string, T>
                if (genericTypeDef == typeof(Dictionary<,>))
                {
                    Type[] genericArgs = underlyingType.GetGenericArguments();
                    // Dictionaries whose key is not string skip this branch and, being classes,
                    // end up described by their public properties.
                    if (genericArgs[0] == typeof(string))
                    {
                        Type valueType = genericArgs[1];
                        // The value type's schema sits under "additionalProperties", so
                        // Dictionary<string, int> produces
                        // {"type":"object","additionalProperties":{"type":"integer"}}.
                        var schema = new Dictionary<string, object>
                        {
                            ["type"] = "object",
                            ["additionalProperties"] = BuildSchemaForType(valueType)
                        };

                        return schema;
                    }
                }
            }

            // Handle primitive types
            Dictionary<string, object>? primitiveSchema = GetPrimitiveJsonSchema(underlyingType, typeAttributes);
            // Primitives are checked before the class test because string is a class and would
            // otherwise be described by its properties.
            if (primitiveSchema != null)
            {
                return primitiveSchema;
            }

            // Handle complex objects recursively - use underlying type to build schema
            if (underlyingType.IsClass && underlyingType != typeof(string))
            {
                // A type already being described further up is given as a plain object, so a
                // property that refers back to its own type ends the recursion.
                typesInProgress ??= new HashSet<Type>();
                if (!typesInProgress.Add(underlyingType))
                {
                    return new Dictionary<string, object> { ["type"] = "object" };
                }
                try
                {
                    return BuildObjectSchema(underlyingType);
                }
                finally
                {
                    typesInProgress.Remove(underlyingType);
                }
            }

            // Fallback to string for unknown types
            return new Dictionary<string, object> { ["type"] = "string" };
        }

        /// <summary>
        /// Gets the JSON schema representation for primitive types, enums and JsonElement.
        /// </summary>
        /// <param name="type">The primitive type to get schema for.</param>
        /// <param name="typeAttributes">Optional type-level attributes (e.g., MinLength for strings).</param>
        /// <returns>The JSON schema dictionary for primitive types, or null if not a primitive.</returns>
        private static Dictionary<string, object>? GetPrimitiveJsonSchema(Type type, List<Attribute>? typeAttributes = null)
        {
            var schema = new Dictionary<string, object>();

            // Check for MinLength attribute on the type (for strings with minLength constraint)
            MinLengthAttribute? minLengthAttr = typeAttributes?.OfType<MinLengthAttribute>().FirstOrDefault();

            // Matching is by simple Name, so any type in another namespace that happens to be
            // called String or Int32 maps here as well.
            switch (type.Name)
            {
                case nameof(String):
                    schema["type"] = "string";
                    // Apply MinLength as minLength for strings
                    if (minLengthAttr != null)
                    {
                        schema["minLength"] = minLengthAttr.Length;
                    }
                    break;
                case nameof(UInt32):
                case nameof(UInt64):
                case nameof(UInt16):
                case nameof(Int32):
                case nameof(Int64):
                case nameof(Int16):
                case nameof(SByte):
                case nameof(Byte):
                    // Only the JSON type is given; no minimum or maximum is emitted, so a client
                    // may send values that overflow the narrower types.
                    schema["type"] = "integer";
                    break;
                case nameof(Double):
                case nameof(Single):
                case nameof(Decimal):
                    schema["type"] = "number";
                    break;
                case nameof(Boolean):
                    schema["type"] = "boolean";
                    break;
                default:
                    if (type.IsEnum)
                    {
                        // Enums carry only the list of member names with no "type", matching the
                        // case-insensitive name parsing in ConvertJsonElementToType.
                        schema["enum"] = Enum.GetNames(type);
                    }
                    else if (type == typeof(JsonElement))
                    {
                        // JsonElement is passed through unconverted at run time, so it is
                        // advertised as an open object.
                        schema["type"] = "object";
                    }
                    else
                    {
                        // Null tells BuildSchemaForType to try the object or string fallback
                        // instead.
                        return null;
                    }
                    break;
            }

            return schema;
        }

        /// <summary>
        /// Builds a JSON schema object from a class type by analyzing its properties.
        /// </summary>
        private static Dictionary<string, object> BuildObjectSchema(Type type)
        {
            var schema = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = new Dictionary<string, object>(),
                ["required"] = new List<string>()
            };

            var properties = (Dictionary<string, object>)schema["properties"];
            var required = (List<string>)schema["required"];

            // Get all public instance properties from the type
            PropertyInfo[] typeProperties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo propInfo in typeProperties)
            {
                // Read-only properties are left out because the deserializer cannot set them.
                if (propInfo.CanWrite)
                {
                    DescriptionAttribute? propertyDescriptionAttribute = propInfo.GetCustomAttribute<DescriptionAttribute>();

                    // Build schema with the property's attributes so MinLength can be applied
                    object propertySchema = BuildSchemaForType(propInfo.PropertyType, propInfo.GetCustomAttributes().ToList());
                    // Every branch of BuildSchemaForType returns a dictionary, so the description
                    // is always attached in practice.
                    if (propertySchema is Dictionary<string, object> dictSchema)
                    {
                        // Without a DescriptionAttribute the name is used, for example "Property
                        // Count".
                        dictSchema["description"] = propertyDescriptionAttribute?.Description ?? $"Property {propInfo.Name}";
                    }

                    properties[propInfo.Name] = propertySchema;

                    // Track required properties
                    bool isRequired = IsPropertyRequired(propInfo);
                    if (isRequired)
                    {
                        required.Add(propInfo.Name);
                    }

                }
            }

            return schema;
        }


        /// <summary>
        /// Determines if a property is required based on its attributes and type.
        /// </summary>
        private static bool IsPropertyRequired(PropertyInfo property)
        {
            // Check for Required attribute
            if (property.GetCustomAttribute<RequiredAttribute>() != null)
            {
                return true;
            }

            // Non-nullable value types are always required
            if (!IsNullableType(property.PropertyType))
            {
                // Any non-nullable value type is required even without [Required], since an
                // omitted value could only become its default.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if a type is nullable (can handle null values).
        /// Checks both nullable value types (int?, bool?) and reference types.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <returns>True if the type is nullable, false otherwise.</returns>
        private static bool IsNullableType(Type type)
        {
            // Reference types are always nullable
            if (!type.IsValueType)
            {
                // Nullable reference annotations are not checked, so a string property is optional
                // unless it carries [Required].
                return true;
            }

            // Nullable value types (int?, bool?)
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// Converts a JsonElement to the specified target type, handling nullable types appropriately.
        /// </summary>
        /// <param name="jsonElement">The JSON element to convert.</param>
        /// <param name="targetType">The target type to convert to.</param>
        /// <returns>The converted object.</returns>
        internal static object? ConvertJsonElementToType(JsonElement jsonElement, Type targetType)
        {
            // Handle nullable types by getting the underlying type
            Type underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            // Handle null values for nullable types
            if (jsonElement.ValueKind == JsonValueKind.Null)
            {
                // Null JSON maps to null for reference types; for a value type the instance below
                // is the default of targetType.
                if (!underlyingType.IsValueType)
                {
                    return null; // Reference type can be null
                }
                // For int? this is null, but for a plain int it is 0, so a JSON null becomes zero
                // instead of failing.
                return Activator.CreateInstance(targetType); // Nullable value type
            }

            // Handle JsonElement passthrough
            if (underlyingType == typeof(JsonElement))
            {
                return jsonElement;
            }

            // Handle arrays
            if (underlyingType.IsArray && jsonElement.ValueKind == JsonValueKind.Array)
            {
                Type elementType = underlyingType.GetElementType()!;
                int arrayLength = jsonElement.GetArrayLength();
                // The length is read first so the array can be allocated once and filled by index.
                Array typedArray = Array.CreateInstance(elementType, arrayLength);

                int index = 0;
                foreach (JsonElement element in jsonElement.EnumerateArray())
                {
                    object? convertedElement = ConvertJsonElementToType(element, elementType);
                    typedArray.SetValue(convertedElement, index++);
                }
                return typedArray;
            }

            // Handle Dictionary<string, T> types
            if (underlyingType.IsGenericType &&
                underlyingType.GetGenericTypeDefinition() == typeof(Dictionary<,>) &&
                underlyingType.GetGenericArguments()[0] == typeof(string) &&
                jsonElement.ValueKind == JsonValueKind.Object)
            {
                Type valueType = underlyingType.GetGenericArguments()[1];
                // Even if the declared type derives from Dictionary, the result is always a plain
                // Dictionary<string, T>.
                Type dictType = typeof(Dictionary<,>).MakeGenericType(typeof(string), valueType);
                IDictionary dict = (IDictionary)Activator.CreateInstance(dictType)!;

                foreach (JsonProperty prop in jsonElement.EnumerateObject())
                {
                    object? convertedValue = ConvertJsonElementToType(prop.Value, valueType);
                    // Add throws on a repeated key, so an object containing the same property name
                    // twice makes the conversion fail.
                    dict.Add(prop.Name, convertedValue);
                }
                return dict;
            }

            // Handle List<T>, IList<T>, IEnumerable<T>, ICollection<T> types
            if (underlyingType.IsGenericType && jsonElement.ValueKind == JsonValueKind.Array)
            {
                Type genericTypeDef = underlyingType.GetGenericTypeDefinition();
                if (genericTypeDef == typeof(List<>) ||
                    genericTypeDef == typeof(IList<>) ||
                    genericTypeDef == typeof(IEnumerable<>) ||
                    genericTypeDef == typeof(ICollection<>))
                {
                    Type elementType = underlyingType.GetGenericArguments()[0];
                    // A List<T> is created for every interface form, since it implements IList<T>,
                    // ICollection<T> and IEnumerable<T>.
                    Type listType = typeof(List<>).MakeGenericType(elementType);
                    IList list = (IList)Activator.CreateInstance(listType)!;

                    // Convert each element in the JSON array
                    foreach (JsonElement element in jsonElement.EnumerateArray())
                    {
                        object? convertedElement = ConvertJsonElementToType(element, elementType);
                        list.Add(convertedElement);
                    }
                    return list;
                }
            }

            // Handle enums
            if (underlyingType.IsEnum)
            {
                if (jsonElement.ValueKind == JsonValueKind.String)
                {
                    string? stringValue = jsonElement.GetString();
                    // GetString is non-null here because the kind is String; an unknown name
                    // throws, while a numeric string such as "2" is accepted by Enum.Parse.
                    return Enum.Parse(underlyingType, stringValue!, ignoreCase: true);
                }
                else if (jsonElement.ValueKind == JsonValueKind.Number)
                {
                    // Numbers must fit in Int32; a value with no named member is still returned
                    // unchecked.
                    int intValue = jsonElement.GetInt32();
                    return Enum.ToObject(underlyingType, intValue);
                }
            }

            // Handle primitive types
            if (underlyingType == typeof(string))
            {
                // Anything other than a JSON string, such as a number, becomes an empty string
                // instead of its text.
                return jsonElement.ValueKind == JsonValueKind.String
                    ? jsonElement.GetString()!
                    : string.Empty;
            }
            if (underlyingType == typeof(int))
            {
                // These getters throw when the JSON kind or range does not match, for example 3.5
                // for an int.
                return jsonElement.GetInt32();
            }
            if (underlyingType == typeof(long))
            {
                return jsonElement.GetInt64();
            }
            if (underlyingType == typeof(bool))
            {
                return jsonElement.GetBoolean();
            }
            if (underlyingType == typeof(double))
            {
                return jsonElement.GetDouble();
            }
            if (underlyingType == typeof(ulong))
            {
                return jsonElement.GetUInt64();
            }

            // Handle complex objects by deserializing from JSON
            return JsonSerializer.Deserialize(jsonElement.GetRawText(), targetType, ToolArgumentJsonDeserializeOptions);
        }


        // Types whose object schema is currently being built on this thread
        [ThreadStatic]
        private static HashSet<Type>? typesInProgress;

        // Reuse the same JsonSerializerOptions instance for tool argument deserialization
        private static readonly JsonSerializerOptions ToolArgumentJsonDeserializeOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };
    }
}
