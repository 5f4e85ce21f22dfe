/**
 * @file Client.cs
 *       C# wrapper around JalranixIdentitySDK.
 */

using System;
using System.Runtime.InteropServices;

namespace Autodesk.IDSDK
{
  /// <summary>
  /// Static facade over the native identity library. All state lives in the native side, so every
  /// member is static and the class holds no instance data.
  /// </summary>
  public class Client
  {
    /// <summary>
    /// Buffer size for multiple calls.
    /// </summary>
    /// <remarks>
    /// The String provided should be large enough to store the size of JWT token.
    ///
    /// Usage example:
    /// IntPtr _buffer = Marshal.AllocHGlobal(IdSdk.IDSDK_BUFFER_SIZE_TOKEN);
    /// </remarks>
    const int IDSDK_BUFFER_SIZE_TOKEN = 4096;

    /// <summary>
    /// Buffer size for calls to idsdk::get_user_first_name.
    /// </summary>
    const int IDSDK_BUFFER_SIZE_USER_FIRST_NAME = 512;

    /// <summary>
    /// Buffer size for calls to idsdk::get_user_last_name.
    /// </summary>
    const int IDSDK_BUFFER_SIZE_USER_LAST_NAME = 512;

    /// <summary>
    /// Buffer size for calls to idsdk::get_user_email.
    /// </summary>
    const int IDSDK_BUFFER_SIZE_USER_EMAIL = 512;

    /// <summary>
    /// Buffer size for calls to idsdk::idsdk_get_analytics_id.
    /// </summary>
    const int IDSDK_BUFFER_SIZE_ANALYTICS_ID = 512;

    /// <summary>
    /// Buffer size for calls to idsdk::get_user_name.
    /// </summary>
    const int IDSDK_BUFFER_SIZE_USER_NAME = 512;

    /// <summary>
    /// Buffer size for calls to idsdk::get_session_uri.
    /// </summary>
    const int IDSDK_BUFFER_SIZE_URI = 2048;

    /// <summary>
    /// Buffer size for calls to idsdk::get_profile.
    /// </summary>
    const int IDSDK_BUFFER_SIZE_PROFILE = 8192;

    /// <summary>
    /// Occurs for every event sent by the SDK.
    /// </summary>
    ///
    /// <note type="note">
    /// This is a generic event that provides the event type
    /// that triggered the event.
    /// </note>
    public static event EventHandler<GenericEventArgs> GenericEvent;
    public class GenericEventArgs : TypedEventArgs
    {
      public GenericEventArgs(idsdk_event_type eventType, idsdk_status_code statusCode)
        : base(statusCode)
      {
        EventType = eventType;
      }

      public idsdk_event_type EventType { get; }
    }

    /// <summary>
    /// Occurs when the logging out procedure begins.
    /// </summary>
    public static event EventHandler<TypedEventArgs> LoggingOutEvent;

    /// <summary>
    /// Occurs when the login procedure completes.
    /// </summary>
    /// <remarks>
    /// This event also occurs after Client.RefreshToken is called.
    /// </remarks>
    public static event EventHandler<TypedEventArgs> LoginCompleteEvent;

    /// <summary>
    /// Occurs when the logout procedure completes.
    /// </summary>
    public static event EventHandler<TypedEventArgs> LogoutCompleteEvent;

    /// <summary>
    /// Occurs when the server is changed.
    /// </summary>
    public static event EventHandler<TypedEventArgs> ServerChangedEvent;

    /// <summary>
    /// Occurs when the token is available.
    /// </summary>
    public static event EventHandler<TypedEventArgs> TokenAvailableEvent;

    /// <summary>
    /// Occurs when the token is refreshed.
    /// </summary>
    public static event EventHandler<TypedEventArgs> TokenRefreshedEvent;

    public class TypedEventArgs
    {
      public TypedEventArgs(idsdk_status_code statusCode)
      {
        StatusCode = statusCode;
      }

      public idsdk_status_code StatusCode { get; }
    }

    /// <summary>
    /// Checks whether the given status code is a success code.
    /// </summary>
    /// <param name="statusCode">one of the status codes</param>
    /// <returns>true when it represents a success code; false otherwise</returns>
    public static bool IsSuccess(idsdk_status_code statusCode)
    {
      return statusCode == idsdk_status_code.IDSDK_E_SUCCESS;
    }

    /// <summary>
    /// Throws an IdSdkException if the status code is not a success code.
    /// </summary>
    /// <param name="statusCode"></param>
    public static void ThrowIfNotSuccess(idsdk_status_code statusCode)
    {
      if (!IsSuccess(statusCode))
        throw new IdSdkException(statusCode);
    }

    /// <summary>
    /// Kept in a static field so the delegate handed to native code stays reachable for the life of
    /// the process. A delegate created inline at the call would be collectable while native code
    /// still holds its function pointer. The same instance must also be passed to removal, so
    /// DeInit can match what Init registered.
    /// </summary>
    static idsdk_event_callback staticCallbackHandlerPtr = new idsdk_event_callback(CallbackHandler);

