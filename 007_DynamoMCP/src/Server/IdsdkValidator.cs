using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using System.Threading;

namespace Dynamo.MCP.Server
{
    /// <summary>
    /// In-process bridge to JalranixIdentitySDK.dll. Bearer tokens are validated
    /// via IDSDK's idsdk_mcp_validate_token, either through the managed
    /// Autodesk.IDSDK.Client.McpValidateToken or the native export directly.
    ///
    /// Validations are serialized. A transient 3104 outcome is retried with
    /// backoff, and SDK-level statuses that say nothing about the token are
    /// told apart from genuinely rejected tokens (HasVerdict). A token-level
    /// rejection (e.g. 3103 aud mismatch) is still a rejection — there is no
    /// silent pass.
    /// </summary>
    internal static class IdsdkValidator
    {
        /// <summary>
        /// Result of <see cref="SelfTest"/>.
        /// </summary>
        internal enum SelfTestResult
        {
            /// <summary>IDSDK can service validation (the probe drew a token-level rejection, or the export is present).</summary>
            Healthy,
            /// <summary>IDSDK accepted the clearly-invalid probe, could not evaluate it, or lacks the export.</summary>
            Unhealthy,
            /// <summary>The probe could not produce a trustworthy verdict.</summary>
            Indeterminate,
            Bypassed,
        }

        // Status codes returned by idsdk_mcp_validate_token.
        private const int IdsdkSuccess = 1000; // token good
        private const int IdsdkSdkNotInitialized = 2000; // SDK-level: no verdict on the token
        private const int IdsdkApiNotSupported = 3071; // SDK-level: no MCP validation API
        private const int IdsdkClientObjectInvalid = 3005; // SDK-level: client could not be loaded
        // Validate called with an empty resource_id/token.
        private const int IdsdkInvalidArg = 2001;
        // Identity Manager is signed out, so the device-session cannot be checked.
        private const int IdsdkUserNotLoggedIn = 3016;
        private const int IdsdkMcpTokenExpired = 3101; // exp is in the past
        private const int IdsdkMcpServerMismatch = 3103; // aud mismatch
        private const int IdsdkMcpTokenInvalid = 3105; // malformed JWT or bad signature
        // Identity Manager had no usable JWKS public key at the moment of validation,
        // so it could not check the token at all. Transient; retried then rejected.
        private const int IdsdkMcpFailedToValidate = 3104;

        // --- Direct P/Invoke of idsdk_mcp_validate_token.
        //   resource_id — this MCP server's canonical URL; must equal the token aud.
        //   mcp_scopes  — space-separated scope string; each must be in the token's
        //                 scopes list.
        //   mcp_access_token — the raw JWT.
        //   returns a status code (1000 on success).
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int McpValidateTokenNative(
            [MarshalAs(UnmanagedType.LPStr)] string resourceId,
            [MarshalAs(UnmanagedType.LPStr)] string mcpScopes,
            [MarshalAs(UnmanagedType.LPStr)] string mcpAccessToken);

        /// <summary>
        /// Lookups go by base name, so whichever copy of this file was mapped first is the one
        /// used.
        /// </summary>
        private const string IdsdkModuleName = "JalranixIdentitySDK.dll";
        private const string mcpValidateTokenExport = "idsdk_mcp_validate_token";

        // Parts of the deliberately invalid token used by the deep self-test.
        private const string probeHeaderJson = "{\"alg\":\"RS256\",\"typ\":\"JWT\"}";
        /// <summary>
        /// The exp value is fixed in the past, so the probe is expired as well as unsigned.
        /// </summary>
        private const string probePayloadJson = "{\"iss\":\"dynamo-mcp-selftest\",\"aud\":\"dynamo-mcp-selftest\",\"exp\":1000000000}";
        /// <summary>
        /// This is plain text, not a signature, so a signature check cannot pass on it.
        /// </summary>
        private const string probeSignature = "dynamo-mcp-selftest-not-a-signature";

        private const string assistantConsequence = "PridaTix will not be able to drive Dynamo until this is resolved.";

        // Cached direct binding; re-read only when the export behind it changes.
        private static IntPtr cachedDirectExport;
        /// <summary>
        /// These caches are read and written only under syncRoot.
        /// </summary>
        private static McpValidateTokenNative? cachedDirectValidate;
        private static string? cachedIdsdkVersion;
        private static string? cachedIdsdkPath;

        /// <summary>
        /// With CharSet.Unicode and no ExactSpelling, the runtime binds the wide-character export.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandle")]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetModuleFileName")]
        private static extern uint GetModuleFileName(IntPtr hModule, [Out] char[] lpFilename, uint nSize);

        /// <summary>
        /// GetProcAddress takes only ANSI names. BestFitMapping is off so a name is never silently
        /// mapped to look-alike characters.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false, EntryPoint = "GetProcAddress")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

