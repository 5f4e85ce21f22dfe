using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Autodesk.ADPDesktopSDK;

namespace Dynamo.PridaTix
{
    /// <summary>
    /// Carries the Assistant's in-process calls to dynamo-mcp: the SDK calls the callback that this bridge
    /// puts in the server entry, and the bridge forwards each JSON-RPC envelope to DynamoMCP's request pipe
    /// and hands back its reply.
    /// </summary>
    internal sealed class InProcessMcpBridge : IDisposable
    {
        // Takes a UTF-8 JSON-RPC request; returns the UTF-8 reply allocated with CoTaskMem, which the SDK
        // frees, or zero when DynamoMCP could not be reached.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr McpExecuteCallback(IntPtr requestUtf8);

        private const int PipeConnectTimeoutMs = 2000;

        private readonly string _serverName;
        private readonly string _rpcPipe;
        // Held for the bridge's lifetime so the function pointer given to the SDK stays valid.
        private readonly McpExecuteCallback _callback;
        private int _callCount;
        private volatile bool _disposed;

        public InProcessMcpBridge(string serverName, string rpcPipe)
        {
            _serverName = serverName;
            _rpcPipe = rpcPipe;
            _callback = OnExecute;
        }

        public Action<string> Log { get; set; }

        /// <summary>How many calls the SDK has routed into this bridge.</summary>
        public int CallCount => Volatile.Read(ref _callCount);

        /// <summary>True when the loaded SDK filled the callback fields itself (newer wrappers can).</summary>
        public bool UsesSdkFillCallbackEntry { get; private set; }

        /// <summary>Puts this bridge's callback into a server entry, through the SDK's own helper when it has one.</summary>
        public void FillCallbackEntry(JsonValue entry)
        {
            var pointer = Marshal.GetFunctionPointerForDelegate(_callback);
            var sdkFill = typeof(ADPDesktopSDKAPI).GetMethod("FillCallbackEntry", new[] { typeof(JsonValue), typeof(IntPtr) });
            UsesSdkFillCallbackEntry = sdkFill != null;
            if (sdkFill != null)
                sdkFill.Invoke(null, new object[] { entry, pointer });
            else
                entry["callback"] = pointer.ToInt64().ToString();
        }

        private IntPtr OnExecute(IntPtr requestUtf8)
        {
            Interlocked.Increment(ref _callCount);
            if (_disposed)
                return IntPtr.Zero;
            try
            {
                return Marshal.StringToCoTaskMemUTF8(SendOverPipe(_rpcPipe, Marshal.PtrToStringUTF8(requestUtf8)));
            }
            catch (Exception ex)
            {
                Log?.Invoke($"{_serverName} in-process call could not reach {_rpcPipe} ({ex.GetType().Name}: {ex.Message}).");
                return IntPtr.Zero;
            }
        }

        /// <summary>Sends one JSON-RPC request as a line on DynamoMCP's request pipe and returns the line it answers.</summary>
        public static string SendOverPipe(string pipe, string request)
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
            client.Connect(PipeConnectTimeoutMs);
            var line = Encoding.UTF8.GetBytes(request + "\n");
            client.Write(line, 0, line.Length);
            client.Flush();
            using var reader = new StreamReader(client, new UTF8Encoding(false));
            return reader.ReadLine() ?? throw new IOException("the request pipe closed without a reply");
        }

        public void Dispose() => _disposed = true;
    }
}