    /// <summary>
    /// Entry point for every native event. GenericEvent fires first for all event types, then the
    /// matching typed event. Event types not listed in the switch raise only GenericEvent. Handlers
    /// run on whatever thread the native side calls back on, and an exception thrown by a handler
    /// propagates back into native code.
    /// </summary>
    internal static void CallbackHandler(idsdk_event_type eventType, idsdk_status_code statusCode, IntPtr clientData)
    {
      // Sender is always null because the events are static and have no owning instance.
      GenericEvent?.Invoke(null, new GenericEventArgs(eventType, statusCode));

      switch (eventType)
      {
        case idsdk_event_type.IDSDK_EVENT_LOGGING_OUT:
          LoggingOutEvent?.Invoke(null, new TypedEventArgs(statusCode));
          break;

        case idsdk_event_type.IDSDK_EVENT_LOGIN_COMPLETE:
          LoginCompleteEvent?.Invoke(null, new TypedEventArgs(statusCode));
          break;

        case idsdk_event_type.IDSDK_EVENT_LOGOUT_COMPLETE:
          LogoutCompleteEvent?.Invoke(null, new TypedEventArgs(statusCode));
          break;

        case idsdk_event_type.IDSDK_EVENT_SERVER_CHANGED:
          ServerChangedEvent?.Invoke(null, new TypedEventArgs(statusCode));
          break;

        case idsdk_event_type.IDSDK_EVENT_TOKEN_AVAILABLE:
          TokenAvailableEvent?.Invoke(null, new TypedEventArgs(statusCode));
          break;

        case idsdk_event_type.IDSDK_EVENT_TOKEN_REFRESHED:
          TokenRefreshedEvent?.Invoke(null, new TypedEventArgs(statusCode));
          break;
      }
    }

    /// <summary>
    /// A static function initializes the idsdk libarary. This has to called before
    /// any other idsdk functions.
    /// </summary>
    /// <returns>
    /// A Client.StatusCode that indicates whether the library is initialized properly.
    /// </returns>
    public static idsdk_status_code Init()
    {
      // The callback is registered only after init succeeds. On a failed init the status is
      // returned and nothing is registered.
      var statusCode = PInvokeWrapper.idsdk_init();
      if (IsSuccess(statusCode))
      {
        var callbackRegistrationStatusCode = PInvokeWrapper.idsdk_add_event_callback(staticCallbackHandlerPtr, IntPtr.Zero);
        if (!IsSuccess(callbackRegistrationStatusCode))
        {
            // Init can throw even though the library itself initialized. The caller then holds an
            // initialized library with no callback registered.
            throw new CallbackRegistrationException(callbackRegistrationStatusCode);
        }
      }

      return statusCode;
    }

    /// <summary>
    /// A static function deinitializes the idsdk library. This must be called before
    /// the client goes out of scope. All other idsdk functions will fail after this call.
    /// </summary>
    /// <returns>
    /// A Client.StatusCode that indicates the deinitialization status.
    /// </returns>
    public static idsdk_status_code DeInit()
    {
      // The callback is removed before deinit, while the library can still accept the removal
      // call. If removal fails, the exception leaves the library initialized, because deinit is
      // never reached.
      var deregistrationStatusCode = PInvokeWrapper.idsdk_remove_event_callback(staticCallbackHandlerPtr);
      if (!IsSuccess(deregistrationStatusCode))
      {
          throw new CallbackDeregistrationException(deregistrationStatusCode);
      }

      return PInvokeWrapper.idsdk_deinit();
    }

    /// <summary>
    /// Static function.
    ///
    /// Retrieves the boolean state corresponding to the given Client.APIStatus
    /// key.
    /// </summary>
    /// <param name="key"></param>
    /// <returns>
    /// returns the status value, true or false.
    /// </returns>
    public static bool GetBoolean(idsdk_api_status key)
    {
      return PInvokeWrapper.idsdk_get_boolean(key);
    }

    /// <summary>
    /// Static function.
    ///
    /// Checks whether the IdSDK library is initialized.
    /// </summary>
    /// <returns>
    /// Returns true when the library is initialized.
    /// Returns false when the library is not initialized.
    /// </returns>
    public static bool IsInitialized()
    {
      return GetBoolean(idsdk_api_status.IDSDK_IS_INIT);
    }

    /// <summary>
    /// Static function.
    ///
    /// Checks whether the user is logged in.
    /// </summary>
    /// <returns>
    /// Returns true when the user is logged in.
    /// Returns false when the user is not logged in.
    /// </returns>
    public static bool IsLoggedIn()
    {
      return GetBoolean(idsdk_api_status.IDSDK_IS_LOGGEDIN);
    }

    /// <summary>
    /// Static function.
    ///
    /// Checks whether the login state is valid.
    /// </summary>
    /// <returns>
    /// Returns true when the login state is valid.
    /// Returns false when the login state is no longer valid.
    /// </returns>
    /// <remarks>
    /// The login state is only true once the login procedure completes
    /// successfully. The login state is only valid until the token has
    /// expired.
    ///
    /// When the token expires, the user needs to sign in again.
    /// </remarks>
    public static bool IsLoginValid()
    {
      return GetBoolean(idsdk_api_status.IDSDK_IS_LOGIN_VALID);
    }