        /// <summary>
        /// The path of a loaded (mapped) module, or null if it is not loaded.
        /// </summary>
        private static string? MappedModulePath(string moduleName)
        {
            // On a platform without kernel32 the P/Invoke throws, and this catch turns that into
            // "not mapped".
            try
            {
                // GetModuleHandle adds no reference, so the handle is only used at once and never
                // freed.
                IntPtr handle = GetModuleHandle(moduleName);
                if (handle == IntPtr.Zero) return null;
                // On truncation GetModuleFileName returns nSize; grow the buffer
                // until the returned length leaves room for the terminating null.
                for (int size = 1024; size <= 32768; size *= 4)
                {
                    var buffer = new char[size];
                    // The sizes tried are 1024, 4096 and 16384 chars, then the loop ends. A path
                    // that still fills 16384 chars returns null.
                    uint n = GetModuleFileName(handle, buffer, (uint)buffer.Length);
                    if (n == 0) return null;
                    if (n < buffer.Length) return new string(buffer, 0, (int)n);
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        private static string? ReadFileVersion(string? path)
        {
            // A missing file or an empty FileVersion resource both give null, which callers show
            // as no version.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try { return FileVersionInfo.GetVersionInfo(path).FileVersion; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Redact the exact bearer token from exception messages before they are reported.
        /// </summary>
        private static string RedactTokens(string? text, string? token)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Ordinal, exact-text replacement. With no token, the text is returned unchanged.
            if (!string.IsNullOrEmpty(token)) return text.Replace(token, "<redacted-jwt>", StringComparison.Ordinal);
            return text;
        }

        /// <summary>
        /// Guards the route caches and serializes every call into IDSDK, including the self-test
        /// probe and DescribeDirectTransport.
        /// </summary>
        private static readonly object syncRoot = new object();

        // Backoff between validation retries, indexed by attempts already
        // done: attempt 1 fails retryable -> wait [0] -> attempt 2 fails retryable
        // -> wait [1] -> attempt 3. 120 ms then 380 ms.
        // This loop runs under syncRoot, so the total wait (500 ms worst case)
        // blocks every concurrent validation. It only runs on the retryable
        // status (3104), so success paths are unaffected.
        private static readonly int[] retryBackoffMs = { 120, 380 };

        /// <summary>
        /// Total validation attempts (first attempt + retries) for a retryable
        /// IDSDK status. Worst case under the validation lock: this many
        /// validations plus the backoffs between them (120+380 ms).
        /// </summary>
        internal const int MaxValidateAttempts = 3;

        /// <summary>
        /// Delay after a 1-based attempt has completed, before the next one.
        /// Returns 0 for out-of-range arguments.
        /// </summary>
        internal static int RetryBackoffMilliseconds(int completedAttempts)
        {
            // Example: 1 gives 120 and 2 gives 380. Both 0 and 3 give 0, so the table length and
            // MaxValidateAttempts - 1 must stay equal.
            if (completedAttempts < 1 || completedAttempts > retryBackoffMs.Length)
            {
                return 0;
            }
            return retryBackoffMs[completedAttempts - 1];
        }

        /// <summary>
        /// Only 3104 (no usable JWKS public key yet) is transient and retried,
        /// up to <see cref="MaxValidateAttempts"/> attempts in total.
        /// </summary>
        internal static bool ShouldRetryValidation(int? statusCode, int completedAttempts)
        {
            // Example: (3104, 1) and (3104, 2) retry, while (3104, 3), (3103, 1) and (null, 1) do
            // not. A binding exception yields a null status and is never retried.
            return statusCode == IdsdkMcpFailedToValidate
                && completedAttempts >= 1
                && completedAttempts < MaxValidateAttempts;
        }

        /// <summary>
        /// True when IDSDK reports a status independent of the token — 2000
        /// (SDK_NOT_INITIALIZED), 3005 and 3071 — so the rejection is no
        /// verdict on the token.
        /// </summary>
        internal static bool IsNonVerdictStatus(int? statusCode)
        {
            // A null status is not in this set, so it would count as a verdict here.
            // ValidateDirectOnce and ValidateAttempt therefore set HasVerdict false themselves for
            // failures that have no status.
            return statusCode == IdsdkSdkNotInitialized
                || statusCode == IdsdkClientObjectInvalid
                || statusCode == IdsdkApiNotSupported;
        }

        /// <summary>Human-readable name for the statuses this code reasons about.</summary>
        internal static string DescribeStatusCode(int? statusCode)
        {
            return statusCode switch
            {
                IdsdkSdkNotInitialized => "IDSDK 2000 IDSDK_E_SDK_NOT_INITIALIZED (SDK-level: nothing will validate until this is fixed)",
                IdsdkClientObjectInvalid => "IDSDK 3005 IDSDK_E_IDSDK_CLIENT_OBJECT_INVALID (SDK-level: Identity Manager client could not be loaded)",
                IdsdkApiNotSupported => "IDSDK 3071 IDSDK_E_API_NOT_SUPPORTED (SDK-level: installed Identity Manager has no MCP validation API)",
                IdsdkInvalidArg => "IDSDK 2001 IDSDK_E_INVALID_ARG (rejected: resource_id or token was empty; not retried, no JWKS fallback)",
                IdsdkUserNotLoggedIn => "IDSDK 3016 IDSDK_E_USER_NOT_LOGGED_IN (rejected: Identity Manager is signed out, so the device-session cannot be checked; not retried, no JWKS fallback — sign in to Autodesk)",
                IdsdkMcpTokenExpired => "IDSDK 3101 IDSDK_E_MCP_TOKEN_EXPIRED (token-level: exp is in the past; not retried)",
                IdsdkMcpServerMismatch => "IDSDK 3103 IDSDK_E_MCP_SERVER_MISMATCH (token-level: aud does not match the configured resource_id; not retried)",
                IdsdkMcpFailedToValidate => "IDSDK 3104 IDSDK_E_MCP_FAILED_TO_VALIDATE (transient: Identity Manager had no usable JWKS public key; retried, and a final rejection if it persists — no JWKS fallback)",
                IdsdkMcpTokenInvalid => "IDSDK 3105 IDSDK_E_MCP_TOKEN_INVALID (token-level: malformed JWT or bad signature; not retried)",
                null => "IDSDK reported no status_code",
                _ => "IDSDK status_code " + statusCode,
            };
        }

        /// <summary>
        /// One line listing every mapped JalranixIdentitySDK.dll with its version.
        /// </summary>
        internal static string FormatIdsdkModuleInventory(IEnumerable<(string Path, string Version)>? modules)
        {
            // Null and empty mean different things: null says the inventory could not be taken,
            // empty says nothing is mapped yet.
            if (modules is null)
            {
                return "JalranixIdentitySDK.dll module inventory unavailable.";
            }
            var entries = new List<string>();
            foreach (var (path, version) in modules)
            {
                string shownVersion = string.IsNullOrWhiteSpace(version) ? "unknown version" : version;
                entries.Add("[" + shownVersion + "] " + (string.IsNullOrWhiteSpace(path) ? "(unknown path)" : path));
            }
            if (entries.Count == 0)
            {
                return "No JalranixIdentitySDK.dll is mapped in this process yet; validation will use whichever copy is mapped first.";
            }
            if (entries.Count == 1)
            {
                return "1 JalranixIdentitySDK.dll mapped: " + entries[0];
            }
            return $"{entries.Count} copies of {IdsdkModuleName} mapped — it is resolved "
                 + $"by base name, so which one services validation is load-order dependent: "
                 + string.Join("; ", entries);
        }

        internal static string DescribeLoadedIdsdkModules()
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    var modules = new List<(string Path, string Version)>();
                    foreach (ProcessModule module in process.Modules)
                    {
                        // Matching is on the base name, ignoring case, so every mapped copy is
                        // listed whatever folder it came from.
                        if (string.Equals(module.ModuleName, IdsdkModuleName, StringComparison.OrdinalIgnoreCase))
                        {
                            modules.Add((module.FileName ?? string.Empty, module.FileVersionInfo?.FileVersion ?? string.Empty));
                        }
                    }
                    return FormatIdsdkModuleInventory(modules);
                }
            }
            catch (Exception ex)
            {
                return $"Could not enumerate loaded modules to locate {IdsdkModuleName} "
                     + $"({ex.GetType().Name}: {ex.Message}).";
            }
        }

