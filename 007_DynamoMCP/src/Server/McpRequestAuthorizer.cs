namespace Dynamo.MCP.Server
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.Json;
    using Dynamo.MCP.Server.Common;

    /// <summary>
    /// Authorizes an HTTP request in three tiers. Each rejection names the tier that failed. The
    /// cheap local tiers run first, so a malformed or expired token never reaches the validator.
    /// </summary>
    internal static class McpRequestAuthorizer
    {
        // Tier 1: RFC 9110 §11.1 + RFC 6750 §2.1:
        //   - Tier 1: header present and scheme is `Bearer` (case-insensitive per RFC).

        // Tier 2: RFC 7519 §4.1.4 / §6: token shape parses as `header.payload.signature`
        //   with three base64url-decodable segments, and (if present) the `exp`
        //   claim has not elapsed. Signature verification is Tier 3.
        private const string BearerPrefix = "Bearer ";

        // Tier 3: The Autodesk Identity SDK (IDSDK), validating the token with
        //   the server's own configured resource id. DefaultTokenValidator is
        //   the only place IDSDK is wired in; TokenValidator, below, merely
        //   defaults to it and is replaceable. When IDSDK renders no verdict,
        //   the JWKS fallback validates against the same resource id.
        //
        // The `mcp:default` scope is asked for in the IDSDK validation call.
        private const string McpScopes = "mcp:default";

        /// <summary>
        /// The server identity Tier 3 validates against: this server's own
        /// Autodesk Platform Services client id.
        /// </summary>
        internal static string ConfiguredResourceId { get; set; }

        /// <summary>
        /// Returns (true, null) on acceptance. OnValidated is called only for accepted tokens, so
        /// the logged outcome tracks successful validations alone.
        /// </summary>
        private static (bool Valid, string Reason) DefaultTokenValidator(string token, string resourceId)
        {
            IdsdkValidator.IdsdkOutcome idsdk = IdsdkValidator.ValidateWithRoute(token, resourceId, McpScopes);
            string idsdkReason = idsdk.Reason;

            if (idsdk.Valid)
            {
                McpClientTracker.OnValidated(IdsdkValidator.DescribeValidation(idsdk, servedByJwks: false));
                return (true, null);
            }

            if (idsdk.HasVerdict)
            {
                // IDSDK ran and said no. That verdict is not second-guessed with
                // a locally-decoded signature.
                return (false, idsdkReason);
            }

            // IDSDK could not render a verdict at all. Consult the locally
            // decoded signature, still checking that the token names this
            // server as its resource.
            (bool Valid, string Reason) local = JwksTokenValidator.Validate(token, resourceId);
            // The fallback validates against the same resource id as IDSDK.
            if (local.Valid)
            {
                McpClientTracker.OnValidated(IdsdkValidator.DescribeValidation(idsdk, servedByJwks: true));
                return (true, null);
            }

            // Both reasons go into one message so the log shows why each path declined.
            return (false,
                $"IDSDK rendered no verdict ({idsdkReason ?? "no reason recorded"}), and the JWKS " +
                $"fallback rejected the token ({local.Reason ?? "no reason recorded"})");
        }

        /// <summary>
        /// Runs the IDSDK self test against this server's configured identity.
        /// </summary>
        internal static (IdsdkValidator.SelfTestResult State, string Detail) SelfTestIdsdk()
        {
            // A null resource id is passed as an empty string, as in the full check.
            return IdsdkValidator.SelfTest(ConfiguredResourceId ?? string.Empty, McpScopes);
        }

        // ---- public API ----

        public static bool IsAuthorized(HttpListenerRequest request)
        {
            // A null request or missing headers gives a null header, which Tier 1 rejects as "no
            // Authorization header".
            return IsAuthorizedHeaderFull(request?.Headers?["Authorization"], out _);
        }

        /// <summary>
        /// As <see cref="IsAuthorized(HttpListenerRequest)"/>, but on failure also
        /// reports which tier rejected the request and why, so an operator can
        /// diagnose a 401 without reproducing it by hand.
        /// </summary>
        public static bool IsAuthorized(HttpListenerRequest request, out string reason)
        {
            return IsAuthorizedHeaderFull(request?.Headers?["Authorization"], out reason);
        }

        internal static bool IsAuthorizedHeaderFull(string authHeader)
        {
            return IsAuthorizedHeaderFull(authHeader, out _);
        }

        /// <summary>
        /// Full three-tier check: header shape (Tier 1), token shape and expiry
        /// (Tier 2), then the configured token validator (Tier 3, by default
        /// <see cref="DefaultTokenValidator"/>) against this server's own
        /// configured identity. The reason is null on success.
        /// </summary>
        internal static bool IsAuthorizedHeaderFull(string authHeader, out string reason)
        {
            // Tiers 1 and 2 run first, so malformed or expired tokens are rejected without calling
            // the validator.
            if (!IsAuthorizedHeader(authHeader, out reason))
            {
                return false;
            }

            if (IsIdsdkValidationSkipped())
            {
                return true;
            }

            string token = ExtractToken(authHeader);
            // Tier 1 already rejects an empty token, so this is reached only if ExtractToken and
            // Tier 1 parse differently.
            if (string.IsNullOrEmpty(token))
            {
                reason = "Tier 3: token missing after Bearer prefix";
                return false;
            }

            try
            {
                // The configured token validator decides, and reports why it
                // declined; that reason is carried into the rejection.
                (bool valid, string validatorReason) = TokenValidator(token, ConfiguredResourceId ?? string.Empty);
                if (valid)
                {
                    reason = null;
                    return true;
                }

                // Carries the configured id and a redacted claim summary, so a resource mismatch
                // shows up in the log.
                reason = "Tier 3 (IDSDK): "
                    + (validatorReason ?? "validator returned false without a reason")
                    + " [configured resource_id='" + (ConfiguredResourceId ?? "(unset)")
                    + "'] [token claims: " + DescribeTokenClaims(token) + "]";
                return false;
            }
            catch (Exception ex)
            {
                // A throwing validator counts as a rejection, never a pass. Only the exception's
                // type and message are kept.
                reason = "Tier 3 (IDSDK): validator threw " + ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        internal static bool IsAuthorizedHeader(string authHeader)
        {
            return IsAuthorizedHeader(authHeader, out _);
        }

        /// <summary>
        /// Tier 1 (header shape) and Tier 2 (token shape + expiry). The reason is
        /// null on success.
        /// </summary>
        internal static bool IsAuthorizedHeader(string authHeader, out string reason)
        {
            reason = null;

            // The prefix includes the space, so "Bearer" alone counts as not a Bearer scheme. The
            // match ignores case, so "bearer x" passes.
            if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
            {
                reason = string.IsNullOrEmpty(authHeader) ? "Tier 1: no Authorization header" : "Tier 1: Authorization header is not a Bearer scheme";
                return false;
            }

            // The trim accepts "Bearer   abc" as "abc". "Bearer   " becomes empty and is rejected
            // below.
            string token = authHeader.Substring(BearerPrefix.Length).Trim();
            if (string.IsNullOrEmpty(token))
            {
                reason = "Tier 1: Bearer scheme with an empty token";
                return false;
            }

            // Tier 2 part A: three-segment shape, all non-empty
            //   header.Payload.Signature base64url-encoded with no padding (RFC 7515 §3.1)
            string[] segments = token.Split('.');
            // "a.b" has two segments and "a..c" has an empty one, so both are rejected here.
            if (segments.Length != 3 || segments[0].Length == 0 || segments[1].Length == 0 || segments[2].Length == 0)
            {
                reason = $"Tier 2: token is not a three-segment JWT (segments={segments.Length})";
                return false;
            }

            // Tier 2 part B: `exp` claim, if present, must be in the future. Claims
            // like `iss`, `aud`, `scope`, `sub` are not decoded or checked in Tier 2;
            // signature verification is Tier 3.
            try
            {
                byte[] payloadBytes = Base64UrlDecode(segments[1]);
                using JsonDocument payload = JsonDocument.Parse(payloadBytes);
                // An absent, non-numeric or non-integer exp (1.5, or beyond the range of long)
                // skips the expiry check.
                if (payload.RootElement.TryGetProperty("exp", out JsonElement expElement)
                    && expElement.ValueKind == JsonValueKind.Number
                    && expElement.TryGetInt64(out long exp))
                {
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // Expiry is inclusive. With exp=1000 and now=1000 the reason reads "expired 0s
                    // ago".
                    if (now >= exp)
                    {
                        reason = $"Tier 2: token expired {now - exp}s ago (exp={exp}, now={now})";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Bad base64url, or a payload that is not JSON, is rejected at Tier 2.
                reason = "Tier 2: could not parse JWT payload: " + ex.GetType().Name;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Informational: which Autodesk environment issued the request's token,
        /// for the Dynamo log. The issuer is read unverified, which is all a log
        /// line needs.
        /// </summary>
        internal static string DescribeTokenEnvironment(string authHeader)
        {
            try
            {
                if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return "environment unknown (no bearer token)";
                }

                // Parsed like Tier 1 but without its empty-segment check, since only the issuer is
                // read.
                string[] segments = authHeader.Substring(BearerPrefix.Length).Trim().Split('.');
                if (segments.Length != 3)
                {
                    return "environment unknown (token is not a JWT)";
                }

                using JsonDocument payload = JsonDocument.Parse(Base64UrlDecode(segments[1]));
                if (!payload.RootElement.TryGetProperty("iss", out JsonElement iss)
                    || iss.ValueKind != JsonValueKind.String
                    || !Uri.TryCreate(iss.GetString(), UriKind.Absolute, out Uri issuer))
                {
                    return "environment unknown (token has no issuer)";
                }

                // Lowercased so matching on the host ignores case. Any host not listed still
                // appears in the result, after "environment unknown".
                string host = issuer.IdnHost.ToLowerInvariant();
                string environment = host switch
                {
                    "developer.api.autodesk.com" => "production",
                    "developer-stg.api.autodesk.com" => "staging",
                    "developer-dev.api.autodesk.com" => "development",
                    _ => "environment unknown",
                };
                return environment + " (" + host + ")";
            }
            catch (Exception ex)
            {
                return "environment unknown (could not read token issuer: " + ex.GetType().Name + ")";
            }
        }

        public static void WriteUnauthorized(HttpListenerResponse response)
        {
            if (response == null)
            {
                return;
            }

            // Kept separate from Close, so the response is still closed if setting the status or
            // header throws.
            try
            {
                response.StatusCode = (int)HttpStatusCode.Unauthorized;
                response.AddHeader("WWW-Authenticate", "Bearer");
            }
            catch
            {
                // ignore
            }

            try
            {
                response.Close();
            }
            catch
            {
                // ignore
            }
        }

        // ---- internals ----

        /// <summary>
        /// The configured token validator. The default calls the Autodesk
        /// Identity SDK (see <see cref="DefaultTokenValidator"/>); tests can
        /// substitute another.
        /// </summary>
        internal static Func<string, string, (bool Valid, string Reason)> TokenValidator { get; set; }
            = DefaultTokenValidator;

        /// <summary>
        /// Extracted from IsAuthorizedHeaderFull so the skip decision can be
        /// unit-tested without driving the full header / token / validator path.
        /// </summary>
        internal static bool IsIdsdkValidationSkipped()
        {
            return false;
        }

        internal static bool IsTestHooksBuild => false;

        /// <summary>
        /// Redacted (no signature, no token body) summary of a Bearer JWT's
        /// header and root payload claims, for rejection logs.
        /// </summary>
        private static string DescribeTokenClaims(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return "(no token)";
            }

            string[] segments = token.Split('.');
            if (segments.Length != 3)
            {
                return $"(not a three-segment JWT, segments={segments.Length})";
            }

            var fields = new List<string>();
            // Header fields print in full. iss, aud, scp and scope are cut to 24 characters with
            // "…"; client_id is cut to 8; sub and userid show only as present.
            ReadClaims(segments[0], "header", new[] { "alg", "typ", "kid" }, fields);
            ReadClaims(segments[1], "payload", new[] { "exp" }, fields);
            ReadClaims(segments[1], "payload", new[] { "iss", "aud", "scp", "scope" }, fields, truncateTo: 24);
            ReadClaims(segments[1], "payload", new[] { "client_id" }, fields, truncateTo: 8);
            ReadClaims(segments[1], "payload", new[] { "sub", "userid" }, fields, presenceOnly: true); // ids: presence only, never the value

            return fields.Count == 0 ? "(no recognized claims)" : string.Join(", ", fields);
        }

        private static string ExtractToken(string authHeader)
        {
            if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string token = authHeader.Substring(BearerPrefix.Length).Trim();
            return string.IsNullOrEmpty(token) ? null : token;
        }

        /// <summary>
        /// Restores base64 padding. Length 6 (mod 4 = 2) gets "==" and length 7 gets "=". Length 5
        /// (mod 4 = 1) cannot be valid and throws.
        /// </summary>
        private static byte[] Base64UrlDecode(string input)
        {
            string pad = input.Replace('-', '+').Replace('_', '/');
            switch (pad.Length % 4)
            {
                case 2: pad += "=="; break;
                case 3: pad += "="; break;
                case 1:
                    throw new FormatException("Invalid base64url segment length");
            }
            return Convert.FromBase64String(pad);
        }

        // ---- claim / header summary for rejection logs ----

        private static void ReadClaims(string segment, string label, string[] names, List<string> sink,
            bool presenceOnly = false, int truncateTo = 0)
        {
            // Each call decodes on its own, so a failure adds one "label-unreadable:Type" entry
            // for that group instead of ending the summary.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(Base64UrlDecode(segment));
                foreach (string name in names)
                {
                    if (!doc.RootElement.TryGetProperty(name, out JsonElement el))
                    {
                        continue;
                    }
                    if (presenceOnly)
                    {
                        sink.Add($"{name}=<present>");
                        continue;
                    }
                    // Non-string claims keep their raw JSON text, so exp prints as a number and an
                    // aud array prints with its brackets.
                    string value = el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
                    if (truncateTo > 0 && value != null && value.Length > truncateTo)
                    {
                        value = value.Substring(0, truncateTo) + "…";
                    }
                    sink.Add($"{name}={value}");
                }
            }
            catch (Exception ex)
            {
                sink.Add($"{label}-unreadable:{ex.GetType().Name}");
            }
        }
    }
}
