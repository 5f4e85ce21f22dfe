/*
 * Exposes the native identity library as static C# calls. Most methods forward to PInvokeWrapper
 * and return its status code unchanged. Methods that read strings give native code pinned,
 * fixed-size byte buffers through idsdk_string fields, and decode them as UTF-8 only when the call
 * succeeds; otherwise they return empty strings. Init must run first: on success it registers one
 * static callback that passes native events on to .NET events. DeInit removes that same callback
 * before shutting the library down.
 */
using System;
using System.Runtime.InteropServices;

namespace Autodesk.IDSDK
{
    public class Client
    {
        /// <summary>
        /// Byte capacities of the pinned receive buffers; each is also written into buffer_size so
        /// native code knows how much it may fill.
        /// </summary>
        const Int32 IDSDK_BUFFER_SIZE_TOKEN = 4096;
        const Int32 IDSDK_BUFFER_SIZE_USER_FIRST_NAME = 512;
        const Int32 IDSDK_BUFFER_SIZE_USER_LAST_NAME = 512;
        const Int32 IDSDK_BUFFER_SIZE_USER_EMAIL = 512;
        const Int32 IDSDK_BUFFER_SIZE_ANALYTICS_ID = 512;
        const Int32 IDSDK_BUFFER_SIZE_USER_NAME = 512;
        const Int32 IDSDK_BUFFER_SIZE_URI = 2048;
        const Int32 IDSDK_BUFFER_SIZE_PROFILE = 8192;
        const Int32 IDSDK_BUFFER_SIZE_ERROR_TITLE = 256;
        const Int32 IDSDK_BUFFER_SIZE_ERROR_MAIN_TEXT = 1024;
        const Int32 IDSDK_BUFFER_SIZE_ERROR_CONTENT = 2048;
        const Int32 IDSDK_BUFFER_SIZE_ERROR_HELP_URL = 1024;
        const Int32 IDSDK_BUFFER_SIZE_ERROR_HELP_TEXT = 512;

        /// <summary>
        /// Carries only the status code of a native event; the event type is implied by which typed
        /// event raised it.
        /// </summary>
        public class TypedEventArgs
        {
            public TypedEventArgs(idsdk_status_code statusCode)
            {
                StatusCode = statusCode;
            }

            public idsdk_status_code StatusCode { get; }
        }

        /// <summary>
        /// Adds the event type so a GenericEvent subscriber can tell native events apart.
        /// </summary>
        public class GenericEventArgs : TypedEventArgs
        {
            public GenericEventArgs(idsdk_event_type eventType, idsdk_status_code statusCode) : base(statusCode)
            {
                EventType = eventType;
            }

            public idsdk_event_type EventType { get; }
        }

        /// <summary>
        /// Kept in a static field so the delegate stays reachable for the garbage collector while
        /// native code holds its function pointer; Init and DeInit pass this same instance to
        /// register and to remove it.
        /// </summary>
        private static idsdk_event_callback staticCallbackHandlerPtr = CallbackHandler;

        /// <summary>
        /// Raised for every native event, including event types that have no typed event below, and
        /// always before the matching typed event.
        /// </summary>
        public static event EventHandler<GenericEventArgs> GenericEvent;
        
        public static event EventHandler<TypedEventArgs> LoggingOutEvent;

        public static event EventHandler<TypedEventArgs> LoginCompleteEvent;

        public static event EventHandler<TypedEventArgs> LogoutCompleteEvent;

        public static event EventHandler<TypedEventArgs> ServerChangedEvent;

        public static event EventHandler<TypedEventArgs> TokenAvailableEvent;

        public static event EventHandler<TypedEventArgs> TokenRefreshedEvent;

        public static event EventHandler<TypedEventArgs> McpTokenAvailableEvent;

        public static event EventHandler<TypedEventArgs> EnvChangeCompleteEvent;

        public static event EventHandler<TypedEventArgs> McpExtTokenAvailableEvent;

        /// <summary>
        /// Only IDSDK_E_SUCCESS counts as success; every other code, including
        /// IDSDK_E_STATUS_LOCALE_FALLBACK, is treated as a failure here.
        /// </summary>
        public static bool IsSuccess(idsdk_status_code statusCode) => (statusCode == idsdk_status_code.IDSDK_E_SUCCESS);

        /// <summary>
        /// Turns a failing status into an IdSdkException carrying the code, for callers that prefer
        /// exceptions to checking return values.
        /// </summary>
        public static void ThrowIfNotSuccess(idsdk_status_code statusCode)
        {
            if (!IsSuccess(statusCode))
            {
                throw new IdSdkException(statusCode);
            }
        }