    /// <summary>
    /// Static function.
    ///
    /// Check whether the token has expired.
    /// </summary>
    /// <returns>
    /// Returns true when the token has expired.
    /// Returns false when the token has not expired.
    /// </returns>
    /// <remarks>
    /// When the token has expired, the user needs to sign in again.
    /// </remarks>
    public static bool IsTokenExpired()
    {
      return GetBoolean(idsdk_api_status.IDSDK_IS_TOKEN_EXPIRED);
    }

    /// <summary>
    /// Static function.
    ///
    /// createProductConfig The configure of the client, this handle needs to be destroyed
    /// manually after the setup, call @ref idsdk_destroy_product_config to destory this handle.
    /// </summary>
    /// <param name="client_id">The unique identifier for the client application.</param>
    /// <param name="scope">scope tells the server the scope access level the client acquires. The
    /// scope string should be a sequence of scopes separated by whitespace.</param>
    /// <returns></returns>
    private static IntPtr CreateProductConfig(string client_id, string scope)
    {
      return PInvokeWrapper.idsdk_create_product_config(client_id, scope);
    }

    /// <summary>
    /// Static function.
    ///
    /// set the name of the product line that will appear in network requests to the server
    /// </summary>
    /// <param name="config"> the configure handle created by createProductConfig</param>
    /// <param name="product_line_name">
    ///   only "A" - "Z", 0 - 9, and underscore are valid characters. Other characters will
    ///   be converted to underscore. This field is optional.
    /// </param>
    public static void SetProductLineName(IntPtr config, string product_line_name)
    {
      PInvokeWrapper.idsdk_set_product_line_name(config, product_line_name);
    }


    /// <summary>
    /// Static function.
    ///
    /// Set product release id that will appear in network requests to the server.
    /// For example, if someone is only using named users, he can simply set release id to "named_users";
    /// otherwise, he need to specify a release line, e.g.
    ///
    /// - cloud release lines:
    ///   manage
    ///   power
    /// </summary>
    /// <param name="config"> the configure handle created by createProductConfig</param>
    /// <param name="product_release_id">only "A" - "Z", 0 - 9, and underscore are valid characters.
    ///
    /// Other characters will be converted to underscore. This field is optional.</param>
    public static void SetProductReleaseId(IntPtr config, string product_release_id)
    {
      PInvokeWrapper.idsdk_set_product_release_id(config, product_release_id);
    }


    /// <summary>
    /// Static function.
    ///
    /// set product release id that will appear in network requests to the server.
    ///
    /// When we have a release line and multiple update versions under it, like:
    /// - A360:
    ///   - 16.0
    ///   - 16.5
    ///   - 17.0
    ///
    /// We need release line id to show release line and  we need build id to shows
    /// model versions.
    ///
    /// To differenciate a scenario where a client application is a hosting multiple releases line,
    /// the application needs to specify the release line using this function.
    /// </summary>
    /// <param name="config"> the configure handle created by createProductConfig</param>
    /// <param name="product_build_id">
    ///   only "A" - "Z", 0 - 9, and underscore are valid characters.
    ///   Other characters will be converted to underscore.
    ///   This field is optional.</param>
    public static void SetProductBuildId(IntPtr config, string product_build_id)
    {
      PInvokeWrapper.idsdk_set_product_build_id(config, product_build_id);
    }

    /// <summary>
    /// Static function.
    ///
    /// Set the client_id and scope for the client application.
    /// Other parameters are optional.
    /// </summary>
    /// <param name="clientId"></param>
    /// <param name="scope"></param>
    /// <param name="productLineName"></param>
    /// <param name="releaseId"></param>
    /// <param name="buildId"></param>
    /// <param name="server"></param>
    /// <returns>
    /// The Status code of whether the setting is successful.
    /// </returns>
    public static idsdk_status_code SetProductConfig(string clientId, string scope,
                                                     string productLineName,
                                                     string releaseId, string buildId,
                                                     idsdk_server server)
    {
      // The config handle is created only when the library is initialized, so no handle is made
      // that could not be applied.
      if(!IsInitialized())
      {
        return idsdk_status_code.IDSDK_E_SDK_NOT_INITIALIZED;
      }

      var productConfig = CreateProductConfig(clientId, scope);
      // A zero handle from native creation is mapped to unknown error, because no specific status
      // is available for it.
      if(productConfig == IntPtr.Zero)
      {
        return idsdk_status_code.IDSDK_E_UNKNOWN_ERROR;
      }

      // Optional fields are set on the handle before it is applied. Setting them after
      // idsdk_set_product_config would not reach the config that was submitted.
      SetProductLineName(productConfig, productLineName);
      SetProductReleaseId(productConfig, releaseId);
      SetProductBuildId(productConfig, buildId);

      // The handle is not destroyed here after being applied.
      return PInvokeWrapper.idsdk_set_product_config(server, productConfig);
    }

    /// <summary>
    /// Static function.
    ///
    /// Set the production server used for login.
    ///
    /// This function must be called after sdk::init() and before
    /// the login procedure as returned by sdk::login().
    ///
    /// (1)  If we have multiple worldwide environments but we would like to it via
    ///      different builds, we need to hardcode the environment by calling setEnvironment()
    ///      at build time:
    ///
    ///      For example, if we need to login A360 in Singapore, we need to call setEnvironment(MULTI_REGION_AREA_APAC)
    /// </summary>
    /// <param name="server">
    ///   The server, one of the values of Client.IDSDK_SERVER.
    /// </param>
    /// <returns>
    /// The Status code of whether the environment is set successfully.
    /// </returns>
    public static idsdk_status_code SetServer(idsdk_server server)
    {
      return PInvokeWrapper.idsdk_set_server(server);
    }