        /// <summary>
        /// A well-formed but clearly invalid JWT (expired, bogus signature) for the deep self-test.
        /// </summary>
        internal static string BuildProbeToken()
        {
            // Three dot-separated segments, so the probe parses as a JWT and fails on content
            // rather than on shape.
            return $"{Base64UrlEncode(probeHeaderJson)}.{Base64UrlEncode(probePayloadJson)}.{Base64UrlEncode(probeSignature)}";
        }

        private static string Base64UrlEncode(string value)
        {
            // Base64url form: '+' becomes '-', '/' becomes '_', and trailing '=' padding is
            // dropped, as JWT segments require.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // ------------------------------------------------------------------
        // SELF-TEST. The probe's outcome discriminates SDK-level failures
        // from token-level rejections.
        // ------------------------------------------------------------------
        internal static (SelfTestResult Result, string Reason) InterpretSelfTest(bool valid, int? statusCode, string? reason = null)
        {
            // Accepting the probe is checked first, because it is the worst outcome whatever
            // status comes with it.
            if (valid)
            {
                return (SelfTestResult.Unhealthy,
                        "FAILED — IDSDK accepted a deliberately invalid probe token. Bearer-token validation is not rejecting anything, so the MCP server is effectively unauthenticated. "
                      + assistantConsequence);
            }

            if (statusCode is IdsdkSdkNotInitialized or IdsdkClientObjectInvalid or IdsdkApiNotSupported)
            {
                return (SelfTestResult.Unhealthy,
                        $"FAILED — {DescribeStatusCode(statusCode)}. The SDK could not evaluate the probe "
                      + $"token at all, so no real token will pass through IDSDK either. {fallbackConsequence}"
                      + FormatReason(reason));
            }

            // A signed-out device or a missing JWKS public key says nothing about
            // whether validation works.
            if (statusCode is IdsdkUserNotLoggedIn or IdsdkMcpFailedToValidate)
            {
                return (SelfTestResult.Indeterminate,
                       $"INDETERMINATE — {DescribeStatusCode(statusCode)}. The probe cannot show whether "
                     + $"validation works, and until this clears real tokens are rejected the same way." + FormatReason(reason));
            }

            if (statusCode is null)
            {
                return (SelfTestResult.Indeterminate,
                        "INDETERMINATE — the probe was rejected but IDSDK reported no status_code, so SDK-level failure cannot be distinguished from a token-level one. Treating as healthy." +
                        FormatReason(reason));
            }

            // Any other status lands here, including 3101, 3103, 3105 and 2001, since each shows
            // IDSDK evaluated the call.
            return (SelfTestResult.Healthy,
                   $"PASSED — IDSDK rejected the invalid probe token with {DescribeStatusCode(statusCode)}, "
                 + $"which means it is servicing validation calls.");
        }

        private static string FormatReason(string? reason)
            => string.IsNullOrWhiteSpace(reason) ? string.Empty : " IDSDK response: " + reason;

        private const string fallbackConsequence =
            "This is not fatal: bearer tokens are instead verified against the "
          + "issuing authority's published JWKS, so PridaTix can still drive Dynamo. "
          + "Tokens will be rejected only if that verification also fails.";

        // Set DYNAMO_MCP_IDSDK_DEEP_SELFTEST=1 to make the SelfTest exercise
        // idsdk_mcp_validate_token for real (signs the user out; diagnostics only).
        private const string deepSelfTestEnvVar = "DYNAMO_MCP_IDSDK_DEEP_SELFTEST";

        internal static (SelfTestResult Result, string Reason) SelfTest(string resourceId, string scopes)
        {
            try
            {
                // Without the deep self-test only the presence of the export is checked.
                if (!IsDeepSelfTestEnabled())
                {
                    return ProbeCapability();
                }
                var probe = BuildProbeToken();
                bool probeValid;
                int? probeStatus;
                string? probeReason;

                // The probe uses the same route as Validate(), under syncRoot.
                lock (syncRoot)
                {
                    // A null route covers both a missing module and a failed binding.
                    // ProbeCapability then reports which of mapped or exported is false.
                    var direct = ResolveDirectValidate();
                    if (direct is null)
                    {
                        return ProbeCapability();
                    }
                    (probeValid, probeStatus, _, probeReason) = ValidateDirectOnce(direct.Value, probe, resourceId, scopes);
                }

                return InterpretSelfTest(probeValid, probeStatus, probeReason);
            }
            catch (Exception ex)
            {
                return (SelfTestResult.Indeterminate,
                        $"INDETERMINATE — the IDSDK self-test could not run ({ex.GetType().Name}: {ex.Message}).");
            }
        }

        internal static bool IsDeepSelfTestEnabled()
        {
            // The value is trimmed. Only "1", or "true" or "yes" in any case, turn this on; unset
            // or anything else leaves it off.
            string? value = Environment.GetEnvironmentVariable(deepSelfTestEnvVar)?.Trim();
            return string.Equals(value, "1", StringComparison.Ordinal)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        // ------------------------------------------------------------------
        // Capability probe: does the loaded IDSDK export
        // idsdk_mcp_validate_token at all?
        //
        // An older IDSDK that lacks it is the JWKS fallback's normal case, so
        // the probe is an informational diagnosis, never a serving veto.
        // ------------------------------------------------------------------
        private static (SelfTestResult Result, string Reason) ProbeCapability()
        {
            // This only looks up the module and the export. It calls nothing in IDSDK, so it is
            // safe to run without signing anyone out.
            bool mapped = GetModuleHandle(IdsdkModuleName) != IntPtr.Zero;
            bool exportPresent = mapped && GetProcAddress(GetModuleHandle(IdsdkModuleName), mcpValidateTokenExport) != IntPtr.Zero;
            return InterpretCapabilityProbe(mapped, exportPresent);
        }

        internal static (SelfTestResult Result, string Reason) InterpretCapabilityProbe(bool idsdkMapped, bool exportPresent)
        {
            if (!idsdkMapped)
            {
                return (SelfTestResult.Indeterminate,
                    $"INDETERMINATE — JalranixIdentitySDK.dll is not mapped into this process yet, so whether " +
                    $"MCP token validation will work cannot be determined at startup.");
            }

            if (!exportPresent)
            {
                // The mapped IDSDK has no idsdk_mcp_validate_token export, so the IDSDK
                // tier cannot validate a bearer token; the JWKS fallback still serves.
                return (SelfTestResult.Unhealthy,
                    $"FAILED — the mapped JalranixIdentitySDK.dll does not export idsdk_mcp_validate_token, " +
                    $"so the IDSDK tier cannot validate a bearer token. This is the DYN-10773 signature: an " +
                    $"Identity SDK predating the MCP validation API. This is not fatal: bearer tokens are " +
                    $"instead verified against the issuing authority's published JWKS, so PridaTix " +
                    $"can still drive Dynamo. Tokens will be rejected only if that verification also fails.");
            }

            return (SelfTestResult.Healthy,
                $"PASSED — the mapped JalranixIdentitySDK.dll exports idsdk_mcp_validate_token, so the MCP " +
                $"validation API is present and requests call it directly. This checks that the export " +
                $"exists, not that IDSDK is initialized and signed in — an SDK-level status such as " +
                $"2000 means nothing evaluated the token, in which " +
                $"case the JWKS fallback serves requests. Set {deepSelfTestEnvVar}=1 to exercise validation " +
                $"for real (that signs you out).");
        }

        /// <summary>
        /// String-only wrapper over <see cref="ValidateWithVerdict"/>.
        /// </summary>
        public static (bool Valid, string Reason) Validate(string token, string resourceId, string scopes)
        {
            var (valid, _, reason) = ValidateWithVerdict(token, resourceId, scopes);
            return (valid, reason);
        }

        /// <summary>
        /// Result of a validation that additionally reports whether IDSDK actually rendered a verdict on the token.
        /// `HasVerdict` is false for rejections that say nothing about the token: the SDK-level statuses
        /// (2000/3005/3071), a route that could not be called, or no route at all.
        /// </summary>
        public static (bool Valid, bool HasVerdict, string Reason) ValidateWithVerdict(string token, string resourceId, string scopes)
        {
            var outcome = ValidateWithRoute(token, resourceId, scopes);
            return (outcome.Valid, outcome.HasVerdict, outcome.Reason);
        }

        /// <summary>
        /// Full verdict with the route that served it (<see cref="IdsdkOutcome"/>).
        /// </summary>
        internal static IdsdkOutcome ValidateWithRoute(string token, string resourceId, string scopes)
            => ValidateWithRoute(token, resourceId, scopes, null);

        /// <summary>
        /// <paramref name="directCall"/> substitutes the route —
        /// (resourceId, scopes, token) → int, same as idsdk_mcp_validate_token.
        /// This is the unit-test seam.
        /// </summary>
        internal static IdsdkOutcome ValidateWithRoute(
            string token, string resourceId, string scopes,
            Func<string, string, string, int>? directCall)
        {
            // An empty or null token is rejected before IDSDK is called. It is marked as a verdict
            // (HasVerdict true) with no route and no status, so a caller that falls back only on
            // unverdicted rejections does not hand it to the JWKS fallback.
            if (string.IsNullOrEmpty(token))
            {
                return new IdsdkOutcome(false, true, "empty bearer token", null, null);
            }

            string? failureReason = null;
            int attempt = 1;
            while (true)
            {
                bool attemptIsValid;
                int? statusCode;
                bool attemptHasVerdict;
                string? reason;
                string? serveRoute;

                // Only the attempt itself holds syncRoot. The lock is released before the backoff
                // sleep below, and it is taken again for the next attempt.
                lock (syncRoot)
                {
                    (attemptIsValid, statusCode, attemptHasVerdict, reason, serveRoute) =
                        ValidateAttempt(token, resourceId, scopes, directCall);
                }

                if (attemptIsValid)
                {
                    return new IdsdkOutcome(true, true, null, serveRoute, statusCode);
                }

                failureReason = reason;
                // Worked sequence for a persistent 3104: attempt 1 fails, a 120 ms wait, attempt 2
                // fails, a 380 ms wait, then attempt 3 fails. ShouldRetryValidation(3104, 3) is
                // false, so the reason starts "still failing after 3 attempts with backoff".
                if (!ShouldRetryValidation(statusCode, attempt))
                {
                    string prefix = attempt > 1 ? $"still failing after {attempt} attempts with backoff; " : string.Empty;
                    // Unverdicted reasons already embed DescribeStatusCode (see
                    // InterpretDirectResult), so the status is prefixed only for verdicts, which
                    // avoids naming it twice.
                    string statusPrefix = attemptHasVerdict ? DescribeStatusCode(statusCode) + "; " : string.Empty;
                    return new IdsdkOutcome(false, attemptHasVerdict, prefix + statusPrefix + (failureReason ?? "(no reason recorded)"), serveRoute, statusCode);
                }

                // Attempt is 1 or 2 here, because ShouldRetryValidation allows nothing else, so
                // the wait is 120 or 380 ms and never 0.
                Thread.Sleep(RetryBackoffMilliseconds(attempt));
                attempt++;
            }
        }

        /// <summary>
        /// Maps an idsdk_mcp_validate_token status: 1000 is valid; the SDK-level
        /// statuses (2000, 3005, 3071) are rejections that carry no verdict on the
        /// token; any other status is a rejection of the token.
        /// </summary>
        internal static (bool Valid, int? StatusCode, bool HasVerdict, string? Reason) InterpretDirectResult(
            int statusCode, string? resourceId, string? scopes, string? route = null)
        {
            // Only exactly 1000 is valid. Every other value, including ones this class does not
            // name, is a rejection.
            if (statusCode == IdsdkSuccess)
            {
                return (true, statusCode, true, (string?)null);
            }
            string label = route ?? "direct idsdk_mcp_validate_token call";
            // Example: 3101 gives a verdict with the reason "not-valid for resource_id=...,
            // scopes=...", while 3071 gives no verdict and a reason that names the status and the
            // JWKS fallback.
            bool hasVerdict = !IsNonVerdictStatus(statusCode);
            string reason = hasVerdict
                ? $"not-valid for resource_id='{resourceId}', scopes='{scopes}' ({label})"
                : $"IDSDK did not evaluate the token ({label}) — {DescribeStatusCode(statusCode)}. {fallbackConsequence}";
            return (false, statusCode, hasVerdict, reason);
        }

        private static (bool Valid, int? StatusCode, bool HasVerdict, string? Reason) ValidateDirectOnce(
            DirectRoute route, string token, string resourceId, string scopes)
        {
            try
            {
                // Null resourceId or scopes become empty strings rather than reaching the
                // marshaller as null. IDSDK then reports an empty argument as 2001, a rejection
                // with a verdict.
                int status = route.Call(resourceId ?? string.Empty, scopes ?? string.Empty, token);
                return InterpretDirectResult(status, resourceId, scopes, route.Label);
            }
            catch (Exception ex)
            {
                // Binding-level failure of the chosen route: an unverdicted rejection
                // with the token redacted from the message.
                return (false, null, false, $"{ex.GetType().Name} calling {route.Label}: {RedactTokens(ex.Message, token)}");
            }
        }

        /// <summary>
        /// One validation attempt under syncRoot, on the resolved route (managed
        /// client or native export). Returns the serving
        /// <see cref="DirectRoute.Label"/> whenever a route actually ran, even if the
        /// token was rejected.
        /// </summary>
        private static (bool Valid, int? StatusCode, bool HasVerdict, string? Reason, string? ServeRoute) ValidateAttempt(
            string token, string resourceId, string scopes, Func<string, string, string, int>? directCall)
        {
            // An injected call replaces module lookup entirely, so tests never touch
            // GetModuleHandle or the caches.
            var direct = directCall is not null
                ? new DirectRoute(directCall, injectedRouteLabel)
                : ResolveDirectValidate();

            if (direct is not null)
            {
                var (valid, statusCode, hasVerdict, reason) = ValidateDirectOnce(direct.Value, token, resourceId, scopes);
                return (valid, statusCode, hasVerdict, reason, direct.Value.Label);
            }

            // No route means no status and a null route. DescribeValidation uses that null route
            // to report IDSDK as unreachable rather than as a failed call.
            return (false, null, false, DescribeDirectUnavailable(), null);
        }

        internal static string DescribeDirectUnavailable()
        {
            return $"IDSDK validation is unavailable — JalranixIdentitySDK.dll is not mapped into this process, "
                 + $"or the mapped copy does not export {mcpValidateTokenExport}. This is not fatal: bearer "
                 + $"tokens are instead verified against the issuing authority's published JWKS, so Autodesk "
                 + $"Assistant can still drive Dynamo. Tokens will be rejected only if that verification also fails.";
        }

        internal static string FormatDirectTransport(
            string? path, string? version, bool exportPresent,
            string? managedVersion = null, string? managedSkipped = null)
        {
            // An empty path means the module is not mapped, and that message is used whatever
            // exportPresent says.
            if (string.IsNullOrEmpty(path))
            {
                return "JalranixIdentitySDK.dll is not mapped into this process yet, so IDSDK validation cannot run "
                     + "at startup; it can as soon as the host maps it, and until then tokens are verified "
                     + "against the JWKS fallback.";
            }
            string location = string.IsNullOrWhiteSpace(version) ? path : path + " [" + version + "]";
            if (!exportPresent)
            {
                return $"the mapped {location} does not export {mcpValidateTokenExport}, so IDSDK validation "
                     + "cannot run; tokens are verified against the JWKS fallback.";
            }
            // Name the binding actually serving, and when a managed client was
            // skipped, why.
            string managedNote = string.IsNullOrWhiteSpace(managedSkipped)
                ? "no loaded Autodesk.IDSDK has it; it was added in Autodesk.IDSDK 1.2.11"
                : "a loaded Autodesk.IDSDK has it, but " + managedSkipped;
            // A managed version is supplied only when the managed route is found and not skipped.
            // Otherwise the native export is named as the one called first.
            string lead = string.IsNullOrWhiteSpace(managedVersion)
                ? $"native {mcpValidateTokenExport} is called first (the managed Client.McpValidateToken is not "
                  + $"used: {managedNote})"
                : "Autodesk.IDSDK.Client.McpValidateToken (Autodesk.IDSDK " + managedVersion + ") is called first";
            return lead + ", against " + location + "; the JWKS fallback only serves tokens IDSDK does not "
                 + "evaluate. The route is chosen per request; the route that validates requests is logged when "
                 + "it first answers and whenever it changes.";
        }

        /// <summary>
        /// Who validated a request, so every place a verdict shows says which
        /// code ran. A request served by the JWKS fallback skips IDSDK's
        /// device-session check.
        /// </summary>
        internal static string DescribeValidation(IdsdkOutcome outcome, bool servedByJwks)
        {
            if (!servedByJwks)
            {
                return "Token validated by IDSDK: " + (outcome.Route ?? "(route not recorded)");
            }
            // A null route means no IDSDK route ran at all. A route with no status means the call
            // threw before returning one.
            string why = outcome.Route is null
                ? "IDSDK was not reachable (JalranixIdentitySDK.dll not mapped, or no idsdk_mcp_validate_token export)"
                : "IDSDK did not evaluate it: " + (outcome.StatusCode is { } sdkStatus
                    ? DescribeStatusCode(sdkStatus)
                    : "its call failed") + ", via " + outcome.Route;
            return "Token validated by the JWKS fallback, not IDSDK — " + why + ". The device-session check "
                 + "was not made.";
        }

        internal static string DescribeDirectTransport()
        {
            try
            {
                lock (syncRoot)
                {
                    string? path = MappedModulePath(IdsdkModuleName);
                    IntPtr moduleHandle = GetModuleHandle(IdsdkModuleName);
                    bool exportPresent = moduleHandle != IntPtr.Zero && GetProcAddress(moduleHandle, mcpValidateTokenExport) != IntPtr.Zero;
                    // This shares the managed-method cache with ResolveDirectValidate, which is
                    // why it runs under syncRoot. It never touches the export cache.
                    MethodInfo? managedValidate = cachedManagedValidate
                        ?? (cachedManagedValidate = FindManagedMcpValidate(LoadedAssembliesDefaultFirst()));
                    string? skip = managedValidate is null ? null : ManagedRouteSkipReason(
                        managedValidate.DeclaringType?.Assembly.Location, path);
                    string? managedVersion = managedValidate is not null && skip is null
                        ? managedValidate.DeclaringType?.Assembly.GetName().Version?.ToString()
                        : null;
                    return FormatDirectTransport(path, ReadFileVersion(path), exportPresent, managedVersion, skip);
                }
            }
            catch (Exception ex)
            {
                return $"direct IDSDK route could not be described ({ex.GetType().Name}: {ex.Message}).";
            }
        }

        // ------------------------------------------------------------------
        // Managed route: Autodesk.IDSDK.Client.McpValidateToken
        //
        // Preferred over the native export when it is loaded and binds the same
        // mapped JalranixIdentitySDK.dll; the native call stays the fallback.
        // ------------------------------------------------------------------

        // Resolved once: null = not looked up yet, or resolution failed.
        private static MethodInfo? cachedManagedValidate;

        private const string managedAssemblyName = "Autodesk.IDSDK";
        private const string managedClientTypeName = "Autodesk.IDSDK.Client";
        private const string managedValidateMethodName = "McpValidateToken";

        /// <summary>
        /// Locate Client.McpValidateToken(string, string, string) -> int over all
        /// loaded assemblies. A candidate must be named Autodesk.IDSDK and expose
        /// the method; the first hit wins. Exceptions while scanning are treated as a miss.
        /// </summary>
        internal static MethodInfo? FindManagedMcpValidate(IEnumerable<Assembly> assemblies)
        {
            foreach (var assembly in assemblies)
            {
                try
                {
                    // The name match is ordinal and case-sensitive. Because the first hit wins,
                    // the enumeration order decides which copy is used.
                    if (!string.Equals(assembly.GetName().Name, managedAssemblyName, StringComparison.Ordinal))
                        continue;
                    var type = assembly.GetType(managedClientTypeName, throwOnError: false);
                    var method = type?.GetMethod(
                        managedValidateMethodName,
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new[] { typeof(string), typeof(string), typeof(string) },
                        null);
                    // int (or int-based enum) return: the status code, same as
                    // the native export. Anything else is not the validation hook.
                    if (method is not null && ReturnsStatusCode(method.ReturnType))
                        return method;
                }
                catch (Exception)
                {
                    // Skip an assembly that cannot be inspected and try the next.
                }
            }
            return null;
        }

        private static bool ReturnsStatusCode(Type returnType)
            => returnType == typeof(int)
               || (returnType.IsEnum && Enum.GetUnderlyingType(returnType) == typeof(int));

        /// <summary>
        /// Invoke the resolved managed entry and normalize to int. Enum return
        /// types convert from the underlying value; a TargetInvocationException
        /// is unwrapped so the caller sees the SDK's own exception.
        /// </summary>
        internal static int InvokeManagedMcpValidate(
            MethodInfo method, string resourceId, string scopes, string token)
        {
            try
            {
                // A null return converts to 0, which is not 1000, so it counts as a token
                // rejection. A boxed enum converts to its underlying int.
                object? raw = method.Invoke(null, new object[] { resourceId, scopes, token });
                return Convert.ToInt32(raw, CultureInfo.InvariantCulture);
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                // This rethrows the SDK's own exception with its original stack trace.
                // ValidateDirectOnce then reports that type instead of TargetInvocationException.
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw; // unreachable: Throw always throws
            }
        }

        // Default context first, then every other context.
        private static IEnumerable<Assembly> LoadedAssembliesDefaultFirst()
        {
            // The default context comes first so its copy wins in FindManagedMcpValidate. It is
            // skipped below because AssemblyLoadContext.All includes it too.
            foreach (var assembly in AssemblyLoadContext.Default.Assemblies)
                yield return assembly;
            foreach (var context in AssemblyLoadContext.All)
                if (context != AssemblyLoadContext.Default)
                    foreach (var assembly in context.Assemblies)
                        yield return assembly;
        }

        /// <summary>
        /// Whether the managed route's assembly binds the same
        /// JalranixIdentitySDK.dll the process has mapped: when a different copy
        /// sits beside the assembly, the binding would load that one.
        /// </summary>
        /// <returns>null when the managed route is safe; otherwise why not —
        /// worded for embedding in the capability log line.</returns>
        internal static string? ManagedRouteSkipReason(
            string? assemblyLocation, string? mappedNativePath,
            Func<string, bool>? fileExists = null)
        {
            // Worked case: the managed assembly is in folder A, the process has
            // B\JalranixIdentitySDK.dll mapped, and A\JalranixIdentitySDK.dll exists. The two full paths
            // differ, so the route is skipped. If no copy sits in A, null is returned.
            if (string.IsNullOrWhiteSpace(assemblyLocation))
            {
                return "it was not loaded from a file, so where it would look for JalranixIdentitySDK.dll cannot "
                     + "be checked";
            }
            if (string.IsNullOrWhiteSpace(mappedNativePath))
            {
                return $"the path of the mapped JalranixIdentitySDK.dll is unknown, so it cannot be compared with "
                     + $"the copy beside the managed binding";
            }
            string? directory;
            try
            {
                directory = Path.GetDirectoryName(assemblyLocation);
                if (string.IsNullOrEmpty(directory)) return "its folder cannot be determined";
                string beside = Path.GetFullPath(Path.Combine(directory, IdsdkModuleName));
                if (!(fileExists ?? File.Exists)(beside)) return null; // nothing to shadow the mapped copy
                // The comparison is case-insensitive, matching Windows file-name rules, and both
                // sides go through GetFullPath so relative segments do not cause a mismatch.
                return string.Equals(beside, Path.GetFullPath(mappedNativePath), StringComparison.OrdinalIgnoreCase)
                    ? null
                    : $"a different {IdsdkModuleName} sits beside it ({beside}) than the mapped "
                    + $"{mappedNativePath}, and the binding would load that one";
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return "its folder could not be examined (" + e.GetType().Name + ")";
            }
        }

        /// <summary>A route: the entry point and what was actually bound,
        /// which is what serving-change log lines name.</summary>
        internal readonly record struct DirectRoute(Func<string, string, string, int> Call, string Label);

        /// <summary>Outcome of a validation and the route that served it.</summary>
        internal readonly record struct IdsdkOutcome(bool Valid, bool HasVerdict, string? Reason, string? Route, int? StatusCode);

        /// <summary>Label on the log for a route substituted through the
        /// test seam.</summary>
        private const string injectedRouteLabel = "test override";

        /// <summary>
        /// Resolve the validation route under syncRoot (callers lock before
        /// calling). Prefers the managed Autodesk.IDSDK.Client with the direct
        /// P/Invoke kept as the fallback. Null when the module is not mapped,
        /// the export is missing, or binding fails.
        /// </summary>
        private static DirectRoute? ResolveDirectValidate()
        {
            try
            {
                IntPtr handle = GetModuleHandle(IdsdkModuleName);
                if (handle == IntPtr.Zero) return null;
                IntPtr export = GetProcAddress(handle, mcpValidateTokenExport);
                if (export == IntPtr.Zero) return null;

                // The export address stands for the mapped copy. A different address means another
                // module instance, so the native delegate, the path and the version are all
                // dropped together.
                if (export != cachedDirectExport)
                {
                    cachedDirectValidate = null;
                    cachedDirectExport = export;
                    // Path and version are re-read exactly when the export behind
                    // the module changes, and stay cached across plain validation calls.
                    cachedIdsdkPath = MappedModulePath(IdsdkModuleName);
                    cachedIdsdkVersion = ReadFileVersion(cachedIdsdkPath);
                }
                string location = string.IsNullOrWhiteSpace(cachedIdsdkVersion)
                    ? "JalranixIdentitySDK"
                    : "JalranixIdentitySDK " + cachedIdsdkVersion;

                // Prefer the managed client when it is loaded and binds the same
                // mapped copy of JalranixIdentitySDK.dll; otherwise use the native export.
                MethodInfo? managed = cachedManagedValidate
                    ?? (cachedManagedValidate = FindManagedMcpValidate(LoadedAssembliesDefaultFirst()));
                // The managed route is rejected whenever a reason is returned, even one that only
                // says the paths could not be compared. In that case the native export is used
                // instead.
                if (managed is not null
                    && ManagedRouteSkipReason(managed.DeclaringType?.Assembly.Location, cachedIdsdkPath) is not null)
                {
                    managed = null;
                }
                if (managed is not null)
                {
                    var version = managed.DeclaringType?.Assembly.GetName().Version;
                    string label = $"managed {managedClientTypeName}.{managedValidateMethodName} [{version}], {location}";
                    // Copy the method into a non-nullable local so the lambda captures a fixed
                    // target instead of the reassignable variable.
                    MethodInfo managedMethod = managed;
                    return new DirectRoute(
                        (resourceId, scopes, token) => InvokeManagedMcpValidate(managedMethod, resourceId, scopes, token),
                        label);
                }

                // The delegate is kept in cachedDirectValidate, so the same one is reused while
                // the export address stays the same.
                var native = cachedDirectValidate
                    ?? (cachedDirectValidate = Marshal.GetDelegateForFunctionPointer<McpValidateTokenNative>(export));
                string directLabel = $"native {mcpValidateTokenExport}, {location}";
                return new DirectRoute((resourceId, scopes, token) => native(resourceId, scopes, token), directLabel);
            }
            catch (Exception)
            {
                // Any failure while binding is treated as "no route", which callers report as
                // unverdicted.
                return null;
            }
        }
    }
}
