using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Tests.Server;

namespace Tests.Gate;

/// <summary>The bearer gate on POST /mcp, as the server joins it; key fetches go through the JWKS validator's own seam.</summary>
[Collection("server")]
public class GateTests(ServerFixture server)
{
    /// <summary>
    /// The audience includes the fixture's port, so it changes from run to run.
    /// </summary>
    private string Audience => TestTokens.Audience(server.Port);
    private static long InAnHour => TestTokens.InAnHour;
    private static string Token(string iss, string aud, long exp, RSA signer = null) => TestTokens.Token(iss, aud, exp, signer);
    private Task<HttpResponseMessage> Post(string token, string method = "ping", object @params = null) => TestTokens.Post(server.Port, token, method, @params);

    /// <summary>
    /// A refusal counts only if it is a 401 with one Bearer challenge and the host log gives this
    /// reason for it.
    /// </summary>
    private async Task AssertRefused(string token, string why)
    {
        var response = await Post(token);
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("Bearer", response.Headers.WwwAuthenticate.Single().Scheme);
        Assert.Contains(server.HostLog.ToArray(), l => l.Contains("401 Unauthorized for POST /mcp") && l.Contains(why));
    }

    [Fact]
    public async Task GateRefusesBadTokensAndLogsWhy()
    {
        var fetched = new List<Uri>();
        // The fetch seam throws, so any token that gets as far as fetching keys is refused at that
        // point.
        await TestTokens.WithJwksFetch(uri => { fetched.Add(uri); throw new HttpRequestException("no network"); }, async () =>
        {
            await AssertRefused("not.a-token", "Tier 2: token is not a three-segment JWT");
            // An expiry of 1,000,000,000 seconds after the Unix epoch is long past, so only the
            // expiry check can refuse this token.
            await AssertRefused(Token("https://developer.api.autodesk.com", Audience, 1_000_000_000), "Tier 2: token expired");
            await AssertRefused(Token("https://issuer.example.com", Audience, InAnHour), "host 'issuer.example.com' is not one of the trusted MCP auth hosts");
            await AssertRefused(Token("https://developer.api.autodesk.com", "http://localhost:1/mcp", InAnHour), "contains neither this server's resource_id");
            // The four refusals above come from checks on the token alone, so no key was fetched
            // for any of them.
            Assert.Empty(fetched);

            // A trusted, well-formed token: the identity library gives no verdict here, and the keys cannot be fetched.
            await AssertRefused(Token("https://developer-stg.api.autodesk.com", Audience, InAnHour), "could not fetch signing keys");
            Assert.NotEmpty(fetched);
        });
        // This entry is written once a trusted token reaches the identity library.
        Assert.Contains(server.HostLog.ToArray(), l => l.Contains("IDSDK rendered no verdict (IDSDK validation is unavailable"));
    }

    [Fact]
    public async Task TokenSignedByServedKeyReachesToolCall()
    {
        const string issuer = TestTokens.Issuer;
        var fetched = new List<Uri>();
        // The seam returns the served key set, so only the signature decides the outcome.
        await TestTokens.WithJwksFetch(uri => { fetched.Add(uri); return TestTokens.Jwks; }, async () =>
        {
            var response = await Post(Token(issuer, Audience, InAnHour), "tools/call", new { name = "get_workspace_info", arguments = new { } });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            Assert.False(reply.RootElement.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!.Length == 0);
            // Keys are fetched from the issuer with /v1/keys appended.
            Assert.Equal(issuer + "/v1/keys", fetched.First().ToString());
            Assert.Contains(server.HostLog.ToArray(), l => l.Contains("Token validated by the JWKS fallback, not IDSDK"));

            // Same kid, another key: the signature does not verify.
            await AssertRefused(Token(issuer, Audience, InAnHour, RSA.Create(2048)), "signature does not verify");
        });
    }

    [Fact]
    public void SelfTestOnThisMachineIsIndeterminate()
    {
        // The module lookup is the host OS's (kernel32); here it is absent, so nothing can be probed.
        Assert.Contains(server.HostLog.ToArray(), l => l.Contains("MCP IDSDK self-test: INDETERMINATE"));
        Assert.Contains(server.HostLog.ToArray(), l => l.Contains("MCP IDSDK validation: direct IDSDK route could not be described"));
    }
}