    /// <summary>
    /// Static function.
    ///
    /// Get the current environment.
    /// </summary>
    /// <returns>
    ///  returns the environment, IDSDK_COMMERCIAL or IDSDK_FEDERAL_US.
    /// </returns>
    public static idsdk_environment GetEnvironment()
    {
      return PInvokeWrapper.idsdk_get_environment();
    }

    public static idsdk_server GetServer()
    {
      return PInvokeWrapper.idsdk_get_server();
    }

    /// <summary>
    /// Static function.
    ///
    /// Starts the login procedure.
    //
    /// Before calling Login, make sure that the client_id and scope have
    /// been set using idsdk::set_product_config(). Also, make sure that the
    /// Client.SetHost has been called if the login procedure is to be
    /// launched in the Web Browser using embedded Chromium.
    /// </summary>
    /// <returns>
    /// The Status code of whether the Login is started properly.
    /// </returns>
    /// <remarks>
    /// Login launches the sign in page on a Web Browser (Embedded or external
    /// depending on the parameter Client.SetHost).
    ///
    /// Login is an asynchronous call. Upon user action, Client.LoginCompleteEvent
    /// is sent.
    /// </remarks>
    public static idsdk_status_code Login()
    {
      return PInvokeWrapper.idsdk_login();
    }

    /// <summary>
    /// Static function.
    ///
    /// Starts the logout procedure.
    ///
    /// Before starting the logout procedure, make sure that the login state is
    /// true using Client.GetBoolean((Client.APIStatus.IDSDK_IS_LOGGEDIN)
    /// </summary>
    /// <param name="flags">
    ///  bitwise flags to indicate how the client should logout
    /// </param>
    /// <returns>
    /// The Status code of whether the logout is started properly.
    /// </returns>
    /// <remarks>
    /// Logout starts the logout procedure. Upon user action, an
    /// Client.LogoutCompleteEvent is sent.
    /// </remarks>
    public static idsdk_status_code Logout(idsdk_logout_flags flags)
    {
      return PInvokeWrapper.idsdk_logout(flags);
    }

    /// <summary>
    /// Static function.
    ///
    /// Start the token retrieval procedure.
    ///
    /// Before calling Login, make sure that the client_id and scope have
    /// been set using Client.SetProductConfig(). Also, make sure that the
    /// Client.SetHost() has been called if the login procedure is to be
    /// launched in the embedded Web Browser.
    /// </summary>
    /// <param name="token"> the jwt token of type string</param>
    /// <returns>
    /// returns the Status code of whether the getToken is started properly.
    /// </returns>
    /// <remarks>
    /// GetToken retrieves the latest available token for the client_id and
    /// scope pair provided in SetProductConfig. It will also update the JWT status.
    /// The token has a 12 hour life span.
    ///
    /// GetToken is an asynchronous call. Upon user action, an
    /// Client.TokenAvailableEvent is sent with the token. GetToken checks whether
    /// login state and return @ref statusCode accordingly.
    ///
    /// When the token has reached 50% of its time to live, the client can
    /// call RefreshToken() to refresh the token.
    /// </remarks>
    public static idsdk_status_code GetToken(out String token)
    {
      idsdk_string tokenInput;
      tokenInput = new idsdk_string();

      // The buffer stays pinned only inside this using block, so the string must be read before
      // Dispose. Reading srcBuffer.Value after the block would read an unpinned array. Tokens
      // longer than 4096 bytes including the terminator do not fit.
      using (var srcBuffer = new IdSdkStringFixedBufferInitializer(ref tokenInput, IDSDK_BUFFER_SIZE_TOKEN))
      {
        var errorCode = PInvokeWrapper.idsdk_get_token(ref tokenInput);
        // On failure the out value is the empty string rather than null, so callers need not
        // null-check.
        token = IsSuccess(errorCode) ? srcBuffer.Value : "";
        return errorCode;
      }
    }

    /// <summary>
    /// Static function.
    ///
    /// Sets the application instance that will host the embedded browser.
    /// </summary>
    /// <param name="handle">
    /// In Windows, handle is @c HINSTANCE.
    /// </param>
    /// <returns>
    /// Returns the IDSDK_E_SUCCESS when the call is successful.
    /// </returns>
    /// <remark>
    /// The handle is stored internally in order to host the embedded Web browser
    /// when calling Login.
    ///
    /// This function is optional if the client does not use the embedded
    /// Web Browser. If this function isn't called before Login, the login procedure
    /// will be launched in the external Web Browser instead.
    /// </remark>
    public static idsdk_status_code SetHost(IntPtr handle)
    {
      return PInvokeWrapper.idsdk_set_host(handle);
    }

    /// <summary>
    /// Static function.
    ///
    /// Set the product's process id. This ID is reported to the server via
    /// the x-JALRANIX-process network header. This function is optional.
    /// </summary>
    /// <param name="process_id">
    /// Process id is an integer.
    /// </param>
    /// <returns>
    /// Returns the Status code of whether the setting is successful.
    /// </returns>
    public static idsdk_status_code SetProcessId(int process_id)
    {
      return PInvokeWrapper.idsdk_set_process_id(process_id);
    }

