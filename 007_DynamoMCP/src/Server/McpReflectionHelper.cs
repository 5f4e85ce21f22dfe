using System.ComponentModel;
using System.Reflection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Dynamo.MCP.Server
{
    /// <summary>
    /// Helper class for MCP reflection operations to discover tools and prompts.
    /// </summary>
    internal static class McpReflectionHelper
    {
        /// <summary>
        /// Guards toolMethodCache so a rebuild and a lookup never run at the same time.
        /// </summary>
        private static readonly object toolDefinitionCacheLock = new();
        internal static readonly Dictionary<string, MethodInfo> toolMethodCache = new();

        /// <summary>
        /// Gets all types decorated with a specific attribute.
        /// </summary>
        /// <typeparam name="T">The attribute type to search for.</typeparam>
        /// <returns>Enumerable of types decorated with the attribute.</returns>
        internal static IEnumerable<Type> GetTypesWithAttribute<T>() where T : Attribute
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Only the executing assembly is scanned, so tool and prompt types defined elsewhere
            // are never found.
            return assembly.GetTypes().Where(t => t.GetCustomAttribute<T>() != null);
        }

        /// <summary>
        /// Gets all static methods with a specific attribute from a type.
        /// </summary>
        /// <typeparam name="T">The attribute type to search for.</typeparam>
        /// <param name="type">The type to search in.</param>
        /// <returns>Enumerable of methods with the specified attribute.</returns>
        internal static IEnumerable<MethodInfo> GetStaticMethodsWithAttribute<T>(Type type) where T : Attribute
        {
            // Only public static methods qualify; an instance method with the attribute is
            // ignored.
            return type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => GetAttribute<T>(m) != null);
        }

        /// <summary>
        /// Gets the attribute of specified type from MethodInfo.
        /// </summary>
        /// <typeparam name="T">The attribute type to retrieve.</typeparam>
        /// <param name="method">The method to get attribute from.</param>
        /// <returns>The attribute instance or null if not found.</returns>
        internal static T? GetAttribute<T>(MethodInfo method) where T : Attribute
        {
            return method.GetCustomAttribute<T>();
        }

        /// <summary>
        /// Gets all tool definitions from registered tool types and caches method info.
        /// </summary>
        /// <returns>Array of tool definition objects.</returns>
        internal static object[] GetToolDefinitions()
        {
            lock (toolDefinitionCacheLock)
            {
                var definitions = new List<object>();
                // The cache is rebuilt on every call so FindToolMethod matches the last
                // definitions returned.
                toolMethodCache.Clear();

                foreach (Type type in GetTypesWithAttribute<McpServerToolTypeAttribute>())
                {
                    foreach (MethodInfo method in GetStaticMethodsWithAttribute<McpServerToolAttribute>(type))
                    {
                        McpServerToolAttribute? toolAttr = GetAttribute<McpServerToolAttribute>(method);
                        DescriptionAttribute? descAttr = GetAttribute<DescriptionAttribute>(method);

                        if (toolAttr != null)
                        {
                            // TryAdd keeps the first method for a duplicate name, but both still
                            // get a definition, so a listed tool may dispatch to a different
                            // method.
                            toolMethodCache.TryAdd(toolAttr.Name, method);
                            // Anonymous objects are used so the lowercase member names serialize
                            // directly as the protocol's field names.
                            definitions.Add(new
                            {
                                name = toolAttr.Name,
                                description = descAttr?.Description ?? $"Execute {toolAttr.Name}",
                                inputSchema = DynamoMcpServer.BuildInputSchemaFromMethod(method)
                            });
                        }
                    }
                }

                return definitions.ToArray();
            }
        }

        /// <summary>
        /// Gets all prompt definitions from registered prompt types.
        /// </summary>
        /// <returns>Array of prompt definition objects.</returns>
        internal static Prompt[] GetPromptDefinitions()
        {
            // Unlike tools, prompts are neither cached nor locked; each call scans again.
            var definitions = new List<Prompt>();

            foreach (Type type in GetTypesWithAttribute<McpServerPromptTypeAttribute>())
            {
                foreach (MethodInfo method in GetStaticMethodsWithAttribute<McpServerPromptAttribute>(type))
                {
                    McpServerPromptAttribute? promptAttr = GetAttribute<McpServerPromptAttribute>(method);
                    DescriptionAttribute? descAttr = GetAttribute<DescriptionAttribute>(method);

                    if (promptAttr != null)
                    {
                        definitions.Add(new Prompt
                        {
                            Name = promptAttr.Name,
                            Description = descAttr?.Description
                        });
                    }
                }
            }

            return definitions.ToArray();
        }

        /// <summary>
        /// Finds a tool method by name from the cached tool methods.
        /// </summary>
        /// <param name="toolName">The name of the tool to find.</param>
        /// <returns>The MethodInfo for the tool or null if not found.</returns>
        internal static MethodInfo? FindToolMethod(string toolName)
        {
            lock (toolDefinitionCacheLock)
            {
                // Returns null until GetToolDefinitions has run at least once, because the cache
                // starts empty.
                return toolMethodCache.GetValueOrDefault(toolName);
            }
        }
    }
}