        /// <summary>
        /// Entry point the native library calls for each event. Handlers run synchronously on the
        /// thread native code calls from, with a null sender because the events are static, and
        /// clientData is ignored. An event type not listed in the switch reaches only GenericEvent.
        /// </summary>
        internal static void CallbackHandler(idsdk_event_type eventType, idsdk_status_code statusCode, IntPtr clientData)
        {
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

                case idsdk_event_type.IDSDK_EVENT_MCP_TOKEN_AVAILABLE:
                    McpTokenAvailableEvent?.Invoke(null, new TypedEventArgs(statusCode));
                    break;

                case idsdk_event_type.IDSDK_EVENT_ENV_CHANGE_COMPLETE:
                    EnvChangeCompleteEvent?.Invoke(null, new TypedEventArgs(statusCode));
                    break;

                case idsdk_event_type.IDSDK_EVENT_MCP_TOKEN_AVAILABLE_EXT:
                    McpExtTokenAvailableEvent?.Invoke(null, new TypedEventArgs(statusCode));
                    break;
            }
        }

        /// <summary>
        /// Decides which statuses from idsdk_get_error_info leave the text buffers worth reading:
        /// success plus three specific non-success codes. Any other code makes GetErrorInfo return
        /// empty strings.
        /// </summary>
        private static bool IsErrorInfoPopulated(idsdk_status_code statusCode)
        {
            switch (statusCode)
            {
                case idsdk_status_code.IDSDK_E_SUCCESS:
                case idsdk_status_code.IDSDK_E_STATUS_LOCALE_FALLBACK:
                case idsdk_status_code.IDSDK_E_UNKNOWN_ERROR_CODE:
                case idsdk_status_code.IDSDK_E_API_NOT_SUPPORTED:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Initializes the native library and registers CallbackHandler with null client data only
        /// if that succeeds. A failed init returns its status without registering. A failed
        /// registration throws CallbackRegistrationException even though init already succeeded,
        /// and idsdk_deinit is not called in that case.
        /// </summary>
        public static idsdk_status_code Init()
        {
            var status = PInvokeWrapper.idsdk_init();

            if (IsSuccess(status))
            {
                // Uses the stored static delegate rather than a fresh one from the method group,
                // so the pointer registered here and the one DeInit removes come from one
                // kept-alive instance.
                var result = Client.AddEventCallback(staticCallbackHandlerPtr, IntPtr.Zero);
                if (!IsSuccess(result))
                {
                    throw new CallbackRegistrationException(result);
                }
            }

            return status;
        }

        /// <summary>
        /// Removes the callback before deinitializing. If removal fails it throws
        /// CallbackDeregistrationException, idsdk_deinit is never reached, and the library stays
        /// initialized.
        /// </summary>
        public static idsdk_status_code DeInit()
        {
            var result = Client.RemoveEventCallback(staticCallbackHandlerPtr);
            if (!IsSuccess(result))
            {
                throw new CallbackDeregistrationException(result);
            }

            return PInvokeWrapper.idsdk_deinit();
        }

        /// <summary>
        /// Reads one boolean state flag from the native library; each Is* helper below passes a
        /// fixed key.
        /// </summary>
        public static bool GetBoolean(idsdk_api_status key)
            => PInvokeWrapper.idsdk_get_boolean(key);

        public static bool IsInitialized()
            => GetBoolean(idsdk_api_status.IDSDK_IS_INIT);

        public static bool IsLoggedIn()
            => GetBoolean(idsdk_api_status.IDSDK_IS_LOGGEDIN);

        public static bool IsLoginValid()
            => GetBoolean(idsdk_api_status.IDSDK_IS_LOGIN_VALID);

        public static bool IsTokenExpired()
            => GetBoolean(idsdk_api_status.IDSDK_IS_TOKEN_EXPIRED);

        /// <summary>
        /// Returns a native handle, or IntPtr.Zero, which SetProductConfig treats as failure.
        /// </summary>
        static IntPtr CreateProductConfig(string client_id, string scope) => PInvokeWrapper.idsdk_create_product_config(client_id, scope);

        public static void SetProductLineName(IntPtr config, string product_line_name) => PInvokeWrapper.idsdk_set_product_line_name(config, product_line_name);

        public static void SetProductReleaseId(IntPtr config, string product_release_id) => PInvokeWrapper.idsdk_set_product_release_id(config, product_release_id);

        public static void SetProductBuildId(IntPtr config, string product_build_id) => PInvokeWrapper.idsdk_set_product_build_id(config, product_build_id);

        /// <summary>
        /// Builds a native product config and applies it for the given server, reporting problems
        /// as status codes rather than exceptions. It returns IDSDK_E_SDK_NOT_INITIALIZED before
        /// Init and IDSDK_E_UNKNOWN_ERROR if the handle is null; otherwise it returns the native
        /// status. The three setters run first so the config is complete when
        /// idsdk_set_product_config receives it.
        /// </summary>
        public static idsdk_status_code SetProductConfig(string clientId, string scope, string productLineName, string releaseId, string buildId, idsdk_server server)
        {
            if (!IsInitialized()) return idsdk_status_code.IDSDK_E_SDK_NOT_INITIALIZED;

            IntPtr config = CreateProductConfig(clientId, scope);
            if (config == IntPtr.Zero) return idsdk_status_code.IDSDK_E_UNKNOWN_ERROR;

            SetProductLineName(config, productLineName);
            SetProductReleaseId(config, releaseId);
            SetProductBuildId(config, buildId);

            return PInvokeWrapper.idsdk_set_product_config(server, config);
        }

        public static idsdk_status_code SetServer(idsdk_server server)
            => PInvokeWrapper.idsdk_set_server(server);

        public static idsdk_environment GetEnvironment()
            => PInvokeWrapper.idsdk_get_environment();

        public static idsdk_server GetServer()
            => PInvokeWrapper.idsdk_get_server();

        public static idsdk_status_code Login()
            => PInvokeWrapper.idsdk_login();

        public static idsdk_status_code Logout(idsdk_logout_flags flags)
            => PInvokeWrapper.idsdk_logout(flags);

        /// <summary>
        /// Receives the access token into a pinned buffer of IDSDK_BUFFER_SIZE_TOKEN bytes. On
        /// failure token is empty rather than null, so callers must check the returned status, not
        /// the string.
        /// </summary>
        public static idsdk_status_code GetToken(out string token)
        {
            var _token = new idsdk_string();

            // The wrapper pins the buffer and points _token at it. It must stay undisposed until
            // Value has been read, which is why the read happens inside the using block.
            using (var tokenWrapper = new IdSdkStringFixedBufferInitializer(ref _token, IDSDK_BUFFER_SIZE_TOKEN))
            {
                var result = PInvokeWrapper.idsdk_get_token(ref _token);
                // Value decodes UTF-8 up to the first zero byte, so unused buffer space is
                // dropped.
                token = IsSuccess(result) ? tokenWrapper.Value : "";
                return result;
            }
        }

        public static idsdk_status_code SetHost(IntPtr handle)
            => PInvokeWrapper.idsdk_set_host(handle);

        public static idsdk_status_code SetProcessId(Int32 process_id)
            => PInvokeWrapper.idsdk_set_process_id(process_id);

        /// <summary>
        /// Fills six string fields of idsdk_user_info through separate pinned buffers in a single
        /// native call. On failure every string is empty, loginState is false and loginExpireDay is
        /// 0, whatever the native side wrote.
        /// </summary>
        public static idsdk_status_code GetUserInfo(out bool loginState, out string userId, out string userFirstName,
            out string userLastName, out string userEmail, out string analyticsId, out string userName, out uint loginExpireDay)
        {
            var _idsdkUserInfo = new idsdk_user_info();

            // The nested using blocks unpin all six buffers in reverse order once the method
            // returns, after the out values have been copied.
            using (var tokenWrapper = new IdSdkStringFixedBufferInitializer(ref _idsdkUserInfo.user_id, Client.IDSDK_BUFFER_SIZE_TOKEN))
            using (var userEmailWrapper = new IdSdkStringFixedBufferInitializer(ref _idsdkUserInfo.user_email, Client.IDSDK_BUFFER_SIZE_USER_EMAIL))
            using (var userFirstNameWrapper = new IdSdkStringFixedBufferInitializer(ref _idsdkUserInfo.user_first_name, Client.IDSDK_BUFFER_SIZE_USER_FIRST_NAME))
            using (var userLastNameWrapper = new IdSdkStringFixedBufferInitializer(ref _idsdkUserInfo.user_last_name, Client.IDSDK_BUFFER_SIZE_USER_LAST_NAME))
            using (var analyticsIdWrapper = new IdSdkStringFixedBufferInitializer(ref _idsdkUserInfo.analytics_id, Client.IDSDK_BUFFER_SIZE_ANALYTICS_ID))
            using (var userNameWrapper = new IdSdkStringFixedBufferInitializer(ref _idsdkUserInfo.user_name, Client.IDSDK_BUFFER_SIZE_USER_NAME))
            {
                var result = PInvokeWrapper.idsdk_get_user_info(ref _idsdkUserInfo);
                var isSuccess = IsSuccess(result);
                // Both conditions are required so a failed call can never report a logged-in
                // state.
                loginState = isSuccess && _idsdkUserInfo.login_state;
                userId = isSuccess ? tokenWrapper.Value : "";
                userEmail = isSuccess ? userEmailWrapper.Value : "";
                userFirstName = isSuccess ? userFirstNameWrapper.Value : "";
                userLastName = isSuccess ? userLastNameWrapper.Value : "";
                analyticsId = isSuccess ? analyticsIdWrapper.Value : "";
                userName = isSuccess ? userNameWrapper.Value : "";
                loginExpireDay = isSuccess ? _idsdkUserInfo.login_expire_day : 0;
                return result;
            }
        }

        /// <summary>
        /// Passes destinationUri and isEncoded through unchanged and receives the resulting URI
        /// into an IDSDK_BUFFER_SIZE_URI buffer; sessionUri is empty on failure.
        /// </summary>
        public static idsdk_status_code GetSessionUri(string destinationUri, bool isEncoded, out string sessionUri)
        {
            var _sessionUri = new idsdk_string();

            using (var sessionUriWrapper = new IdSdkStringFixedBufferInitializer(ref _sessionUri, IDSDK_BUFFER_SIZE_URI))
            {
                var result = PInvokeWrapper.idsdk_get_session_uri(destinationUri, isEncoded, ref _sessionUri);
                sessionUri = IsSuccess(result) ? sessionUriWrapper.Value : "";
                return result;
            }
        }

        /// <summary>
        /// clientData reaches native code unchanged; CallbackHandler, which Init registers, ignores
        /// it. Any delegate passed here must be kept alive by its owner for as long as it stays
        /// registered, as staticCallbackHandlerPtr is.
        /// </summary>
        public static idsdk_status_code AddEventCallback(idsdk_event_callback callback, IntPtr clientData)
            => PInvokeWrapper.idsdk_add_event_callback(callback, clientData);

        public static idsdk_status_code DispatchEvents()
            => PInvokeWrapper.idsdk_dispatch_events();

        public static idsdk_status_code RemoveEventCallback(idsdk_event_callback callback)
            => PInvokeWrapper.idsdk_remove_event_callback(callback);

        public static idsdk_status_code HasProxyInfo(string proxy_server, UInt32 proxy_port)
            => PInvokeWrapper.idsdk_has_proxy_info(proxy_server, proxy_port);

        /// <summary>
        /// Looks up the stored proxy details for the given proxy server and port. The three strings
        /// come back through pinned buffers and port is copied from the struct; all are empty or 0
        /// unless the call succeeds.
        /// </summary>
        public static idsdk_status_code GetProxyInfo(string proxyServer, UInt32 proxyPort, out string server, out string userName, out string password, out UInt32 port)
        {
            var proxyInfo = new idsdk_proxy_info();

            using (var userNameWrapper = 
                new IdSdkStringFixedBufferInitializer(ref proxyInfo.user_name, Client.IDSDK_BUFFER_SIZE_USER_NAME))
            using (var passwordWrapper =
                new IdSdkStringFixedBufferInitializer(ref proxyInfo.password, Client.IDSDK_BUFFER_SIZE_USER_NAME))
            using (var serverWrapper =
                new IdSdkStringFixedBufferInitializer(ref proxyInfo.server, Client.IDSDK_BUFFER_SIZE_USER_NAME))
            {
                var result = PInvokeWrapper.idsdk_get_proxy_info(ref proxyInfo, proxyServer, proxyPort);
                var isSuccess = IsSuccess(result);
                userName = isSuccess ? userNameWrapper.Value : "";
                password = isSuccess ? passwordWrapper.Value : "";
                server = isSuccess ? serverWrapper.Value : "";
                // port is a plain value in the struct, so it needs no buffer.
                port = isSuccess ? proxyInfo.port : 0;
                return result;
            }
        }

        /// <summary>
        /// Unlike the getters, this assigns the input strings directly to struct fields for the
        /// runtime to marshal, so no pinned buffers are created. A null argument throws
        /// NullReferenceException at its Length before any native call is made.
        /// </summary>
        public static idsdk_status_code SetProxyInfo(string server, string userName, string password, UInt32 port)
        {
            idsdk_proxy_info_input proxy_info = new idsdk_proxy_info_input();

            proxy_info.server.buffer_size = server.Length + 1; // +1 for '\0'
            proxy_info.server.buffer = server;
            proxy_info.user_name.buffer_size = userName.Length + 1; // +1 for '\0'
            proxy_info.user_name.buffer = userName;
            proxy_info.password.buffer_size = password.Length + 1; // +1 for '\0'
            proxy_info.password.buffer = password;
            proxy_info.port = port;

            return PInvokeWrapper.idsdk_set_proxy_info(ref proxy_info);
        }

        public static idsdk_status_code ClearProxyInfo()
            => PInvokeWrapper.idsdk_clear_proxy_info();

        /// <summary>
        /// Receives the whole profile as one string in an IDSDK_BUFFER_SIZE_PROFILE buffer;
        /// profileInfo is empty on failure.
        /// </summary>
        public static idsdk_status_code GetProfileInfo(out string profileInfo)
        {
            var buffer = new idsdk_string();

            using (var profileWrapper = 
                new IdSdkStringFixedBufferInitializer(ref buffer, IDSDK_BUFFER_SIZE_PROFILE))
            {
                var result = PInvokeWrapper.idsdk_get_profile_info(ref buffer);
                profileInfo = IsSuccess(result) ? profileWrapper.Value : "";
                return result;
            }
        }

        /// <summary>
        /// Both version strings come from one native call, and both are empty unless it succeeds.
        /// </summary>
        public static idsdk_status_code GetVersions(out string adminVersion, out string localVersion)
        {
            var versions = new idsdk_versions();

            using (var adminVersionWrapper =
                new IdSdkStringFixedBufferInitializer(ref versions.admin_version, Client.IDSDK_BUFFER_SIZE_USER_NAME))
            using (var localVersionWrapper =
                new IdSdkStringFixedBufferInitializer(ref versions.local_version, Client.IDSDK_BUFFER_SIZE_USER_NAME))
            {
                var result = PInvokeWrapper.idsdk_get_versions(ref versions);
                var isSuccess = IsSuccess(result);
                adminVersion = isSuccess ? adminVersionWrapper.Value : "";
                localVersion = isSuccess ? localVersionWrapper.Value : "";
                return result;
            }
        }

        /// <summary>
        /// Uses the same buffer handling as GetToken but calls the blocking native entry point, so
        /// the calling thread waits until that call returns.
        /// </summary>
        public static idsdk_status_code GetTokenBlocking(out string token)
        {
            var _token = new idsdk_string();

            using (var tokenWrapper = new IdSdkStringFixedBufferInitializer(ref _token, IDSDK_BUFFER_SIZE_TOKEN))
            {
                var result = PInvokeWrapper.idsdk_get_token_blocking(ref _token);
                token = IsSuccess(result) ? tokenWrapper.Value : "";
                return result;
            }
        }

        public static idsdk_status_code QuitServerProcess(Int32 timeoutMs)
            => PInvokeWrapper.idsdk_quit_server_process(timeoutMs);

        public static idsdk_status_code RefreshToken()
            => PInvokeWrapper.idsdk_refresh_token();

        /// <summary>
        /// Sends four lineage strings plus optional extra arguments to native code. Each goes
        /// through the string constructor of IdSdkStringFixedBufferInitializer, which copies the
        /// value as UTF-8 into a pinned buffer one byte longer than the encoding; for example,
        /// referrerName "abc" gets a 4-byte buffer. The default extraArgs of "" yields a 1-byte
        /// buffer that holds only the terminator. A null argument makes Encoding.UTF8.GetByteCount
        /// throw ArgumentNullException.
        /// </summary>
        public static idsdk_status_code SetLineageInfo(string referrerId, string referrerName, string referrerSessionId, string referrerVersion, string extraArgs = "")
        {
            var lineageInfo = new idsdk_lineage_info();

            using (new IdSdkStringFixedBufferInitializer(ref lineageInfo.referrer_id, referrerId))
            using (new IdSdkStringFixedBufferInitializer(ref lineageInfo.referrer_name, referrerName))
            using (new IdSdkStringFixedBufferInitializer(ref lineageInfo.referrer_session_id, referrerSessionId))
            using (new IdSdkStringFixedBufferInitializer(ref lineageInfo.referrer_version, referrerVersion))
            using (new IdSdkStringFixedBufferInitializer(ref lineageInfo.extra_args, extraArgs))
            {
                // Returning inside the using blocks keeps all five buffers pinned until the native
                // call has finished.
                return PInvokeWrapper.idsdk_set_lineage_info(ref lineageInfo);
            }
        }

        /// <summary>
        /// Requests a token for the given resource, scopes and client id into an
        /// IDSDK_BUFFER_SIZE_TOKEN buffer, following the same receive pattern as GetToken.
        /// </summary>
        public static idsdk_status_code McpGetToken(string resourceId, string mcpScopes, string mcpClientId, out string token)
        {
            var _token = new idsdk_string();

            using (var tokenWrapper = new IdSdkStringFixedBufferInitializer(ref _token, IDSDK_BUFFER_SIZE_TOKEN))
            {
                var result = PInvokeWrapper.idsdk_mcp_get_token(resourceId, mcpScopes, mcpClientId, ref _token);
                token = IsSuccess(result) ? tokenWrapper.Value : "";
                return result;
            }
        }

        public static idsdk_status_code McpValidateToken(string resourceId, string mcpScopes, string mcpAccessToken)
            => PInvokeWrapper.idsdk_mcp_validate_token(resourceId, mcpScopes, mcpAccessToken);

        public static idsdk_status_code GetIdToken(out string token)
        {
            var _token = new idsdk_string();

            using (var tokenWrapper = new IdSdkStringFixedBufferInitializer(ref _token, IDSDK_BUFFER_SIZE_TOKEN))
            {
                var result = PInvokeWrapper.idsdk_get_id_token(ref _token);
                token = IsSuccess(result) ? tokenWrapper.Value : "";
                return result;
            }
        }

        public static idsdk_status_code SetLoginMode(idsdk_login_mode loginMode)
            => PInvokeWrapper.idsdk_set_login_mode(loginMode);

        /// <summary>
        /// Fetches the text describing errorCode for the given locale and API source. Unlike the
        /// other getters, success here is decided by IsErrorInfoPopulated, so the strings are also
        /// returned for the three non-success statuses it accepts. The returned status still lets
        /// callers tell those cases apart.
        /// </summary>
        public static idsdk_status_code GetErrorInfo(idsdk_status_code errorCode, idsdk_locale locale, idsdk_api_source apiSource, out string title, out string mainText, out string content, out string helpUrl, out string helpText)
        {
            var errorInfo = new idsdk_error_info();

            using (var titleWrapper = new IdSdkStringFixedBufferInitializer(ref errorInfo.title, IDSDK_BUFFER_SIZE_ERROR_TITLE))
            using (var mainTextWrapper = new IdSdkStringFixedBufferInitializer(ref errorInfo.main_text, IDSDK_BUFFER_SIZE_ERROR_MAIN_TEXT))
            using (var contentWrapper = new IdSdkStringFixedBufferInitializer(ref errorInfo.content, IDSDK_BUFFER_SIZE_ERROR_CONTENT))
            using (var helpTextWrapper = new IdSdkStringFixedBufferInitializer(ref errorInfo.help_text, IDSDK_BUFFER_SIZE_ERROR_HELP_TEXT))
            using (var helpUrlWrapper = new IdSdkStringFixedBufferInitializer(ref errorInfo.help_url, IDSDK_BUFFER_SIZE_ERROR_HELP_URL))
            {
                var result = PInvokeWrapper.idsdk_get_error_info(errorCode, locale, apiSource, ref errorInfo);
                var isSuccess = IsErrorInfoPopulated(result);
                title = isSuccess ? titleWrapper.Value : "";
                mainText = isSuccess ? mainTextWrapper.Value : "";
                content = isSuccess ? contentWrapper.Value : "";
                helpUrl = isSuccess ? helpUrlWrapper.Value : "";
                helpText = isSuccess ? helpTextWrapper.Value : "";
                return result;
            }
        }

        /// <summary>
        /// Reads an ANSI name through a pointer from native code; a null pointer makes
        /// PtrToStringAnsi return null, which is replaced by "UNKNOWN_STATUS_CODE".
        /// </summary>
        public static string GetStatusCodeName(idsdk_status_code statusCode)
        {
            return Marshal.PtrToStringAnsi(PInvokeWrapper.idsdk_get_status_code_name(statusCode)) ?? "UNKNOWN_STATUS_CODE";
        }

    }
}