    /// <summary>
    /// Static function.
    ///
    /// Retrieves the user information.
    /// </summary>
    /// <returns>
    /// Returns the Status code of whether the GetUserInfo succeeds properly,
    /// IDSDK_E_NO_USER_INFORMATION if there is no user information in the system,
    /// other error types in case of failure.
    /// </returns>
    public static idsdk_status_code GetUserInfo(out bool loginState, out String userId, out String userFirstName, out String userLastName, out String userEmail, out String analyticsId, out String userName, out uint loginExpireDay)
    {

      var userInfo = new idsdk_user_info();

      // User id uses the 4096 token size rather than the 512 used by the other name fields. All
      // six buffers stay pinned until the call returns and the values are copied out.
      using (var userIdAllocation = new IdSdkStringFixedBufferInitializer(ref userInfo.user_id, IDSDK_BUFFER_SIZE_TOKEN))
      using (var userEmailAllocation = new IdSdkStringFixedBufferInitializer(ref userInfo.user_email, IDSDK_BUFFER_SIZE_USER_EMAIL))
      using (var userFirstNameAllocation = new IdSdkStringFixedBufferInitializer(ref userInfo.user_first_name, IDSDK_BUFFER_SIZE_USER_FIRST_NAME))
      using (var userLastNameAllocation = new IdSdkStringFixedBufferInitializer(ref userInfo.user_last_name, IDSDK_BUFFER_SIZE_USER_LAST_NAME))
      using (var analyticsIdAllocation = new IdSdkStringFixedBufferInitializer(ref userInfo.analytics_id, IDSDK_BUFFER_SIZE_ANALYTICS_ID))
      using (var userNameAllocation = new IdSdkStringFixedBufferInitializer(ref userInfo.user_name, IDSDK_BUFFER_SIZE_USER_NAME))
      {
        var statusCode = PInvokeWrapper.idsdk_get_user_info(ref userInfo);
        var success = IsSuccess(statusCode);
        // Login state is reported false whenever the call fails, whatever the struct holds.
        loginState = success && userInfo.login_state;
        userId = success ? userIdAllocation.Value : "";
        userEmail = success ? userEmailAllocation.Value : "";
        userFirstName = success ? userFirstNameAllocation.Value : "";
        userLastName = success ? userLastNameAllocation.Value : "";
        analyticsId = success ? analyticsIdAllocation.Value : "";
        userName = success ? userNameAllocation.Value : "";
        // Expire day is forced to 0 on failure.
        loginExpireDay = (uint)(success ? userInfo.login_expire_day : 0);
        return statusCode;
      }
    }

    /// <summary>
    /// Static function.
    ///
    /// Retrieves the session URI corresponding to the given destination URI.
    /// </summary>
    /// <param name="destinationUri">
    ///  A valid destination URI as a string (Client.InParamString(destinationUri).
    /// </param>
    /// <param name="isEncoded">
    /// Boolean value representing whether the destinationUri is already encoded.
    /// </param>
    /// <param name="sessionUri">
    /// The session URI retrieved for the destination URI.
    /// </param>
    /// <returns>
    /// The Status code of whether the session URI is retrieved successfully.
    /// </returns>
    /// <remarks>
    /// Call this API after the user has signed in to the SDK. The URI can be
    /// used by an external browser to launch the session upon user action.
    /// </remarks>
    public static idsdk_status_code GetSessionUri(string destinationUri, bool isEncoded, out String sessionUri)
    {
      idsdk_string output;
      output = new idsdk_string();

      using (var srcBuffer = new IdSdkStringFixedBufferInitializer(ref output, IDSDK_BUFFER_SIZE_URI))
      {
        var errorCode = PInvokeWrapper.idsdk_get_session_uri(destinationUri, isEncoded, ref output);
        sessionUri = IsSuccess(errorCode) ? srcBuffer.Value : "";

        return errorCode;
      }
    }

    /// <summary>
    /// Static function for registering event based callbacks.
    /// @param callback
    ///   The event based callback
    /// @param clientData
    ///   The client data corresponding to the callback
    /// @return
    ///   The Status code of whether the callback is registered successfully.
    /// </summary>
    public static idsdk_status_code AddEventCallback(idsdk_event_callback callback, IntPtr clientData)
    {
      return PInvokeWrapper.idsdk_add_event_callback(callback, clientData);
    }

    /// <summary>
    /// Static function. To dispatch events from worker thread  to main thread
    /// </summary>
    /// <returns></returns>
    public static idsdk_status_code DispatchEvents()
    {
      return PInvokeWrapper.idsdk_dispatch_events();
    }

    /// <summary>
    /// Static function for removing event based callbacks.
    /// @param callback
    ///   The callback to remove
    /// </summary>
    public static idsdk_status_code RemoveEventCallback(idsdk_event_callback callback)
    {
      return PInvokeWrapper.idsdk_remove_event_callback(callback);
    }

