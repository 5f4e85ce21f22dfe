// Stand-in for the Assistant SDK's managed wrapper (Autodesk.ADPDesktopSDK): not the SDK, only the members
// this project calls, written from its callers. It keeps the callbacks, panels and MCP server entries it
// is given and hands UI messages to them; it has no Assistant service behind it and grants nothing else.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Autodesk.ADPDesktopSDK
{
    /// <summary>Return codes of the SDK calls.</summary>
    public static class Constant
    {
        public const int T_OK = 0;
        public const int T_FAILED = 1;
        public const int T_NOT_FOUND = 2;
        public const int T_INVALID_ARGUMENT = 4;
        public const int T_NOT_AVAILABLE = 5;
    }

    /// <summary>A JSON value: an object (the parameterless constructor), a string or a number.</summary>
    public sealed class JsonValue
    {
        internal readonly JsonNode Node;

        public JsonValue() : this(new JsonObject()) { }

        internal JsonValue(JsonNode node) { Node = node; }

        /// <summary>A member of an object; null when absent. A node already placed elsewhere is copied.</summary>
        public JsonValue this[string key]
        {
            get => Node is JsonObject o && o[key] is JsonNode n ? new JsonValue(n) : null;
            set => ((JsonObject)Node)[key] = value?.Node.Parent == null ? value?.Node : value.Node.DeepClone();
        }

        public static implicit operator JsonValue(string value) =>
            value == null ? null : new JsonValue(System.Text.Json.Nodes.JsonValue.Create(value));

        public static implicit operator JsonValue(int value) => new JsonValue(System.Text.Json.Nodes.JsonValue.Create(value));

        /// <summary>The member's value as T, or default when it is absent or of another kind.</summary>
        public T GetObjectForKey<T>(string key) =>
            Node is JsonObject o && o[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<T>(out var t) ? t : default;

        internal IEnumerable<KeyValuePair<string, JsonNode>> Members => Node as JsonObject ?? new JsonObject();

        /// <summary>A string renders as itself, anything else as JSON text.</summary>
        public override string ToString() =>
            Node is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s : Node.ToJsonString();
    }

    /// <summary>What a client registers to receive the messages of the Assistant's UI.</summary>
    public abstract class CallbackInterface
    {
        public abstract int HandleMessageFromUI(string panelId, string message, JsonValue args, out JsonValue outResult);
    }

    public static class ADPDesktopSDKAPI
    {
        public enum UpdateType { AAU_UpdateType_Register, AAU_UpdateType_UnRegister }

        private static readonly object Gate = new();
        private static readonly Dictionary<string, CallbackInterface> Callbacks = new();
        private static readonly Dictionary<string, JsonValue> Panels = new();
        private static readonly Dictionary<string, JsonNode> McpServers = new();
        private static int _panelCount;

        /// <summary>The MCP server entries registered now, by name, as JSON text.</summary>
        public static IReadOnlyDictionary<string, string> RegisteredMcpServers
        {
            get { lock (Gate) return McpServers.ToDictionary(p => p.Key, p => p.Value.ToJsonString()); }
        }

        /// <summary>The Assistant's web address: there is no Assistant service behind this stand-in.</summary>
        public static int GetAssistantURL(out string url, JsonValue optionalParameters)
        {
            url = null;
            return Constant.T_NOT_AVAILABLE;
        }

        public static int CallbackRegister(string id, CallbackInterface callback, string type, JsonValue options)
        {
            if (callback == null || string.IsNullOrEmpty(type)) return Constant.T_INVALID_ARGUMENT;
            lock (Gate) Callbacks[type] = callback;
            return Constant.T_OK;
        }

        public static int PanelCreateAssistant(out string panelId, JsonValue optionalParameters, IntPtr parentWindow)
        {
            lock (Gate)
            {
                panelId = "panel-" + ++_panelCount;
                Panels[panelId] = optionalParameters ?? new JsonValue();
            }
            return Constant.T_OK;
        }

        public static int PanelShow(string panelId, bool show)
        {
            lock (Gate) return panelId != null && Panels.ContainsKey(panelId) ? Constant.T_OK : Constant.T_NOT_FOUND;
        }

        public static int PanelDestroy(string panelId)
        {
            lock (Gate) return panelId != null && Panels.Remove(panelId) ? Constant.T_OK : Constant.T_NOT_FOUND;
        }

        /// <summary>
        /// Registers or removes the entries under args["mcpServers"]. A registered entry needs a "url" or an
        /// in-process "callback"; one without either is refused and nothing of the call is kept.
        /// </summary>
        public static int UpdateMCPServer(JsonValue args, UpdateType type)
        {
            if (args?["mcpServers"]?.Node is not JsonObject servers) return Constant.T_INVALID_ARGUMENT;
            lock (Gate)
            {
                if (type == UpdateType.AAU_UpdateType_Register &&
                    servers.Any(s => s.Value?["url"] == null && s.Value?["callback"] == null))
                    return Constant.T_INVALID_ARGUMENT;
                foreach (var (name, entry) in servers)
                {
                    if (type == UpdateType.AAU_UpdateType_Register) McpServers[name] = entry.DeepClone();
                    else McpServers.Remove(name);
                }
            }
            return Constant.T_OK;
        }

        /// <summary>
        /// Delivers a message as the Assistant's UI sends it ({"method", "args", "panelId"}). "mcpExecute"
        /// goes to each named server's in-process callback, the replies keyed by server name; a server with
        /// none leaves the message to the registered UI callback, as every other method does.
        /// </summary>
        public static int ExecuteMessageFromUI(JsonValue message, out JsonValue result)
        {
            result = new JsonValue();
            var method = message?.GetObjectForKey<string>("method");
            var args = message?["args"] ?? new JsonValue();
            if (method == "mcpExecute" && args["mcpServers"] is { } calls)
            {
                var routed = new List<(string Name, IntPtr Callback, string Request)>();
                lock (Gate)
                {
                    foreach (var (name, request) in calls.Members)
                    {
                        if (McpServers.TryGetValue(name, out var entry) &&
                            long.TryParse(entry["callback"]?.GetValue<string>(), out var address))
                            routed.Add((name, new IntPtr(address), request?.ToJsonString()));
                    }
                }
                if (routed.Count > 0)
                {
                    foreach (var (name, callback, request) in routed)
                    {
                        var reply = CallServer(callback, request);
                        if (reply == null) return Constant.T_FAILED;
                        result[name] = new JsonValue(JsonNode.Parse(reply));
                    }
                    return Constant.T_OK;
                }
            }
            CallbackInterface ui;
            lock (Gate) Callbacks.TryGetValue("AAUI", out ui);
            if (ui == null) return Constant.T_NOT_FOUND;
            var code = ui.HandleMessageFromUI(message?.GetObjectForKey<string>("panelId"), method, args, out var outResult);
            result = outResult;
            return code;
        }

        // An in-process server entry's "callback" field is the address of a function that takes a UTF-8
        // JSON-RPC request and returns a UTF-8 reply allocated with CoTaskMem (zero when none).
        private static unsafe string CallServer(IntPtr callback, string request)
        {
            var input = Marshal.StringToCoTaskMemUTF8(request);
            try
            {
                var output = ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr>)callback)(input);
                if (output == IntPtr.Zero) return null;
                try { return Marshal.PtrToStringUTF8(output); }
                finally { Marshal.FreeCoTaskMem(output); }
            }
            finally { Marshal.FreeCoTaskMem(input); }
        }
    }
}
