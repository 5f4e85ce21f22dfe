using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dynamo.MCP.Server
{
    /// <summary>
    /// Local validation for IDM-issued JWT access tokens. The token is checked for structure,
    /// then its <c>iss</c> is accepted only when it is a trusted MCP-authority host, its claims
    /// are checked, and the signature is verified against the issuer's published JWKS.
    ///
    /// An off-list <c>iss</c> is a hard fail: accepting it would let an attacker stand up their
    /// own JWKS and mint their own tokens. A <c>kid</c> absent from the trusted issuer's cached
    /// key set triggers one forced refetch (rate-limited per issuer) before the token is refused,
    /// since the issuer's keys may have rotated.
    /// </summary>
    internal static class JwksTokenValidator
    {
        // RS256 only. A token asserting any other alg (including "none", and including an HS256
        // token signed with the published public key as an HMAC secret) is refused outright rather
        // than verified against a key selected by that same header.
        private const string requiredAlgorithm = "RS256";

        // The audience IDM reports for a generic device-flow token. Accepted alongside the
        // deployment's own configured resource_id.
        private const string genericDeviceAudience = "adskidmgr://com.autodesk.mcp.local";

        // IDM's MCP authority hosts, one per environment. The list is closed.
        private static readonly string[] trustedHosts = new[]
        {
            "developer.api.autodesk.com",
            "developer-stg.api.autodesk.com",
            "developer-dev.api.autodesk.com",
        };

        // clock skew tolerance for exp/nbf.
        private static readonly TimeSpan clockSkew = TimeSpan.FromMinutes(2);

        // how long a fetched JWKS document is trusted before it is refreshed.
        private static readonly TimeSpan jwksCacheLifetime = TimeSpan.FromMinutes(10);

        // Minimum interval between forced refetches of the same issuer. Without this, a flood of
        // tokens carrying unknown kids would turn the rotation-recovery refetch into an outbound
        // HTTP request per call.
        private static readonly TimeSpan forcedRefreshFloor = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Performs the host's GET. Production callers use the default, which is below; tests
        /// may replace it to serve canned responses without sending a request.
        /// </summary>
        internal static Func<Uri, string> HttpGet { get; set; } = DefaultHttpGet;

        // The JWKS fetch client. AllowAutoRedirect is off because the issuer allowlist check
        // consults only the URL a request was asked for, never the one it was answered with, so a
        // redirect could otherwise hand back a key set from a host outside the allowlist.
        internal static HttpClientHandler CreateRedirectBlockingHandler()
        {
            // The caller owns the returned handler. The production client keeps its handler for
            // the life of the process.
            return new HttpClientHandler { AllowAutoRedirect = false };
        }

        // Production fetch. A slow or unreachable issuer must not stall request handling
        // indefinitely.
        private static readonly Lazy<HttpClient> httpClient = new(() => new HttpClient(CreateRedirectBlockingHandler())
        {
            Timeout = TimeSpan.FromSeconds(5),
        });

        private static string DefaultHttpGet(Uri uri)
        {
            // This blocks the calling thread until the response arrives or the 5 s client timeout
            // expires.
            using var response = httpClient.Value.GetAsync(uri).GetAwaiter().GetResult();
            // Non-2xx responses throw here. Because redirects are not followed, a 3xx also throws
            // instead of being chased to another host.
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        // Cache both the fetched JWKS document, keyed by issuer, and the URL it was actually
        // fetched from (the derived "/v1/keys" location or the jwks_uri found through OIDC
        // discovery), so a later fetch goes straight to the same location.
        private sealed record CachedDocument(string Content, DateTimeOffset FetchedAt);

        private static readonly Dictionary<string, CachedDocument> jwksByIssuer = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> jwksUriByIssuer = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the moment of the last forced refetch attempt per issuer, whether or not that
        /// attempt succeeded.
        /// </summary>
        private static readonly Dictionary<string, DateTimeOffset> lastForcedRefresh = new(StringComparer.Ordinal);
        private static readonly object cacheLock = new();

        // The location derived from the issuer for its published key set ("{issuer}/v1/keys").
        private const string mcpKeysPath = "/v1/keys";

        /// <summary>
        /// Validates a bearer token offline.
        /// </summary>
        /// <param name="token">
        /// Accepted only when it is a structurally well-formed RS256 JWT whose <c>iss</c> is
        /// allowed, whose <c>exp</c>/<c>nbf</c> hold, whose <c>aud</c> matches this deployment's
        /// resource_id or the generic-device audience, and whose signature verifies against the
        /// issuer's published JWKS. Everything else is rejected.
        /// </param>
        /// <param name="resourceId">
        /// The running deployment's configured resource_id. The token's <c>aud</c> must name it.
        /// </param>
        /// <returns>
        /// <c>(true, null)</c> when every check passes; otherwise <c>(false, reason)</c> with a
        /// description of which check failed.
        /// </returns>
        public static (bool Valid, string RejectionReason) Validate(string token, string resourceId)
        {
            if (string.IsNullOrEmpty(token))
                return (false, "empty bearer token");

            try
            {
                // Only compact JWS has exactly three segments. A five-segment JWE, or a token with
                // a stray dot, is rejected here.
                var parts = token.Split('.');
                if (parts.Length != 3)
                    return (false, $"token is not a three-segment JWT (segments={parts.Length})");

                string headerJson;
                string payloadJson;
                byte[] signature;
                try
                {
                    headerJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
                    payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                    signature = Base64UrlDecode(parts[2]);
                }
                catch (FormatException formatEx)
                {
                    // Only the exception type goes into the reason. The token content is never
                    // echoed.
                    return (false, "token segments are not valid base64url (" + formatEx.GetType().Name + ")");
                }

                var (headerOk, kid, headerRejection) = ReadHeader(headerJson);
                if (!headerOk)
                    return (false, headerRejection);

                // Trust is decided on the token's claimed issuer BEFORE any fetch, so an off-list
                // issuer can never cause this process to go and retrieve that issuer's keys.
                string issuer = ReadStringClaim(payloadJson, "iss");
                // ReadStringClaim yields null for a payload that is not a JSON object or has no
                // string iss. That null is reported here as an absent issuer.
                if (!IsTrustedAuthority(issuer, "token issuer (iss)", out var issuerRejection))
                    return (false, issuerRejection);

                // The claims are read from the payload before the signature is checked. This
                // ordering lets expired or wrong-audience tokens be refused without any key fetch.
                // A pass here means nothing until VerifySignature also passes.
                var claims = ValidateClaims(payloadJson, resourceId, DateTimeOffset.UtcNow);
                if (!claims.Valid)
                    return (false, claims.RejectionReason);

                return VerifySignature(parts[0], parts[1], signature, issuer, kid);
            }
            catch (Exception ex)
            {
                // Any unexpected failure (malformed JSON shape, HTTP error, key-format problem)
                // must reject rather than throw up the stack into request handling.
                return (false, $"JWKS validation error ({ex.GetType().Name}: {ex.Message})");
            }
        }

        /// <summary>
        /// Reads the JWS header, accepting only <see cref="requiredAlgorithm"/>.
        /// <c>alg</c> and <c>kid</c> are read exact-case and only as strings. An absent
        /// <c>kid</c> is allowed through: <see cref="SelectRsaKey"/> then takes the first
        /// usable RS256 signing key in the set, which must still verify the signature.
        /// </summary>
        internal static (bool Ok, string? Kid, string? RejectionReason) ReadHeader(string headerJson)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(headerJson);
            }
            catch (JsonException)
            {
                return (false, null, "token header is not valid JSON");
            }

            using (document)
            {
                // Valid JSON that is not an object, such as "[]" or "\"x\"", is refused. Otherwise
                // TryGetProperty would throw on it.
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return (false, null, "token header is not a JSON object");

                // Exact case, NOT StringComparison.OrdinalIgnoreCase.
                string? alg = document.RootElement.TryGetProperty("alg", out var algElement)
                    && algElement.ValueKind == JsonValueKind.String
                        ? algElement.GetString()
                        : null;

                // An absent or non-string alg arrives here as null and fails the ordinal
                // comparison.
                if (!string.Equals(alg, requiredAlgorithm, StringComparison.Ordinal))
                    return (false, null, $"token alg is '{alg ?? "(absent)"}', but only "
                        + $"{requiredAlgorithm} is accepted");

                // A non-string kid is treated as absent. SelectRsaKey then picks the first usable
                // key instead of matching one.
                string? kid = document.RootElement.TryGetProperty("kid", out var kidElement)
                    && kidElement.ValueKind == JsonValueKind.String
                        ? kidElement.GetString()
                        : null;

                return (true, kid, null);
            }
        }

        // ---- Issuer trust ----------------------------------------------------------------------

        /// <summary>
        /// A URL is trusted only when it names an MCP authority hosted on a member of
        /// <see cref="trustedHosts"/>: HTTPS, exact host, no credentials, query or fragment.
        /// </summary>
        internal static bool IsTrustedAuthority(string? url, string label, out string? reason)
        {
            reason = null;

            if (string.IsNullOrWhiteSpace(url))
            {
                reason = $"{label} is absent";
                return false;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                reason = $"{label} '{url}' is not an absolute URI";
                return false;
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
            {
                reason = $"{label} '{url}' is not https";
                return false;
            }

            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                reason = $"{label} '{url}' embeds credentials";
                return false;
            }

            // Uri returns empty strings for a missing query or fragment. A bare "?" or "#" still
            // produces a non-empty value and is rejected.
            if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            {
                reason = $"{label} '{url}' carries a query or fragment";
                return false;
            }

            // IdnHost, not Host, so a punycode-spelled lookalike never matches the ASCII entry.
            // DNS names are case-insensitive, hence OrdinalIgnoreCase.
            string host = uri.IdnHost;
            if (!Array.Exists(trustedHosts,
                    h => string.Equals(host, h, StringComparison.OrdinalIgnoreCase)))
            {
                reason = $"{label} host '{host}' is not one of the trusted MCP auth hosts "
                    + $"({string.Join(", ", trustedHosts)})";
                return false;
            }

            return true;
        }

        // ---- aud / exp / nbf -------------------------------------------------------------------

        /// <summary>
        /// Checks <c>aud</c> against the expected resource_id (plus the generic-device audience,
        /// per <see cref="genericDeviceAudience"/>), and <c>exp</c>/<c>nbf</c> against the given
        /// clock. <c>aud</c> may be a single string or an array. A missing <c>exp</c> is a
        /// rejection; <c>nbf</c> is checked only when present.
        /// </summary>
        internal static (bool Valid, string? RejectionReason) ValidateClaims(
            string payloadJson, string resourceId, DateTimeOffset now)
        {
            // Fail closed: with no resource_id there is nothing to match the token's aud against.
            if (string.IsNullOrEmpty(resourceId))
                return (false, "server has no configured resource_id to match the token's aud against");

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(payloadJson);
            }
            catch (JsonException)
            {
                return (false, "token payload is not valid JSON");
            }

            using (document)
            {
                // TryGetProperty throws on non-object roots, so this check must come before any
                // claim read.
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return (false, "token payload is not a JSON object");

                // TryGetProperty is case-sensitive, exactly what RFC 7519 requires of claim names.
                if (!document.RootElement.TryGetProperty("exp", out var expElement)
                    || expElement.ValueKind != JsonValueKind.Number
                    || !expElement.TryGetInt64(out long expSeconds))
                {
                    // A fractional or out-of-range exp fails TryGetInt64 and counts as missing.
                    return (false, "token carries no usable exp claim");
                }

                var expTime = DateTimeOffset.FromUnixTimeSeconds(expSeconds);
                // Expiry gets a grace period of clockSkew. With exp=1000 and a 120 s skew, the
                // token is still accepted at now=1119 and rejected from now=1120 onward.
                if (now - clockSkew >= expTime)
                    return (false, $"token expired at {expTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture)} "
                        + $"({(long)(now - expTime).TotalSeconds}s ago)");

                if (document.RootElement.TryGetProperty("nbf", out var nbfElement)
                    && nbfElement.ValueKind == JsonValueKind.Number
                    && nbfElement.TryGetInt64(out long nbfSeconds))
                {
                    var nbfTime = DateTimeOffset.FromUnixTimeSeconds(nbfSeconds);
                    // With nbf=1000 and a 120 s skew, the token is rejected at now=879
                    // (879+120=999) and accepted from now=880 onward. An nbf that is absent,
                    // non-numeric or outside Int64 is ignored.
                    if (now + clockSkew < nbfTime)
                        return (false, "token is not valid before "
                            + $"{nbfTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture)}");
                }

                var audiences = ReadAudiences(document.RootElement);
                // An aud that is absent, empty, or made only of non-string or empty entries ends
                // up here.
                if (audiences.Count == 0)
                    return (false, "token carries no aud claim");

                // Exact string equality. The deployment's own resource_id is always accepted; the
                // generic-device audience is accepted alongside it.
                if (!audiences.Contains(resourceId, StringComparer.Ordinal)
                    && !audiences.Contains(genericDeviceAudience, StringComparer.Ordinal))
                    return (false, $"token aud [{string.Join(", ", audiences)}] contains neither this server's "
                        + $"resource_id '{resourceId}' nor '{genericDeviceAudience}'");

                return (true, null);
            }
        }

        // RFC 7519 section 4.1.3: aud is either a single StringOrURI or an array of them.
        private static List<string> ReadAudiences(JsonElement payload)
        {
            var audiences = new List<string>();
            if (!payload.TryGetProperty("aud", out var audElement))
                return audiences;

            switch (audElement.ValueKind)
            {
                case JsonValueKind.String:
                    // An empty string is never added, so "aud":"" yields zero audiences and is
                    // rejected by the caller.
                    string? single = audElement.GetString();
                    if (!string.IsNullOrEmpty(single))
                        audiences.Add(single);
                    break;
                case JsonValueKind.Array:
                    foreach (var item in audElement.EnumerateArray())
                    {
                        // Non-string or empty items are skipped, mirroring the String case.
                        if (item.ValueKind == JsonValueKind.String)
                        {
                            string? member = item.GetString();
                            if (!string.IsNullOrEmpty(member))
                                audiences.Add(member);
                        }
                    }
                    break;
            }

            return audiences;
        }

        private static string? ReadStringClaim(string json, string name)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return null;
                return document.RootElement.TryGetProperty(name, out var element)
                    && element.ValueKind == JsonValueKind.String
                    ? element.GetString()
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static (bool Valid, string RejectionReason) VerifySignature(
            string headerSegment, string payloadSegment, byte[] signature, string issuer, string kid)
        {
            var (cachedContent, fetchProblem) = GetJwks(issuer, forceRefresh: false);
            if (cachedContent == null)
                return (false, fetchProblem!);

            string jwksJson = cachedContent;
            var key = SelectRsaKey(jwksJson, kid);

            // A null here covers an unknown kid, a JWKS that is not a key set, and a set whose RSA
            // entries were all filtered out.
            if (key == null)
            {
                // No matching key in the cached set: the issuer may have rotated its keys, so
                // refetch once before refusing the token.
                (cachedContent, fetchProblem) = GetJwks(issuer, forceRefresh: true);
                if (cachedContent == null)
                    return (false, fetchProblem!);

                jwksJson = cachedContent;
                key = SelectRsaKey(jwksJson, kid);
                if (key == null)
                    return (false, $"no {requiredAlgorithm} signing key matching kid='{kid ?? "(absent)"}' in the "
                        + $"JWKS published by {issuer} (refetched once in case of key rotation)");
            }

            var rsaKey = key.Value;

            // SHA256 over the raw "header.payload" octets, RFC 7515 section 5.2.
            var signingInput = Encoding.ASCII.GetBytes(headerSegment + "." + payloadSegment);

            using var rsa = RSA.Create();
            rsa.ImportParameters(rsaKey);
            // RS256 means RSASSA-PKCS1-v1_5 with SHA-256, which is why this padding mode is fixed.
            bool verified = rsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            return verified
                ? (true, null!)
                : (false, $"{requiredAlgorithm} signature does not verify against key kid='{kid ?? "(absent)"}' from {issuer}");
        }

        internal static RSAParameters? SelectRsaKey(string jwksJson, string kid)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(jwksJson);
            }
            catch (JsonException)
            {
                return null;
            }

            using (document)
            {
                // RFC 7517 section 5.1: a Key Set object's "keys" array is mandatory.
                if (document.RootElement.ValueKind != JsonValueKind.Object
                    || !document.RootElement.TryGetProperty("keys", out var keysElement)
                    || keysElement.ValueKind != JsonValueKind.Array)
                {
                    return null;
                }

                foreach (var entry in keysElement.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object) continue;

                    // The comparison is exact, so kty "rsa" is skipped.
                    if (ReadString(entry, "kty") != "RSA") continue;

                    // use, when present, must be "sig".
                    var use = ReadString(entry, "use");
                    // Keys marked for encryption ("enc") are never used to verify signatures.
                    if (!string.IsNullOrEmpty(use) && use != "sig") continue;

                    // alg, when present, must agree.
                    var candAlg = ReadString(entry, "alg");
                    if (!string.IsNullOrEmpty(candAlg) && candAlg != requiredAlgorithm) continue;

                    // kid, when this token's header named one, must match it.
                    if (kid != null && ReadString(entry, "kid") != kid) continue;

                    var modulusBase64Url = ReadString(entry, "n");
                    var exponentBase64Url = ReadString(entry, "e");
                    // A key with no modulus or exponent cannot be imported, so the search moves on
                    // rather than failing the whole set.
                    if (string.IsNullOrEmpty(modulusBase64Url) || string.IsNullOrEmpty(exponentBase64Url))
                        continue;

                    try
                    {
                        // Only modulus and exponent are set, so the imported key is public-only
                        // and can verify but not sign.
                        return new RSAParameters
                        {
                            Modulus = Base64UrlDecode(modulusBase64Url),
                            Exponent = Base64UrlDecode(exponentBase64Url),
                        };
                    }
                    catch (FormatException)
                    {
                        // A key whose modulus or exponent cannot be decoded is skipped.
                    }
                }
            }

            return null;
        }

        private static string? ReadString(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        /// <summary>
        /// Returns the issuer's JWKS content, served from cache when fresh, otherwise re-fetched.
        /// With <paramref name="forceRefresh"/> set, the cache is bypassed unless a forced attempt
        /// for the same issuer happened within <see cref="forcedRefreshFloor"/>. When a fetch
        /// fails, a stale cached copy is served if there is one; only when nothing is cached does
        /// this return a failure.
        /// </summary>
        private static (string Content, string Problem) GetJwks(string issuer, bool forceRefresh)
        {
            lock (cacheLock)
            {
                if (jwksByIssuer.TryGetValue(issuer, out var cached))
                {
                    if (forceRefresh)
                    {
                        // Rate-limit the refetch: within the floor the caller gets whatever is
                        // cached now.
                        if (lastForcedRefresh.TryGetValue(issuer, out var lastAttempt)
                            && DateTimeOffset.UtcNow - lastAttempt < forcedRefreshFloor)
                        {
                            // This branch serves the same content whose key lookup has just
                            // failed, so inside the floor the second SelectRsaKey call fails too
                            // and the token is refused without any network traffic. For example,
                            // with a floor of 30 s, an unknown kid at t=0 refetches, and another
                            // unknown kid at t=10 s is refused straight from cache.
                            return (cached.Content, null!);
                        }
                    }
                    else if (DateTimeOffset.UtcNow - cached.FetchedAt < jwksCacheLifetime)
                    {
                        return (cached.Content, null!);
                    }
                }
                // The forced-refresh stamp is written before the fetch and inside the lock.
                // Concurrent callers with unknown kids therefore hit the floor instead of all
                // fetching at once. A failed forced fetch still counts against the floor.
                if (forceRefresh)
                    lastForcedRefresh[issuer] = DateTimeOffset.UtcNow;
            }

            try
            {
                var (jwksUrl, content) = FetchKeySet(issuer);
                // The document and its timestamp are replaced together. Readers under the lock
                // never see new content paired with an old FetchedAt.
                lock (cacheLock)
                {
                    // Stamp the fetch AFTER it completes, so the cache ages from what the network
                    // returned rather than from when the outbound request began.
                    jwksByIssuer[issuer] = new CachedDocument(content, DateTimeOffset.UtcNow);
                }
                return (content, null!);
            }
            catch (Exception fetchEx)
            {
                // Last resort: an expired copy beats no copy at all.
                lock (cacheLock)
                {
                    if (jwksByIssuer.TryGetValue(issuer, out var stale))
                    {
                        // A stale copy is also returned on a forced refresh. After a failed
                        // refetch, key selection runs again against the same old set rather than
                        // reporting the fetch error.
                        return (stale.Content, null!);
                    }
                }
                return (null!, $"could not fetch signing keys for {issuer} ({fetchEx.GetType().Name}: {fetchEx.Message})");
            }
        }

        /// <summary>
        /// Resolves the issuer's JWKS document: a URL already known for this issuer is used
        /// directly; otherwise <c>{issuer}/v1/keys</c> is tried, then OIDC discovery
        /// (<c>{issuer}/.well-known/openid-configuration</c> followed by its <c>jwks_uri</c>)
        /// when that fails or does not answer with a key set.
        /// </summary>
        private static (string Url, string Content) FetchKeySet(string issuer)
        {
            string? knownUrl;
            lock (cacheLock)
            {
                jwksUriByIssuer.TryGetValue(issuer, out knownUrl);
            }
            if (knownUrl != null)
            {
                // Once a location is known, it is the only one tried. A failure here is not
                // retried through derivation or discovery; it surfaces to GetJwks, which may fall
                // back to a stale copy.
                return (knownUrl, HttpGet(new Uri(knownUrl, UriKind.Absolute)));
            }

            string derivedUrl = issuer.TrimEnd('/') + mcpKeysPath;

            // The derived URL goes through the same allowlist check as the issuer. The check also
            // rejects anything the concatenation could turn into a query or fragment.
            if (!IsTrustedAuthority(derivedUrl, "derived JWKS URL", out var urlProblem))
                throw new InvalidOperationException(urlProblem!);

            string firstFailure;
            try
            {
                string first = HttpGet(new Uri(derivedUrl, UriKind.Absolute));

                // A successful response that is not a key set falls through to discovery and is
                // not recorded as this issuer's JWKS location.
                if (LooksLikeKeySet(first))
                {
                    lock (cacheLock)
                    {
                        // The location is recorded only after the body proved to be a key set. A
                        // non-JWKS answer therefore never pins this URL for later fetches.
                        jwksUriByIssuer[issuer] = derivedUrl;
                    }

                    return (derivedUrl, first);
                }

                firstFailure = "responded, but the body is not a JWKS (no 'keys' array)";
            }
            catch (Exception ex)
            {
                firstFailure = ex.GetType().Name + ": " + ex.Message;
            }

            try
            {
                // Discovery runs only after the derived location failed or answered with something
                // other than a key set.
                string jwksUrl = DiscoverJwksUri(issuer);
                string content = HttpGet(new Uri(jwksUrl, UriKind.Absolute));

                lock (cacheLock)
                {
                    jwksUriByIssuer[issuer] = jwksUrl;
                }

                return (jwksUrl, content);
            }
            catch (Exception ex)
            {
                // Both paths failed. Report both failures, and keep the original as
                // InnerException.
                throw new InvalidOperationException(
                    $"no key set could be retrieved for {issuer}: {derivedUrl} " +
                    $"{firstFailure}; OIDC discovery then failed ({ex.GetType().Name}: {ex.Message})",
                    ex);
            }
        }

        /// <summary>
        /// True if a response body parses as a JSON object that contains a <c>keys</c> array
        /// (an empty array counts).
        /// </summary>
        private static bool LooksLikeKeySet(string body)
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                // An empty "keys" array counts as a key set. The location is recorded, and every
                // token for that issuer then fails key selection.
                return document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("keys", out var keys)
                    && keys.ValueKind == JsonValueKind.Array;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// OIDC discovery: <c>{issuer}/.well-known/openid-configuration</c>, then its
        /// <c>jwks_uri</c>. The document's <c>issuer</c> must match the token's, and the
        /// <c>jwks_uri</c> must itself be a trusted authority.
        /// </summary>
        private static string DiscoverJwksUri(string issuer)
        {
            // The discovery URL is built from an issuer that has already passed
            // IsTrustedAuthority, so the request stays on an allowlisted host.
            var discoveryUri = new Uri(issuer.TrimEnd('/') + "/.well-known/openid-configuration", UriKind.Absolute);
            string json = HttpGet(discoveryUri);

            using var document = JsonDocument.Parse(json);
            string? discoveredIssuer = ReadString(document.RootElement, "issuer");
            if (!string.Equals(discoveredIssuer?.TrimEnd('/'), issuer.TrimEnd('/'), StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"OIDC metadata at {discoveryUri} declares issuer "
                    + $"'{discoveredIssuer ?? "(absent)"}', which does not match the token's iss '{issuer}'");
            }

            string? jwksUri = ReadString(document.RootElement, "jwks_uri");
            // The discovered jwks_uri must pass the same host allowlist as the issuer. The
            // discovery document cannot point key fetches off the list.
            if (!IsTrustedAuthority(jwksUri, "jwks_uri", out var problem))
                throw new InvalidOperationException(problem);

            return jwksUri!;
        }

        private static byte[] Base64UrlDecode(string input)
        {
            var normalized = input.Replace('-', '+').Replace('_', '/');
            // base64url drops padding, so it is restored from the length mod 4: "QQ" becomes
            // "QQ==" and "QUI" becomes "QUI=". A remainder of 1 cannot come from any byte count,
            // so it is refused.
            switch (normalized.Length % 4)
            {
                case 2: normalized += "=="; break;
                case 3: normalized += "="; break;
                // Throwing FormatException lets the callers' existing catch blocks treat this as
                // an undecodable segment or key.
                case 1: throw new FormatException("Invalid base64url segment length");
            }
            return Convert.FromBase64String(normalized);
        }

        /// <summary>Drops every cached key set, known JWKS URL and forced-refresh timestamp.</summary>
        internal static void ClearCache()
        {
            lock (cacheLock)
            {
                // Clearing also resets the forced-refresh floor, so the next unknown kid refetches
                // immediately.
                jwksByIssuer.Clear();
                jwksUriByIssuer.Clear();
                lastForcedRefresh.Clear();
            }
        }
    }
}