    /// <summary>
    /// Static function. To check the proxy configuration whether proper and same with that in SDK.
    /// </summary>
    /// <param name="proxy_server">
    ///     The proxy_server is string pointer to the proxy server name, or that is string pointer to it's IP address;
    /// </param>
    /// <param name="proxy_port">
    ///     The proxyPort represents the proxy port on proxy server
    /// </param>
    /// <returns>IDSDK_E_NO_PROXY when without proxy, IDSDK_E_INVALID_PROXY when proxy configuration is invalid in it's original service.
    /// IDSDK_E_UPDATED_PROXY when proxy configration has been updated in SDK or IDSDK_E_SUCCESS when proxy configuration is same enough with that in SDK
    /// </returns>
    public static idsdk_status_code HasProxyInfo(string proxy_server, uint proxy_port)
    {
      return PInvokeWrapper.idsdk_has_proxy_info(proxy_server, proxy_port);
    }

    /// <summary>
    /// Static function. Get present proxy configuration in sdk.
    /// </summary>
    /// <param name="proxyServer">
    /// The proxyServer represents the proxy server name;
    /// </param>
    /// <param name="proxyPort">
    /// The proxyPort represents the proxy port on proxy server
    /// </param>
    /// <param name="server">
    /// The server should be the proxy server name.
    /// </param>
    /// <param name="userName">
    /// The userName should be the userName configured in proxy.
    /// </param>
    /// <param name="password">
    /// The password should be the password configured in proxy.
    /// </param>
    /// <param name="port">
    /// The port should be the proxy port on proxy server.
    /// </param>
    /// <returns>
    /// IDSDK_E_NO_PROXY when without proxy,
    /// IDSDK_E_SUCCESS when getting present proxy info successfully.
    /// </returns>
    public static idsdk_status_code GetProxyInfo(string proxyServer, uint proxyPort, out String server, out String userName, out String password, out uint port)
    {
      var proxyInfo = new idsdk_proxy_info();

      // All three proxy strings share the 512-byte user-name size.
      using (var userNameAllocation = new IdSdkStringFixedBufferInitializer(ref proxyInfo.user_name, IDSDK_BUFFER_SIZE_USER_NAME))
      using (var passwordAllocation = new IdSdkStringFixedBufferInitializer(ref proxyInfo.password, IDSDK_BUFFER_SIZE_USER_NAME))
      using (var serverAllocation = new IdSdkStringFixedBufferInitializer(ref proxyInfo.server, IDSDK_BUFFER_SIZE_USER_NAME))
      {
        var statusCode = PInvokeWrapper.idsdk_get_proxy_info(ref proxyInfo, proxyServer, proxyPort);
        var success = IsSuccess(statusCode);

        userName = success ? userNameAllocation.Value : "";
        password = success ? passwordAllocation.Value : "";
        server = success ? serverAllocation.Value : "";
        port = (uint)(success ? proxyInfo.port : 0);

        return statusCode;
      }
    }

    /// <summary>
    /// Static function. To set the proxy configuration at the first time, when proxy is appeared.
    /// </summary>
    /// <param name="server">
    /// The server should be the proxy server name.
    /// </param>
    /// <param name="userName">
    /// The userName should be the userName configured in proxy.
    /// </param>
    /// <param name="password">
    /// The password should be the password configured in proxy.
    /// </param>
    /// <param name="port">
    /// The port should be the proxy port on proxy server.
    /// </param>
    /// <returns>
    /// IDSDK_E_SUCCESS when the configuration is set successfully.
    /// IDSDK_E_UNKNOWN_ERROR if the configuration is already setted,
    /// if want to reset the configuration after the authentication login, using idsdk_update_proxy_info() instead.
    /// </returns>
    public static idsdk_status_code SetProxyInfo(string server, string userName, string password, uint port)
    {
      var proxyInfo = new idsdk_proxy_info_input();

      // Size is Length + 1 to count the terminator. Length counts UTF-16 chars, so it matches the
      // byte count only for single-byte text. A null argument throws NullReferenceException here,
      // before any native call.
      proxyInfo.server.buffer_size = server.Length + 1;
      proxyInfo.server.buffer = server;

      proxyInfo.user_name.buffer_size = userName.Length + 1;
      proxyInfo.user_name.buffer = userName;

      proxyInfo.password.buffer_size = password.Length + 1;
      proxyInfo.password.buffer = password;
      proxyInfo.port = port;

      return PInvokeWrapper.idsdk_set_proxy_info(ref proxyInfo);
    }

    /// <summary>
    /// Static function. To clear the proxy configuration from local file(.ini), when that failed to reset proxy configuration.
    /// </summary>
    /// <returns>
    /// IDSDK_E_SUCCESS when the configuration is clear successfully.
    /// IDSDK_E_UNKNOWN_ERROR if something error happens.
    /// </returns>
    public static idsdk_status_code ClearProxyInfo()
    {
      return PInvokeWrapper.idsdk_clear_proxy_info();
    }

