/*
 * Validates MCP bearer tokens through a native identity wrapper library and reports at startup
 * whether that validation tier can work. The static constructor installs a DLL import resolver,
 * and Initialize binds and initializes the wrapper once. Validate and ValidateWithVerdict send a
 * JSON request through ProcessMessage, parse the JSON reply, retry only the transient status 3104
 * and free the native reply. SelfTest either checks whether the mapped Identity SDK exports the
 * MCP validation function or, when an environment variable enables it, validates a deliberately
 * invalid probe token and grades the verdict. syncRoot guards isUsable and initializeAttempted and
 * is held across each call into the wrapper; Shutdown finalizes the wrapper so Initialize can run
 * again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Dynamo.MCP.Server
{
    internal static class IdsdkValidator
    {
        /// <summary>
        /// One name serves three uses: the DllImport attributes, the resolver's ordinal match and
        /// the GetModuleHandle lookup (with ".dll" appended). Changing it in one place alone breaks
        /// the others.
        /// </summary>
        private const string LibraryName = "AdpSDKIdentityWrapper";
        /// <summary>
        /// Message name passed to ProcessMessage for every validation; it also appears in the
        /// failure reasons.
        /// </summary>
        private const string ValidateMessage = "ValidateMCPToken";

        // AdskIdentitySDK.dll is the Autodesk Identity SDK behind the ADP wrapper.
        private const string IdsdkModuleName = "AdskIdentitySDK.dll";

        /// <summary>
        /// Serializes Initialize, Shutdown and every native validation call, so the wrapper is
        /// never finalized while a message is in flight.
        /// </summary>
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Makes Initialize one-shot: once set, later calls return the cached isUsable until
        /// Shutdown clears it.
        /// </summary>
        private static bool initializeAttempted;
        private static bool isUsable;
        /// <summary>
        /// Written by the resolver when the runtime binds the wrapper; it stays null if neither
        /// search path finds the library.
        /// </summary>
        private static string resolvedLibraryPath;

        // IDSDK error codes reported by idsdk_mcp_validate_token.
        private const int IdsdkSdkNotInitialized = 2000;     // SDK-level
        private const int IdsdkApiNotSupported = 3071;       // SDK-level (installed IM has no MCP validation API)
        private const int IdsdkClientObjectInvalid = 3005;   // SDK-level (could not load IM client)
        private const int IdsdkMcpTokenExpired = 3101;       // token-level
        private const int IdsdkMcpServerMismatch = 3103;     // token-level (audience)
        private const int IdsdkMcpTokenInvalid = 3105;       // token-level (format/signature)
        private const int IdsdkMcpFailedToValidate = 3104;   // transient (no usable JWKS key)

        // Total attempts for one logical validation, counting the first.
        internal const int MaxValidateAttempts = 3;

        // Gap before each retry: 120 ms after the first attempt, then 380 ms.
        private static readonly int[] retryBackoffMs = { 120, 380 };

        /// <summary>
        /// The three probe segments are fixed, and the signature segment is plain text rather than
        /// a real signature. Any validator that checks signatures must reject the token, which is
        /// what the deep self-test relies on.
        /// </summary>
        private const string probeHeaderJson = "{\"alg\":\"RS256\",\"typ\":\"JWT\"}";
        private const string probePayloadJson = "{\"iss\":\"dynamo-mcp-selftest\",\"aud\":\"dynamo-mcp-selftest\",\"exp\":1000000000}";
        private const string probeSignature = "dynamo-mcp-selftest-not-a-signature";

        // Wording shared by the Unhealthy results below.
        private const string assistantConsequence =
            "PridaTix will not be able to drive Dynamo until this is resolved.";
        /// <summary>
        /// Appended to every message about an IDSDK failure that still leaves the JWKS path
        /// available.
        /// </summary>
        private const string fallbackConsequence =
            "This is not fatal: bearer tokens are instead verified against the issuing authority's " +
            "published JWKS, so PridaTix can still drive Dynamo. " +
            "Tokens will be rejected only if that verification also fails.";

        /// <summary>
        /// Read by IsDeepSelfTestEnabled on each SelfTest call, so changing it takes effect without
        /// a restart.
        /// </summary>
        private const string deepSelfTestEnvVar = "DYNAMO_MCP_IDSDK_DEEP_SELFTEST";
        private const string mcpValidateTokenExport = "idsdk_mcp_validate_token";

        /// <summary>
        /// GetModuleHandle only returns a handle for a module already mapped into the process and
        /// never loads one, so these lookups have no side effects.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandle")]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetModuleFileName")]
        private static extern uint GetModuleFileName(IntPtr hModule, [Out] char[] lpFilename, uint nSize);

        /// <summary>
        /// Export names are narrow strings, so this import marshals the name as ANSI, with best-fit
        /// character mapping turned off.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false, EntryPoint = "GetProcAddress")]
        private static extern IntPtr GetProcAddress(
            IntPtr hModule,
            [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

        /// <summary>
        /// The first call to any of these imports triggers the resolver; Initialize treats a return
        /// of 0 as success.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
                   EntryPoint = "Initialize_AdpSDKIdentityWrapper")]
        private static extern int Initialize_AdpSDKIdentityWrapper();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
                   EntryPoint = "Finalize_AdpSDKIdentityWrapper")]
        private static extern int Finalize_AdpSDKIdentityWrapper();

        /// <summary>
        /// Returns a pointer to a wrapper-owned ANSI JSON string, or zero. Every non-zero result
        /// must be handed back to FreeMessage, which ValidateOnce does in its finally block.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
                   EntryPoint = "ProcessMessage_AdpSDKIdentityWrapper")]
        private static extern IntPtr ProcessMessage_AdpSDKIdentityWrapper(
            [MarshalAs(UnmanagedType.LPStr)] string msg,
            [MarshalAs(UnmanagedType.LPStr)] string msgData);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
                   EntryPoint = "FreeMessage_AdpSDKIdentityWrapper")]
        private static extern void FreeMessage_AdpSDKIdentityWrapper(IntPtr msgResult);

        /// <summary>
        /// The static constructor runs before any static member is touched, so the resolver is
        /// registered before the first P/Invoke binds.
        /// </summary>
        static IdsdkValidator()
        {
            // Route the P/Invokes above at whichever AdpSDKIdentityWrapper.dll the normal
            // search finds, or the one an ADP host keeps under
            // %CommonProgramFiles%\Autodesk\AdpDesktopSDK\bin; failure is reported through
            // Initialize(), not here.
            NativeLibrary.SetDllImportResolver(typeof(IdsdkValidator).Assembly, ResolveWrapperLibrary);
        }

        /// <summary>
        /// The runtime calls this for each DllImport library name in the assembly the first time it
        /// is bound; returning IntPtr.Zero lets the runtime continue with its default probing.
        /// </summary>
        private static IntPtr ResolveWrapperLibrary(
            string libraryName,
            Assembly assembly,
            DllImportSearchPath? searchPath)
        {
            // Other imports in this assembly resolve through their normal path.
            if (!string.Equals(libraryName, LibraryName, StringComparison.Ordinal))
            {
                // Zero hands the kernel32 imports and any others back to the runtime's default
                // loader.
                return IntPtr.Zero;
            }

            // Found through the default search: use that copy.
            if (NativeLibrary.TryLoad(libraryName, assembly, searchPath, out IntPtr loaded))
            {
                // Only fills the path if nothing recorded one earlier; the default search gives no
                // file path, so a marker string is stored instead.
                if (resolvedLibraryPath == null)
                {
                    resolvedLibraryPath = "(already loaded in process)";
                }
                return loaded;
            }

            // Fall back to the ADP Desktop SDK install folder.
            string commonProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            // Example: with CommonProgramFiles at C:\Program Files\Common Files, the candidate is
            // C:\Program Files\Common Files\Autodesk\AdpDesktopSDK\bin\AdpSDKIdentityWrapper.dll.
            string candidate = Path.Combine(
                commonProgramFiles, "Autodesk", "AdpDesktopSDK", "bin",
                libraryName + ".dll");
            if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out IntPtr direct))
            {
                resolvedLibraryPath = candidate;
                return direct;
            }

            // If both searches fail, the runtime's own probing then throws DllNotFoundException
            // from the first wrapper call, which Initialize catches and records.
            return IntPtr.Zero;
        }

        public static bool IsUsable
        {
            get { lock (syncRoot) { return isUsable; } }
        }

        /// <summary>
        /// Assigned only inside Initialize under syncRoot; null after a successful initialization
        /// and before Initialize has run.
        /// </summary>
        public static string LastInitializationError { get; private set; }

        /// <summary>
        /// Path of the AdpSDKIdentityWrapper.dll this process bound through the resolver,
        /// or null if it could not be located or has not run yet.
        /// </summary>
        public static string ResolvedLibraryPath
        {
            get { lock (syncRoot) { return resolvedLibraryPath; } }
        }

        /// <summary>
        /// File version of the AdpSDKIdentityWrapper.dll mapped into this process,
        /// or null when it is not mapped or its version cannot be read.
        /// </summary>
        public static string ResolvedLibraryVersion
        {
            // Queried live from the OS on every read rather than cached, so it reflects whichever
            // copy is mapped at that moment.
            get { return ReadFileVersion(MappedWrapperPath()); }
        }

        /// <summary>
        /// On-disk path of the AdpSDKIdentityWrapper.dll this process has loaded, or null.
        /// </summary>
        private static string MappedWrapperPath()
        {
            // Any failure while querying the module, including a P/Invoke error, collapses to null
            // rather than propagating.
            try
            {
                IntPtr module = GetModuleHandle(LibraryName + ".dll");
                if (module == IntPtr.Zero)
                {
                    return null;
                }

                // GetModuleFileName reports truncation by returning the buffer size, so
                // grow the buffer until it fits.
                for (int size = 1024; size <= 32768; size *= 4)
                {
                    // The buffer tries 1024, 4096 and 16384 chars; the next size, 65536, exceeds
                    // the 32768 cap, so a path that fills all three ends at the final null return.
                    var buffer = new char[size];
                    uint written = GetModuleFileName(module, buffer, (uint)buffer.Length);
                    // Zero means the call itself failed, so no larger buffer will help.
                    if (written == 0)
                    {
                        return null;
                    }
                    // A count below the buffer length means the whole path fit; a count equal to
                    // it means truncation, so the loop grows the buffer.
                    if (written < (uint)buffer.Length)
                    {
                        return new string(buffer, 0, (int)written);
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ReadFileVersion(string path)
        {
            // Covers a null from MappedWrapperPath and a path whose file is no longer present.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            try
            {
                // FileVersion is whatever the version resource holds and can itself be null when
                // the file has no version resource.
                return FileVersionInfo.GetVersionInfo(path).FileVersion;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// One-line identification of the wrapper this process uses: its mapped path
        /// (or the resolver's path) plus its file version when known.
        /// </summary>
        internal static string DescribeWrapper()
        {
            // Prefers the path the OS reports for the mapped module over the resolver's record,
            // because the default search stores only a marker string.
            string mapped = MappedWrapperPath();
            string wrapper = mapped ?? ResolvedLibraryPath ?? "(unresolved)";
            // Only a mapped path yields a version; a resolver-only path or "(unresolved)" is
            // returned without brackets.
            string mappedVersion = ReadFileVersion(mapped);
            return mappedVersion == null ? wrapper : wrapper + " [" + mappedVersion + "]";
        }

        // Keeps the token itself out of any text that may be logged.
        private static string RedactTokens(string text, string token)
        {
            // Returns an empty string, not null, so callers can concatenate the result directly.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(token))
            {
                // Ordinal replace of the exact token string only; an encoded or partial copy in
                // the text is left as is.
                text = text.Replace(token, "<redacted-jwt>", StringComparison.Ordinal);
            }
            return text;
        }

        /// <summary>
        /// Milliseconds to wait before validation attempt <paramref name="completedAttempts"/> + 1,
        /// i.e. after that many attempts (1 or 2) have completed without a verdict.
        /// Attempts past the end of the schedule get no wait.
        /// </summary>
        internal static int RetryBackoffMilliseconds(int completedAttempts)
        {
            // Example: 1 gives 120 ms and 2 gives 380 ms; 0 or 3 fall outside the two-entry
            // schedule and give 0.
            if (completedAttempts < 1 || completedAttempts > retryBackoffMs.Length)
            {
                return 0;
            }
            return retryBackoffMs[completedAttempts - 1];
        }

        /// <summary>
        /// Whether a failed validation is worth another attempt. Only
        /// 3104 (IM_FAILED_TO_VALIDATE — Identity Manager had no usable public key for
        /// the signature) is treated as transient; token-level verdicts are final.
        /// </summary>
        internal static bool ShouldRetryValidation(int? statusCode, int completedAttempts)
        {
            // Example: status 3104 after attempt 1 or 2 retries; after attempt 3,
            // MaxValidateAttempts stops it. Any other status, including null, ends the loop
            // immediately.
            return statusCode == IdsdkMcpFailedToValidate
                && completedAttempts >= 1
                && completedAttempts < MaxValidateAttempts;
        }

        /// <summary>
        /// Whether <paramref name="statusCode"/> is an SDK or client-setup failure
        /// that says nothing about the token: the installed Identity Manager
        /// predates the MCP API, the host never initialized the SDK, the IM client
        /// could not be loaded, or IDSDK had no usable key to validate with (3104).
        /// </summary>
        internal static bool IsNonVerdictStatus(int? statusCode)
        {
            // 3104 is in both sets: it is retried, and its final failure is still
            // non-authoritative.
            switch (statusCode)
            {
                case IdsdkApiNotSupported:
                case IdsdkSdkNotInitialized:
                case IdsdkClientObjectInvalid:
                case IdsdkMcpFailedToValidate:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Accepts null so callers can pass a status that was missing from the response straight
        /// through.
        /// </summary>
        internal static string DescribeStatusCode(int? statusCode)
        {
            switch (statusCode)
            {
                case IdsdkSdkNotInitialized:
                    return "IDSDK " + statusCode + " IDSDK_E_SDK_NOT_INITIALIZED (SDK-level: nothing will validate until this is fixed)";
                case IdsdkClientObjectInvalid:
                    return "IDSDK " + statusCode + " IDSDK_E_IDSDK_CLIENT_OBJECT_INVALID (SDK-level: Identity Manager client could not be loaded)";
                case IdsdkApiNotSupported:
                    return "IDSDK " + statusCode + " IDSDK_E_API_NOT_SUPPORTED (SDK-level: installed Identity Manager has no MCP validation API)";
                case IdsdkMcpTokenExpired:
                    return "IDSDK " + statusCode + " IDSDK_E_MCP_TOKEN_EXPIRED (token-level: exp is in the past; not retried)";
                case IdsdkMcpServerMismatch:
                    return "IDSDK " + statusCode + " IDSDK_E_MCP_SERVER_MISMATCH (token-level: aud does not match the configured resource_id; not retried)";
                case IdsdkMcpFailedToValidate:
                    return "IDSDK " + statusCode + " IDSDK_E_MCP_FAILED_TO_VALIDATE (transient: Identity Manager had no usable JWKS public key)";
                case IdsdkMcpTokenInvalid:
                    return "IDSDK " + statusCode + " IDSDK_E_MCP_TOKEN_INVALID (token-level: malformed JWT or bad signature; not retried)";
                case null:
                    return "IDSDK reported no status_code";
                default:
                    return "IDSDK status_code " + statusCode;
            }
        }

        // Lists every mapped copy of the Identity SDK so the one that services
        // validation can be identified from a single log line.
        internal static string FormatIdsdkModuleInventory(System.Collections.Generic.IEnumerable<(string Path, string Version)> modules)
        {
            // A null list means the scan failed; an empty list means it ran but found no copies.
            // The two produce different messages.
            if (modules == null)
            {
                return "AdskIdentitySDK.dll module inventory unavailable.";
            }

            var found = new System.Collections.Generic.List<string>();
            foreach (var copy in modules)
            {
                // Blank fields become placeholders, so each entry still renders as "[version]
                // path".
                string location = string.IsNullOrWhiteSpace(copy.Path) ? "(unknown path)" : copy.Path;
                string version = string.IsNullOrWhiteSpace(copy.Version) ? "unknown version" : copy.Version;
                found.Add("[" + version + "] " + location);
            }

            // No entries means the SDK is not mapped yet, which is normal before the wrapper loads
            // it.
            if (found.Count == 0)
            {
                return "No AdskIdentitySDK.dll is mapped in this process yet; the ADP wrapper "
                    + "will bind whichever copy is loaded first.";
            }
            if (found.Count == 1)
            {
                return "1 AdskIdentitySDK.dll mapped: " + found[0];
            }
            // Example: two copies render as "2 copies of AdskIdentitySDK.dll mapped — ... : [v1]
            // pathA; [v2] pathB".
            return found.Count + " copies of " + IdsdkModuleName + " mapped — the ADP wrapper resolves it "
                + "by base name, so which one services validation is load-order dependent: "
                + string.Join("; ", found);
        }

        internal static string DescribeLoadedIdsdkModules()
        {
            try
            {
                // The Process object is disposed after the scan; its module list is a snapshot
                // taken while iterating.
                using (Process self = Process.GetCurrentProcess())
                {
                    var copies = new System.Collections.Generic.List<(string Path, string Version)>();
                    foreach (ProcessModule module in self.Modules)
                    {
                        // Matches on the base file name, case-insensitively, so copies from any
                        // folder are counted.
                        if (!string.Equals(module.ModuleName, IdsdkModuleName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        copies.Add((module.FileName ?? string.Empty, module.FileVersionInfo?.FileVersion ?? string.Empty));
                    }
                    return FormatIdsdkModuleInventory(copies);
                }
            }
            catch (Exception scan)
            {
                // Enumeration failures, such as denied access to the module list, become a
                // readable line instead of an exception.
                return "Could not enumerate loaded modules to locate " + IdsdkModuleName
                    + " (" + scan.GetType().Name + ": " + scan.Message + ").";
            }
        }

        /// <summary>
        /// Produces header.payload.signature, with each segment base64url-encoded from the constant
        /// strings above.
        /// </summary>
        internal static string BuildProbeToken()
        {
            return Base64UrlEncode(probeHeaderJson) + "."
                + Base64UrlEncode(probePayloadJson) + "."
                + Base64UrlEncode(probeSignature);
        }

        private static string Base64UrlEncode(string value)
        {
            // Standard Base64 is converted to the unpadded URL-safe form: for example "ab" encodes
            // to "YWI=", which becomes "YWI".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Maps the outcome of validating the known-bad probe token to a self-test
        /// result. Valid=true means IDSDK is accepting anything; an SDK-level
        /// status_code means IDSDK could not evaluate the token at all; a rejection
        /// with no status_code is indeterminate; any other status_code means IDSDK
        /// is reachable and servicing validation calls.
        /// </summary>
        internal static (SelfTestResult Result, string Explanation) InterpretSelfTest(bool valid, int? statusCode, string reason = null)
        {
            // Any accepted probe is the worst outcome, since the signature segment cannot be
            // valid.
            if (valid)
            {
                return (SelfTestResult.Unhealthy,
                    "FAILED — IDSDK accepted a deliberately invalid probe token. "
                    + "Bearer-token validation is not rejecting anything, so the MCP server is effectively unauthenticated. "
                    + assistantConsequence);
            }

            // Only the three SDK-level codes are Unhealthy here; 3104 and the token-level codes
            // fall to the default branch.
            switch (statusCode)
            {
                case IdsdkSdkNotInitialized:
                case IdsdkClientObjectInvalid:
                case IdsdkApiNotSupported:
                    return (SelfTestResult.Unhealthy,
                        "FAILED — " + DescribeStatusCode(statusCode) + ". "
                        + "The SDK could not evaluate the probe token at all, so no real token will pass "
                        + "through IDSDK either. " + fallbackConsequence + FormatReason(reason));
                // With no status code the rejection could come from either level, so the result is
                // reported as indeterminate.
                case null:
                    return (SelfTestResult.Indeterminate,
                        "INDETERMINATE — the probe was rejected but IDSDK reported no status_code, "
                        + "so SDK-level failure cannot be distinguished from a token-level one. "
                        + "Treating as healthy." + FormatReason(reason));
                // Example: a 3105 rejection for the bad signature, a 3101 for the past exp, or an
                // unknown code all count as a live validator.
                default:
                    return (SelfTestResult.Healthy,
                        "PASSED — IDSDK rejected the invalid probe token with "
                        + DescribeStatusCode(statusCode) + ", which means it is servicing validation calls.");
            }
        }

        /// <summary>
        /// A blank reason adds nothing, so the result never ends with a dangling label.
        /// </summary>
        private static string FormatReason(string reason)
        {
            return string.IsNullOrWhiteSpace(reason) ? string.Empty : " Wrapper response: " + reason;
        }

        /// <summary>
        /// Whether a wrapper response is a JSON object carrying the 'valid' field.
        /// A response without it means the wrapper never serviced the validation
        /// message, which says nothing about the token.
        /// </summary>
        internal static bool ResponseCarriesVerdict(string responseJson)
        {
            // Null, empty and whitespace cannot hold a verdict, so they skip parsing.
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return false;
            }
            try
            {
                using JsonDocument document = JsonDocument.Parse(responseJson);
                // An array or a scalar root counts as no verdict, and the value of "valid" is not
                // checked here, only its presence.
                return document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("valid", out _);
            }
            catch (JsonException)
            {
                // Malformed JSON is treated the same as a missing field rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// The explanation for a wrapper that returned a response but never produced
        /// a verdict for ValidateMessage, naming the wrapper this process loaded.
        /// </summary>
        internal static string DescribeMissingVerdict(string wrapper)
        {
            // The wrapper description is passed in so the message names the exact copy this
            // process uses.
            return $"ADP IDSDK wrapper {wrapper} did not service the '{ValidateMessage}' message "
                    + $"— its response carries no 'valid' field, so the token was never evaluated and "
                    + $"nothing about it is at fault. This ADP Desktop SDK ships no MCP token surface "
                    + $"(7.0.4 replaced the wrapper's IDSDKWrapper with a component whose only message is "
                    + $"'GetUserID'; 6.3.34 implemented '{ValidateMessage}'). " + fallbackConsequence;
        }

        /// <summary>
        /// Startup check of the IDSDK tier. By default only probes whether the mapped
        /// Identity SDK exports the MCP validation API; when the deep self-test is enabled
        /// it validates an invalid probe token through the wrapper and interprets the verdict.
        /// </summary>
        internal static (SelfTestResult Result, string Explanation) SelfTest(string resourceId, string scopes)
        {
            // Any exception, including a wrapper failure during the deep probe, becomes
            // Indeterminate rather than crashing startup.
            try
            {
                // The default path never sends a message to the wrapper; it only inspects exports
                // of the mapped Identity SDK.
                if (!IsDeepSelfTestEnabled())
                {
                    // The lock is held only for the usability check; ProbeCapability touches no
                    // wrapper state and runs outside it.
                    lock (syncRoot)
                    {
                        if (!isUsable)
                        {
                            return NotUsableResult();
                        }
                    }
                    return ProbeCapability();
                }

                // Both strings are built before taking the lock, so the critical section contains
                // only the native call.
                string probeToken = BuildProbeToken();
                string payload = BuildValidateRequest(probeToken, resourceId, scopes);

                bool valid;
                int? statusCode;
                string reason;
                lock (syncRoot)
                {
                    if (!isUsable)
                    {
                        return NotUsableResult();
                    }

                    // One attempt only, with no retry, so a transient 3104 is graded by
                    // InterpretSelfTest's default branch.
                    var (validateValid, validateStatusCode, _, validateReason) = ValidateOnce(payload, probeToken, resourceId, scopes);
                    valid = validateValid;
                    statusCode = validateStatusCode;
                    reason = validateReason;
                }
                return InterpretSelfTest(valid, statusCode, reason);
            }
            catch (Exception ex)
            {
                return (SelfTestResult.Indeterminate,
                    "INDETERMINATE — the IDSDK self-test could not run (" + ex.GetType().Name + ": " + ex.Message + ").");
            }
        }

        /// <summary>
        /// Reports the recorded initialization error, or notes that Initialize was never called
        /// when none is recorded.
        /// </summary>
        private static (SelfTestResult, string) NotUsableResult()
        {
            return (SelfTestResult.Unhealthy,
                "FAILED — the ADP IDSDK wrapper is not usable, so the IDSDK validation tier cannot run. " + fallbackConsequence
                + " Initialization error: " + (LastInitializationError ?? "Initialize() never called"));
        }

        internal static bool IsDeepSelfTestEnabled()
        {
            string raw = Environment.GetEnvironmentVariable(deepSelfTestEnvVar);
            string value = raw?.Trim();
            // Surrounding whitespace is ignored; "1" must match exactly, while "true" and "yes"
            // match in any case. Anything else, including a missing variable, leaves the deep test
            // off.
            return string.Equals(value, "1", StringComparison.Ordinal)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        private static (SelfTestResult, string) ProbeCapability()
        {
            // Checks the Identity SDK itself, not the wrapper, and only if something has already
            // mapped it.
            IntPtr library = GetModuleHandle(IdsdkModuleName);
            if (library != IntPtr.Zero)
            {
                // A non-zero address means the MCP validation export exists; it is never called.
                bool exportPresent = GetProcAddress(library, mcpValidateTokenExport) != IntPtr.Zero;
                return InterpretCapabilityProbe(true, exportPresent, DescribeWrapper());
            }
            return InterpretCapabilityProbe(false, false, DescribeWrapper());
        }

        /// <summary>
        /// Takes plain flags rather than handles, so each of its three outcomes can be produced
        /// without native libraries.
        /// </summary>
        internal static (SelfTestResult Result, string Explanation) InterpretCapabilityProbe(
            bool idsdkMapped, bool exportPresent, string wrapper = null)
        {
            if (!idsdkMapped)
            {
                return (SelfTestResult.Indeterminate,
                    "INDETERMINATE — " + IdsdkModuleName + " is not mapped into this process yet, so whether "
                    + "MCP token validation will work cannot be determined at startup.");
            }
            if (!exportPresent)
            {
                return (SelfTestResult.Unhealthy,
                    "FAILED — the mapped " + IdsdkModuleName + " does not export " + mcpValidateTokenExport
                    + ", so the IDSDK tier cannot validate a bearer token. This is the DYN-10773 "
                    + "signature: an Identity SDK predating the MCP validation API. " + fallbackConsequence);
            }
            return (SelfTestResult.Healthy,
                "PASSED — the mapped " + IdsdkModuleName + " exports " + mcpValidateTokenExport
                + ", so the MCP validation API is present. This checks the Identity SDK, not the "
                + "AdpSDKIdentityWrapper wrapper that requests actually go through — a wrapper "
                + "shipping no MCP token surface leaves this passing while the IDSDK tier still "
                + "evaluates nothing, in which case the JWKS fallback serves requests. Wrapper in the "
                + "call path: " + (wrapper ?? "(unresolved)") + ". "
                + "Set " + deepSelfTestEnvVar + "=1 to exercise validation for real (that signs you out).");
        }

        /// <summary>
        /// Example: resourceId "r" and null scopes serialize to
        /// {"resource":"r","scopes":"","token":"&lt;jwt&gt;","client_id":""}; nulls become empty
        /// strings.
        /// </summary>
        private static string BuildValidateRequest(string token, string resourceId, string scopes)
        {
            return JsonSerializer.Serialize(new
            {
                resource = resourceId ?? string.Empty,
                scopes = scopes ?? string.Empty,
                token = token,
                client_id = string.Empty
            });
        }

        /// <summary>
        /// Safe to call repeatedly: only the first call after startup or Shutdown runs the native
        /// initializer.
        /// </summary>
        public static bool Initialize()
        {
            lock (syncRoot)
            {
                if (initializeAttempted)
                {
                    return isUsable;
                }
                // Set before the native call, so an initializer that throws is not retried by
                // later calls.
                initializeAttempted = true;
                try
                {
                    // This is usually the first wrapper import to bind, so ResolveWrapperLibrary
                    // runs here and a load failure surfaces as one of the catches below.
                    int rc = Initialize_AdpSDKIdentityWrapper();
                    isUsable = rc == 0;
                    LastInitializationError = isUsable
                        ? null
                        : "Initialize_AdpSDKIdentityWrapper returned " + rc + " (non-zero).";
                }
                catch (DllNotFoundException ex)
                {
                    // Reached when neither the default search nor the SDK install folder yielded
                    // the library.
                    isUsable = false;
                    LastInitializationError =
                        "AdpSDKIdentityWrapper.dll not found in the process load paths. " +
                        "Ensure an Autodesk product that ships ADP SDK is hosting Dynamo, or place the DLL on PATH. " +
                        "Details: " + ex.Message;
                }
                catch (BadImageFormatException ex)
                {
                    isUsable = false;
                    LastInitializationError =
                        "AdpSDKIdentityWrapper.dll bitness mismatch (x64 vs x86). Details: " + ex.Message;
                }
                catch (Exception ex)
                {
                    isUsable = false;
                    LastInitializationError =
                        "Unexpected error initializing AdpSDKIdentityWrapper: " + ex.GetType().Name + ": " + ex.Message;
                }
                return isUsable;
            }
        }

        /// <summary>
        /// Does nothing if Initialize never ran; otherwise it resets both flags so a later
        /// Initialize starts over.
        /// </summary>
        public static void Shutdown()
        {
            lock (syncRoot)
            {
                if (!initializeAttempted)
                {
                    return;
                }
                if (isUsable)
                {
                    // Finalize errors are swallowed so the flags below are still reset.
                    try { Finalize_AdpSDKIdentityWrapper(); } catch { }
                }
                isUsable = false;
                initializeAttempted = false;
            }
        }

        /// <summary>
        /// Drops the Authoritative flag, so callers cannot tell a rejected token from a tier that
        /// never evaluated it.
        /// </summary>
        public static (bool Valid, string Reason) Validate(string token, string resourceId, string scopes)
        {
            var (valid, _, reason) = ValidateWithVerdict(token, resourceId, scopes);
            return (valid, reason);
        }

        /// <summary>
        /// Authoritative is true when a validity verdict came from IDSDK itself, or for an empty
        /// token, and false when the tier could not evaluate the token.
        /// </summary>
        public static (bool Valid, bool Authoritative, string Reason) ValidateWithVerdict(string token, string resourceId, string scopes)
        {
            if (string.IsNullOrEmpty(token))
            {
                // Rejected without touching the wrapper, and treated as authoritative because no
                // token can be valid.
                return (false, true, "empty bearer token");
            }

            // The request is built once and reused unchanged for every retry.
            string payload = BuildValidateRequest(token, resourceId, scopes);

            // Bounded retry for transient failures. The lock is released across the
            // backoff sleep.
            string lastReason = null;
            // There is no loop condition: each pass either returns or sleeps, and
            // ShouldRetryValidation caps the passes at MaxValidateAttempts.
            for (int attempt = 1; ; attempt++)
            {
                bool valid;
                int? statusCode;
                bool reachable;
                string reason;
                lock (syncRoot)
                {
                    // Rechecked on every attempt, because Shutdown can run while the previous
                    // attempt was sleeping outside the lock.
                    if (!isUsable)
                    {
                        return (false, false, "IDSDK wrapper not usable (initialization error: "
                            + (LastInitializationError ?? "Initialize() never called") + ")");
                    }

                    (valid, statusCode, reachable, reason) = ValidateOnce(payload, token, resourceId, scopes);
                }

                if (valid)
                {
                    return (true, true, null);
                }

                lastReason = reason;
                // Example: 3104, 3104, 3104 waits 120 ms and 380 ms, then returns a reason
                // starting "still failing after 3 attempts with backoff;".
                if (!ShouldRetryValidation(statusCode, attempt))
                {
                    string prefix = attempt > 1
                        ? "still failing after " + attempt + " attempts with backoff; "
                        : string.Empty;
                    // The status description is added only when reachable, since an unreachable
                    // reason already describes the status or the missing verdict.
                    string statusDescription = reachable ? DescribeStatusCode(statusCode) + "; " : string.Empty;
                    return (false, reachable, prefix + statusDescription + (lastReason ?? "(no reason recorded)"));
                }

                // Sleeps with the lock released, so other validations and Shutdown are not blocked
                // for the backoff.
                Thread.Sleep(RetryBackoffMilliseconds(attempt));
            }
        }

        /// <summary>
        /// Callers must hold syncRoot. Reachable is true only when the reply is a JSON object with
        /// "valid" and a status that is not SDK-level or 3104.
        /// </summary>
        private static (bool Valid, int? StatusCode, bool Reachable, string Reason) ValidateOnce(
            string payload, string token, string resourceId, string scopes)
        {
            IntPtr resultPtr = IntPtr.Zero;
            try
            {
                resultPtr = ProcessMessage_AdpSDKIdentityWrapper(ValidateMessage, payload);
                if (resultPtr == IntPtr.Zero)
                {
                    // A null or empty reply is never an authoritative verdict.
                    return (false, null, false, "wrapper returned a null result for " + ValidateMessage);
                }

                // Read as ANSI to match the import's CharSet; the managed copy stays usable after
                // the native buffer is freed.
                string resultJson = Marshal.PtrToStringAnsi(resultPtr);
                if (string.IsNullOrEmpty(resultJson))
                {
                    return (false, null, false, "wrapper returned an empty result for " + ValidateMessage);
                }

                using JsonDocument doc = JsonDocument.Parse(resultJson);
                // Only a JSON true counts; a string "true", 1 or a missing field all read as
                // invalid.
                bool valid = doc.RootElement.TryGetProperty("valid", out JsonElement validEl)
                             && validEl.ValueKind == JsonValueKind.True;

                // A missing field, a non-number, or a number that is not a 32-bit integer gives
                // null.
                int? statusCode = doc.RootElement.TryGetProperty("status_code", out JsonElement scEl)
                                  && scEl.ValueKind == JsonValueKind.Number
                                  && scEl.TryGetInt32(out int sc)
                                  ? sc
                                  : null;

                bool hasVerdict = ResponseCarriesVerdict(resultJson);
                // A reply with a verdict but an SDK-level or 3104 status still says nothing about
                // the token.
                bool reachable = hasVerdict && !IsNonVerdictStatus(statusCode);
                // The DLL can echo tokens in its error output: redact known
                // token values before this is logged anywhere.
                string reason = valid
                    ? null
                    : (reachable
                        ? "not-valid for resource_id='" + resourceId + "', scopes='" + scopes
                          + "'; response: " + RedactTokens(resultJson, token)
                        : (hasVerdict
                            ? "IDSDK did not evaluate the token — " + DescribeStatusCode(statusCode) + ". "
                              + fallbackConsequence + " Response: " + RedactTokens(resultJson, token)
                            : DescribeMissingVerdict(DescribeWrapper()) + " Response: " + RedactTokens(resultJson, token)));

                return (valid, statusCode, reachable, reason);
            }
            catch (Exception ex)
            {
                // Also catches JsonException for a non-JSON reply and the
                // InvalidOperationException that TryGetProperty throws when the root is not an
                // object; the message is redacted too.
                return (false, null, false, ex.GetType().Name + " calling " + ValidateMessage + ": " + RedactTokens(ex.Message, token));
            }
            finally
            {
                // The finally block also frees the reply on the early empty-string return and when
                // parsing throws.
                if (resultPtr != IntPtr.Zero)
                {
                    try { FreeMessage_AdpSDKIdentityWrapper(resultPtr); } catch { }
                }
            }
        }

        /// <summary>
        /// Bypassed is not returned anywhere in this class; the other three are returned by
        /// SelfTest and the Interpret methods.
        /// </summary>
        internal enum SelfTestResult
        {
            /// <summary>
            /// IDSDK is reachable and servicing validation calls.
            /// </summary>
            Healthy,
            /// <summary>
            /// The IDSDK tier cannot validate bearer tokens.
            /// </summary>
            Unhealthy,
            /// <summary>
            /// Whether the IDSDK tier works could not be determined.
            /// </summary>
            Indeterminate,
            /// <summary>
            /// The IDSDK self-test was deliberately not run, so nothing was proven.
            /// </summary>
            Bypassed,
        }
    }
}
