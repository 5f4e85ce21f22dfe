using Autodesk.IDSDK;

namespace Tests.Identity;

// The wrapper's statics are shared, so these tests run one after another in one class.
public class IdentityWrapperTests
{
    [Fact]
    public void SignedOutTokenRequestRaisesNotLoggedIn()
    {
        // Init is paired with DeInit in finally, so the other tests see the client uninitialized.
        Assert.Equal(idsdk_status_code.IDSDK_E_SUCCESS, Client.Init());
        try
        {
            Assert.True(Client.IsInitialized());
            Assert.False(Client.IsLoggedIn());

            var status = Client.GetToken(out var token);
            // When signed out, the token output is empty rather than null.
            Assert.Equal("", token);
            var ex = Assert.Throws<IdSdkException>(() => Client.ThrowIfNotSuccess(status));
            Assert.Equal(idsdk_status_code.IDSDK_E_USER_NOT_LOGGED_IN, ex.StatusCode);
        }
        finally { Client.DeInit(); }
    }

    [Fact]
    public void NotSignedInAnswersLeaveOutputsEmptyAndRaise()
    {
        // These calls run without Init and still answer with not-logged-in, leaving their outputs
        // empty.
        var validate = Client.McpValidateToken("http://localhost:1/mcp", "mcp:default", "a.b.c");
        var info = Client.GetUserInfo(out var loggedIn, out var userId, out _, out _, out var email, out _, out _, out var expireDay);

        Assert.False(loggedIn);
        Assert.Equal(("", "", 0u), (userId, email, expireDay));
        foreach (var status in new[] { validate, info })
            Assert.Equal(idsdk_status_code.IDSDK_E_USER_NOT_LOGGED_IN,
                Assert.Throws<IdSdkException>(() => Client.ThrowIfNotSuccess(status)).StatusCode);
        // A success status must pass through without throwing.
        Client.ThrowIfNotSuccess(idsdk_status_code.IDSDK_E_SUCCESS);
    }

    [Fact]
    public void StatusNamesAndErrorTextsComeBackAsStrings()
    {
        Assert.Equal("IDSDK_E_USER_NOT_LOGGED_IN", Client.GetStatusCodeName(idsdk_status_code.IDSDK_E_USER_NOT_LOGGED_IN));
        // An undefined code value maps to a fixed name instead of throwing.
        Assert.Equal("UNKNOWN_STATUS_CODE", Client.GetStatusCodeName((idsdk_status_code)1234));

        var status = Client.GetErrorInfo(idsdk_status_code.IDSDK_E_USER_NOT_LOGGED_IN, idsdk_locale.IDSDK_LOCALE_EN_US,
            idsdk_api_source.IDSDK_API_SOURCE_GET_TOKEN, out var title, out var mainText, out _, out var helpUrl, out _);
        Assert.Equal(idsdk_status_code.IDSDK_E_SUCCESS, status);
        Assert.Contains("not signed in", mainText);
        // Returned strings carry no C terminator.
        Assert.DoesNotContain('\0', title + mainText);
        Assert.Equal("", helpUrl);
    }

    [Fact]
    public void InputStringIsUtf8WithOneTerminator()
    {
        var s = new idsdk_string();
        using var input = new IdSdkStringFixedBufferInitializer(ref s, "é1");

        // "é" is 2 bytes in UTF-8 and "1" is 1, plus one terminator, giving 4.
        Assert.Equal(4, s.buffer_size);
        Assert.Equal("é1", input.Value);
    }
}