    /// <summary>
    /// Static function.
    ///
    /// Retrieves the profile information include baseid & region.
    /// </summary>
    /// <param name="profileInfo">
    /// The serialized profile info.
    /// </param>
    /// <returns>
    /// Returns the Status code of whether the idsdk_get_profile_info succeeds properly,
    /// IDSDK_E_NO_USER_INFORMATION if there is no user information in the system,
    /// other error types in case of failure.
    /// </returns>
    public static idsdk_status_code GetProfileInfo(out String profileInfo)
    {
      idsdk_string profileInfoInput;
      profileInfoInput = new idsdk_string();

      // Profile data can be larger than a token, so the largest buffer, 8192 bytes, is used.
      using (var srcBuffer = new IdSdkStringFixedBufferInitializer(ref profileInfoInput, IDSDK_BUFFER_SIZE_PROFILE))
      {
        var errorCode = PInvokeWrapper.idsdk_get_profile_info(ref profileInfoInput);
        profileInfo = IsSuccess(errorCode) ? srcBuffer.Value : "";
        return errorCode;
      }
    }

    /// <summary>
    /// Static function.
    ///
    /// Get the versions of authentication service with SDK, the versions are used to inform the user updates for
    /// authentication services or SDK.
    /// </summary>
    /// <param name="adminVersion">The latest version of authentication service found from network.</param>
    /// <param name="localVersion">the current version of authentication service  which is used. </param>
    /// <returns></returns>
    public static idsdk_status_code GetVersions(out String adminVersion, out String localVersion)
    {
      var versionInfo = new idsdk_versions();

      using (var adminVersionAllocation = new IdSdkStringFixedBufferInitializer(ref versionInfo.admin_version, IDSDK_BUFFER_SIZE_USER_NAME))
      using (var localVersionAllocation = new IdSdkStringFixedBufferInitializer(ref versionInfo.local_version, IDSDK_BUFFER_SIZE_USER_NAME))
      {
        var statusCode = PInvokeWrapper.idsdk_get_versions(ref versionInfo);
        var success = IsSuccess(statusCode);

        adminVersion = success ? adminVersionAllocation.Value : "";
        localVersion = success ? localVersionAllocation.Value : "";

        return statusCode;
      }
    }

    /// <summary>
    /// Static function.
    ///
    /// The synchronous token acquisition.
    /// </summary>
    /// <param name="token"> the jwt token of type string</param>
    /// <returns>
    /// Returns the Status code of whether the idsdk_get_token_blocking succeeds properly,
    /// other error types in case of failure.
    /// </returns>
    public static idsdk_status_code GetTokenBlocking(out String token)
    {
      idsdk_string tokenInput;
      tokenInput = new idsdk_string();

      // Same buffer handling as GetToken, but the native call returns only when the token is
      // ready.
      using (var srcBuffer = new IdSdkStringFixedBufferInitializer(ref tokenInput, IDSDK_BUFFER_SIZE_TOKEN))
      {
        var errorCode = PInvokeWrapper.idsdk_get_token_blocking(ref tokenInput);
        token = IsSuccess(errorCode) ? srcBuffer.Value : "";
        return errorCode;
      }
    }

    /// <summary>
    /// Static function.
    ///
    /// Kill the server process as short as possible.
    /// </summary>
    /// <param name="timeoutMs">
    /// time to wait for authentication service terminate itself automatically, if terminate fail, kill it by force.
    /// the unit is millisecond
    /// </param>
    public static idsdk_status_code QuitServerProcess(int timeoutMs)
    {
      return PInvokeWrapper.idsdk_quit_server_process(timeoutMs);
    }


    /// <summary>
    /// Static function.
    ///
    /// Refresh the existing token with a new one.
    /// </summary>
    /// <returns> a variable of type idsdk_status_code indicating the success of the call, invalid token or
    /// some other error </returns>
    /// <remarks>
    /// You should call this function when IDSDK_E_TOKEN_EXPIRED_ATTEMPT_TO_REFRESH is received
    /// by calling Client.GetToken before refreshing the token, it's suggested to call Client.GetVersions
    /// to get the version of authentication service in use.
    ///
    /// RefreshToken will force a refreshing of the token regardless of TTL.
    ///
    /// In addition, if fail_over_mode is set to be false rather than true, SDK will give the error code
    /// IDSDK_E_TIME_OUT_FOR_NETWORK_RESPONSE to user if it's time out to wait for server response, other kinds of
    /// network error will also be directly given to user, and when network turns up to be healthy, by calling
    /// Client.GetToken, SDK would auto refresh token in the case that token has been expired. However,
    /// fail_over_mode is set to be false, when you just call Client.RefreshProxyInfo to update proxy info in time.
    /// </remarks>
    public static idsdk_status_code RefreshToken()
    {
      return PInvokeWrapper.idsdk_refresh_token();
    }
  }

  [Serializable]
  public class IdSdkException : Exception
  {
    // Constructors
    public IdSdkException()
    { }

    public IdSdkException(string message) : base(message)
    { }

    public IdSdkException(string message, Exception innerException) : base(message, innerException)
    { }

    public IdSdkException(idsdk_status_code statusCode)
    {
      StatusCode = statusCode;
    }

    public IdSdkException(idsdk_status_code statusCode, string message) : base(message)
    {
      StatusCode = statusCode;
    }

    public IdSdkException(idsdk_status_code statusCode, string message, Exception inner) : base(message, inner)
    {
      StatusCode = statusCode;
    }

    protected IdSdkException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
      StatusCode = (idsdk_status_code?)info.GetValue(SerilaizationStatusCodeName, typeof(object));
    }

    public idsdk_status_code? StatusCode { get; set; }

