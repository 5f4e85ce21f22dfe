using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Dynamo.MCP.Server;

/// <summary>
/// Request-time authorization for the MCP HTTP listener. The checks are layered:
///
///   Tier 1 / 2  presence + JWT shape and expiry. A cheap screen that blocks a caller
///               that never obtained an access token.
///
///   Tier 3      validation via the ADP IDSDK wrapper. If the wrapper renders no verdict,
///               Tier 3 falls back to direct JWKS signature verification (JwksTokenValidator).
/// </summary>
internal static class McpRequestAuthorizer
{
    /// <summary>
    /// The trailing space is part of the prefix, so "Bearer" with nothing after it fails the
    /// StartsWith check as a non-Bearer scheme rather than reaching the empty-token check.
    /// </summary>
    private const string BearerPrefix = "Bearer ";

    // The scope required of access tokens presented to the MCP server.
    private const string McpScopes = "mcp:default";

    /// <summary>
    /// The resource id access tokens must be issued for. Tier 3 rejects a token issued for
    /// any other resource.
    /// </summary>
    internal static string ConfiguredResourceId { get; set; }

    /// <summary>
    /// Returns the accept/deny decision plus the reason.
    ///
    ///   1. The ADP IDSDK wrapper is tried FIRST. When it accepts, or rejects decisively, its
    ///      verdict and reason are returned unchanged.
    ///
    ///   2. Direct JWKS verification (JwksTokenValidator) is the FALLBACK, for the case the
    ///      wrapper has no verdict to give.
    /// </summary>
    private static (bool accepted, string reason) DefaultTokenValidator(string token, string resourceId)
    {
        // The wrapper runs first so its decisive rejection is final; the JWKS fallback never gets
        // a chance to accept a token the wrapper has refused.
        var wrapper = IdsdkValidator.ValidateWithVerdict(token, resourceId, McpScopes);
        if (wrapper.accepted)
        {
            return (true, null);
        }

        // A non-decisive rejection falls through to local verification, while a decisive one
        // returns the wrapper's reason unchanged.
        if (wrapper.decisive)
        {
            return (false, wrapper.reason);
        }

        // The wrapper produced no verdict. Validate directly.
        var local = JwksTokenValidator.Validate(token, resourceId);
        if (local.accepted)
        {
            return (true, null);
        }

        // Both reasons are kept, so a denial records why the wrapper gave no verdict and why the
        // fallback then rejected the token.
        return (
            false,
            $"IDSDK rendered no verdict ({wrapper.reason ?? "no reason recorded"}), and the JWKS " +
            $"fallback rejected the token ({local.reason ?? "no reason recorded"})"
        );
    }

    /// <summary>
    /// Startup self-test for the IDSDK validation machinery.
    /// </summary>
    internal static (IdsdkValidator.SelfTestResult result, string detail) SelfTestIdsdk()
    {
        // An unset resource id is passed as an empty string, so the self-test runs against the
        // same value Tier 3 would use.
        return IdsdkValidator.SelfTest(ConfiguredResourceId ?? string.Empty, McpScopes);
    }

    /// <summary>
    /// Check a request's Authorization header. Callers MUST reject the request when this
    /// returns false — there is no degraded mode that serves unauthorized traffic.
    /// </summary>
    public static bool IsAuthorized(HttpListenerRequest request)
        => IsAuthorizedHeaderFull(request?.Headers?["Authorization"], out _);

    /// <summary>Same check, surfacing the Tier 1-3 reason.</summary>
    public static bool IsAuthorized(HttpListenerRequest request, out string reason)
        => IsAuthorizedHeaderFull(request?.Headers?["Authorization"], out reason);

    /// <summary>
    /// Full header check: Tier 1/2 shape screen, then Tier 3 token validation.
    /// </summary>
    internal static bool IsAuthorizedHeaderFull(string authHeader) => IsAuthorizedHeaderFull(authHeader, out _);

