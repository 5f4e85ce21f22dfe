// Example caller of the identity wrapper: initialises the identity library, reads the sign-in
// state, asks for a token and prints what comes back. A status other than success is raised as
// IdSdkException by the wrapper; it is caught here and printed with its name and error texts.
using Autodesk.IDSDK;

void Call(string what, idsdk_api_source source, Func<idsdk_status_code> call)
{
    try
    {
        Client.ThrowIfNotSuccess(call());
        Console.WriteLine($"{what}: ok");
    }
    catch (IdSdkException ex)
    {
        var status = ex.StatusCode.GetValueOrDefault(idsdk_status_code.IDSDK_E_UNKNOWN_ERROR);
        Console.WriteLine($"{what}: failed with {(int)status} {Client.GetStatusCodeName(status)}");
        Client.GetErrorInfo(status, idsdk_locale.IDSDK_LOCALE_EN_US, source,
            out var title, out var mainText, out var content, out _, out _);
        Console.WriteLine($"  {title}: {mainText} {content}");
    }
}

Call("init", idsdk_api_source.IDSDK_API_SOURCE_INIT, Client.Init);
Console.WriteLine($"initialised: {Client.IsInitialized()}, signed in: {Client.IsLoggedIn()}");
Call("token", idsdk_api_source.IDSDK_API_SOURCE_GET_TOKEN, () =>
{
    var status = Client.GetToken(out var token);
    Console.WriteLine($"token: \"{token}\"");
    return status;
});
Call("deinit", idsdk_api_source.IDSDK_API_SOURCE_DEINIT, Client.DeInit);