    private const string SerilaizationStatusCodeName = "StatusCode";

    public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
      base.GetObjectData(info, context);
      info.AddValue(SerilaizationStatusCodeName, StatusCode);
    }

  }

  [Serializable]
  public class CallbackRegistrationException : IdSdkException
  {
    public CallbackRegistrationException()
    { }

    public CallbackRegistrationException(string message) : base(message)
    { }

    public CallbackRegistrationException(string message, Exception innerException) : base(message, innerException)
    { }

    public CallbackRegistrationException(idsdk_status_code statusCode) : base(statusCode) { }

    public CallbackRegistrationException(idsdk_status_code statusCode, string message) : base(statusCode, message)
    { }

    public CallbackRegistrationException(idsdk_status_code statusCode, string message, Exception inner) : base(statusCode, message, inner)
    { }

    protected CallbackRegistrationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    { }
  }

  [Serializable]
  public class CallbackDeregistrationException : IdSdkException
  {
    public CallbackDeregistrationException()
    { }

    public CallbackDeregistrationException(string message) : base(message)
    { }

    public CallbackDeregistrationException(string message, Exception innerException) : base(message, innerException)
    { }

    public CallbackDeregistrationException(idsdk_status_code statusCode) : base(statusCode) { }
    public CallbackDeregistrationException(idsdk_status_code statusCode, string message) : base(statusCode, message)
    { }

    public CallbackDeregistrationException(idsdk_status_code statusCode, string message, Exception inner) : base(statusCode, message, inner)
    { }

    protected CallbackDeregistrationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    { }
  }

  /// <summary>
  /// An unsafe class that provides a fixed buffer (byte array) of a given size.
  /// </summary>
  /// <remarks>
  /// This class should only be used for allocating and releasing idsdk's fixed size
  /// buffers. These are buffers used internally in idsdk for things like
  /// returning the UserName, JWT Token, etc. Because the lifetime of these buffers
  /// is only for the duration of the call making it garbage collectible
  /// similar to regular objects is not an issue. The advantage of the
  /// FixedBufferByteArray class is that it is easy to allocate a pinned
  /// byte array of fixed size of a desired size on the go when using idsdk
  /// API.
  /// </remarks>
  sealed class FixedBufferByteArray : IDisposable
  {
    /// <summary>
    /// The handle pins ByteArray so the pointer from Buffer stays valid until Dispose frees the
    /// handle.
    /// </summary>
    readonly GCHandle _gcHandle;

    public FixedBufferByteArray(int size)
    {
      // A zero size is rejected because the buffer must hold at least a terminator.
      if (size < 1)
      {
        throw new ArgumentOutOfRangeException("size");
      }

      ByteArray = new byte[size];
      _gcHandle = GCHandle.Alloc(ByteArray, GCHandleType.Pinned);
    }

    public unsafe byte* Buffer
    {
      // Valid only while the instance is not disposed. After Free the address may move or be
      // reclaimed.
      get { return (byte*)_gcHandle.AddrOfPinnedObject().ToPointer(); }
    }

    public byte[] ByteArray { get; }

    public void Dispose()
    {
      _gcHandle.Free();
    }
  }

  /// <summary>
  /// Provides Disposable logic to initialize a FixedBufferByteArray
  /// instance, i.e. to alost memory and initialize it to a set value.
  /// </summary>
  sealed class IdSdkStringFixedBufferInitializer : IDisposable
  {
    readonly FixedBufferByteArray _fixedBufferbyteArray;
    byte[] ByteArray { get { return _fixedBufferbyteArray.ByteArray; } }

    /// <summary>
    /// Converts the field ByteArray to a string.
    /// </summary>
    /// <remarks>
    /// It is assumed that the field ByteArray stores a null terminated string.
    /// </remarks>
    /// <value>The value of the stored null terminated string.</value>
    public string Value { get { return ConvertNullTerminatedByteArrayToString(ByteArray); } }

    /// <summary>
    /// Convert a date in the form of a null terminated fixed size
    /// byte array into a string.
    /// </summary>
    /// <param name="byteArray">The byte array to convert.</param>
    /// <returns>A newly allocated string, </returns>
    static string ConvertNullTerminatedByteArrayToString(byte[] byteArray)
    {
      // The whole array is decoded, then cut at the first NUL. For a 4096-byte buffer holding
      // "abc\0…", this yields "abc". If native code fills the buffer with no NUL, the full array
      // is returned, including any trailing garbage.
      string value = System.Text.Encoding.UTF8.GetString(byteArray);
      int indexOfNullTerminator = value.IndexOf('\0');
      if (indexOfNullTerminator >= 0)
      {
        value = value.Remove(indexOfNullTerminator);
      }
      return value;
    }

    /// <summary>
    /// Points the native string struct at a newly pinned buffer and records its full size. The
    /// struct must not be used after this object is disposed.
    /// </summary>
    public unsafe IdSdkStringFixedBufferInitializer(ref idsdk_string idSdkString, int size)
    {
      _fixedBufferbyteArray = new FixedBufferByteArray(size);

      idSdkString.buffer_size = size;
      idSdkString.buffer = _fixedBufferbyteArray.Buffer;
    }

    public void Dispose()
    {
      _fixedBufferbyteArray.Dispose();
    }
  }
}