    /// <summary>The same check, surfacing WHY a header was denied instead of only that it
    /// was.</summary>
    internal static bool IsAuthorizedHeaderFull(string authHeader, out string reason)
    {
        // Tier 1/2 runs before any validator call, so malformed or expired tokens never reach the
        // IDSDK wrapper or the JWKS lookup.
        if (!IsAuthorizedHeader(authHeader, out reason))
        {
            return false;
        }

        // This always returns false, so every header that passes the shape screen goes on to Tier
        // 3.
        if (IsIdsdkValidationSkipped())
        {
            reason = null;
            return true;
        }

        var token = ExtractToken(authHeader);
        // ExtractToken repeats the Tier 1 parsing, and this branch is reachable only if the two
        // parsers ever disagree.
        if (string.IsNullOrEmpty(token))
        {
            reason = "Tier 3: token missing after Bearer prefix";
            return false;
        }

        try
        {
            // The resource id is read on every request, so changing ConfiguredResourceId affects
            // the next request without a restart.
            var validation = TokenValidator(token, ConfiguredResourceId ?? string.Empty);
            if (validation.accepted)
            {
                reason = null;
                return true;
            }

            // The diagnostic carries only the summarized claims from DescribeTokenClaims, never
            // the raw token.
            reason = "Tier 3 (IDSDK): " + (validation.reason ?? "validator returned false without a reason") +
                     " [configured resource_id='" + (ConfiguredResourceId ?? "(unset)") + "'] " +
                     "[token claims: " + DescribeTokenClaims(token) + "]";
            return false;
        }
        catch (Exception ex)
        {
            // A validator exception is treated as a denial, so a throwing validator fails closed.
            reason = $"Tier 3 (IDSDK): validator threw {ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Tier 1 (presence) + Tier 2 (structural JWT inspection).
    /// No signature verification, no issuer check, no audience check, no scope check
    /// at this tier.
    /// </summary>
    internal static bool IsAuthorizedHeader(string authHeader) => IsAuthorizedHeader(authHeader, out _);

    /// <summary>Presence + structural checks, denial reason surfaced. Every denial says WHICH
    /// shape check failed rather than a bare "rejected".</summary>
    internal static bool IsAuthorizedHeader(string authHeader, out string reason)
    {
        reason = null;

        // The scheme match ignores case, so "bearer x" and "BEARER x" are accepted as well.
        if (string.IsNullOrEmpty(authHeader)
            || !authHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            reason = string.IsNullOrEmpty(authHeader)
                ? "Tier 1: no Authorization header"
                : "Tier 1: Authorization header is not a Bearer scheme";
            return false;
        }

        // Trim removes surrounding whitespace, so "Bearer    " leaves an empty token and is
        // rejected below.
        var token = authHeader.Substring(BearerPrefix.Length).Trim();
        if (string.IsNullOrEmpty(token))
        {
            reason = "Tier 1: Bearer scheme with an empty token";
            return false;
        }

        // Tier 2: inspect the JWT segments. We only confirm the token is well-formed and
        // not obviously expired, so tokens that could not possibly be valid are rejected.
        var parts = token.Split('.');
        // Empty segments are rejected as well, so "a..c" fails here even though Split returns
        // three parts.
        if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0 || parts[2].Length == 0)
        {
            reason = $"Tier 2: token is not a three-segment JWT (segments={parts.Length})";
            return false;
        }

        try
        {
            var payloadBytes = Base64UrlDecode(parts[1]);
            using var payload = JsonDocument.Parse(payloadBytes);
            // A missing, non-numeric or non-integer exp skips the expiry check, so a token without
            // exp passes Tier 2 and expiry is left to Tier 3.
            if (payload.RootElement.TryGetProperty("exp", out var exp)
                && exp.ValueKind == JsonValueKind.Number
                && exp.TryGetInt64(out var expSeconds))
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The check uses >=, so a token is already rejected in the same second as its exp,
                // e.g. exp=1000 and now=1000 is denied as "expired 0s ago".
                if (now >= expSeconds)
                {
                    reason = $"Tier 2: token expired {now - expSeconds}s ago (exp={expSeconds}, now={now})";
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is recorded, so payload content never reaches the
            // reason.
            reason = "Tier 2: could not parse JWT payload: " + ex.GetType().Name;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Write a 401 response. Callers should not attempt to serve MCP content
    /// once this has been written.
    /// </summary>
    public static void WriteUnauthorized(HttpListenerResponse response)
    {
        if (response == null)
        {
            return;
        }

        // The status and header are set in their own try, so a failure here still lets Close run
        // and end the connection.
        try
        {
            response.StatusCode = (int)HttpStatusCode.Unauthorized;
            response.AddHeader("WWW-Authenticate", "Bearer");
        }
        catch
        {
            // Response may already be partially written; nothing useful to do here.
        }

        try
        {
            response.Close();
        }
        catch
        {
        }
    }

    // IDSDK validation is always enforced.
    internal static bool IsIdsdkValidationSkipped()
    {
        return false;
    }

    /// <summary>
    /// Whether this is a test-hooks build. Always false.
    /// </summary>
    internal static bool IsTestHooksBuild => false;

    /// <summary>Non-secret, human-readable facts about a token for denial diagnostics: who it
    /// was issued to and for, and when. Never the raw token — a log line is not a place for a
    /// credential.</summary>
    private static string DescribeTokenClaims(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return "(no token)";
        }

        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return $"(not a three-segment JWT, segments={parts.Length})";
        }

        var fields = new List<string>();
        void ReadSegment(string segment, string label, string[] names,
            bool presenceOnly = false, int truncateTo = 0)
        {
            try
            {
                using var doc = JsonDocument.Parse(Base64UrlDecode(segment));
                foreach (var name in names)
                {
                    if (doc.RootElement.TryGetProperty(name, out var el))
                    {
                        if (presenceOnly)
                        {
                            // Existence only — subject IDs are never logged.
                            fields.Add($"{name}=<present>");
                            continue;
                        }

                        var text = el.ValueKind == JsonValueKind.String
                            ? el.GetString()
                            : el.ToString();
                        if (truncateTo > 0 && text != null && text.Length > truncateTo)
                        {
                            text = text.Substring(0, truncateTo) + "…";
                        }

                        fields.Add($"{name}={text}");
                    }
                }
            }
            catch (Exception ex)
            {
                fields.Add($"{label}-unreadable:{ex.GetType().Name}");
            }
        }

        ReadSegment(parts[0], "header", new[] { "alg", "typ", "kid" });
        ReadSegment(parts[1], "payload", new[] { "exp" });
        // Issuer, audience and scopes are cut to 24 characters, which is enough to tell values
        // apart without logging them whole.
        ReadSegment(parts[1], "payload", new[] { "iss", "aud", "scp", "scope" }, truncateTo: 24);
        // The client id keeps only 8 characters, for example a 36-character id becomes its first 8
        // followed by "…".
        ReadSegment(parts[1], "payload", new[] { "client_id" }, truncateTo: 8);
        // Subject and user ids are logged only as present, never as their values.
        ReadSegment(parts[1], "payload", new[] { "sub", "userid" }, presenceOnly: true);

        // Each ReadSegment call parses its segment again, so a broken payload adds one
        // "payload-unreadable" entry for each of the four payload calls.
        return fields.Count > 0 ? string.Join(", ", fields) : "(no recognized claims)";
    }

    private static string ExtractToken(string authHeader)
    {
        if (string.IsNullOrEmpty(authHeader)
            || !authHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var token = authHeader.Substring(BearerPrefix.Length).Trim();
        return string.IsNullOrEmpty(token) ? null : token;
    }

    private static byte[] Base64UrlDecode(string input)
    {
        // Base64url is converted to standard base64 alphabet and padding is restored, because
        // Convert.FromBase64String needs both.
        var s = input.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
            // A length of 1 mod 4 cannot come from any byte sequence, so padding cannot repair it.
            case 1:
                throw new FormatException("Invalid base64url segment length");
        }

        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// The single authority decision point. A delegate rather than a method so tests can
    /// substitute controlled outcomes.
    /// </summary>
    internal static Func<string, string, (bool accepted, string reason)> TokenValidator { get; set; }
        = DefaultTokenValidator;
}
