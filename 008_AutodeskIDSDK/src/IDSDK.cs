/*
 * Declares the managed side of a native identity library's C interface: enums for status codes,
 * servers, environments, events and locales, sequentially laid out structs that mirror native
 * structs, one event callback delegate, and a static class of P/Invoke entry points into a single
 * native library. Most imports return idsdk_status_code, where success is 1000, not zero. Text
 * coming back from native code arrives as idsdk_string, a raw byte pointer plus size, so reading
 * it needs unsafe code; text going in travels as LPStr parameters or inside idsdk_string_input.
 * Product configuration runs through a handle: idsdk_create_product_config returns it, the
 * idsdk_set_product_* setters fill it, and idsdk_set_product_config passes it on together with a
 * server.
 */
using System;
using System.Runtime.InteropServices;

namespace Autodesk.IDSDK
{
    #region Enums

    /// <summary>
    /// Identifies which call or callback a status belongs to; idsdk_get_error_info is the only
    /// import here that takes it. Direct calls use values below 100, grouped in tens by area, while
    /// callback sources start at 1000, so any value of 1000 or more marks a callback context.
    /// </summary>
    public enum idsdk_api_source
    {
        IDSDK_API_SOURCE_UNKNOWN = 0,
        IDSDK_API_SOURCE_INIT = 1,
        IDSDK_API_SOURCE_DEINIT = 2,
        IDSDK_API_SOURCE_QUIT_SERVER_PROCESS = 3,
        IDSDK_API_SOURCE_SET_PRODUCT_CONFIG = 10,
        IDSDK_API_SOURCE_SET_SERVER = 11,
        IDSDK_API_SOURCE_SET_HOST = 12,
        IDSDK_API_SOURCE_SET_PROCESS_ID = 13,
        IDSDK_API_SOURCE_SET_LOGIN_MODE = 14,
        IDSDK_API_SOURCE_LOGIN = 20,
        IDSDK_API_SOURCE_LOGOUT = 21,
        IDSDK_API_SOURCE_REFRESH_TOKEN = 22,
        IDSDK_API_SOURCE_GET_TOKEN = 30,
        IDSDK_API_SOURCE_GET_TOKEN_BLOCKING = 31,
        IDSDK_API_SOURCE_GET_ID_TOKEN = 32,
        IDSDK_API_SOURCE_MCP_GET_TOKEN = 40,
        IDSDK_API_SOURCE_MCP_VALIDATE_TOKEN = 41,
        IDSDK_API_SOURCE_GET_USER_INFO = 50,
        IDSDK_API_SOURCE_GET_PROFILE_INFO = 51,
        IDSDK_API_SOURCE_GET_SESSION_URI = 52,
        IDSDK_API_SOURCE_GET_VERSIONS = 53,
        IDSDK_API_SOURCE_HAS_PROXY_INFO = 60,
        IDSDK_API_SOURCE_GET_PROXY_INFO = 61,
        IDSDK_API_SOURCE_SET_PROXY_INFO = 62,
        IDSDK_API_SOURCE_CLEAR_PROXY_INFO = 63,
        IDSDK_API_SOURCE_ADD_EVENT_CALLBACK = 70,
        IDSDK_API_SOURCE_REMOVE_EVENT_CALLBACK = 71,
        IDSDK_API_SOURCE_DISPATCH_EVENTS = 72,
        IDSDK_API_SOURCE_CB_LOGIN_COMPLETE = 1000,
        IDSDK_API_SOURCE_CB_LOGOUT_COMPLETE = 1001,
        IDSDK_API_SOURCE_CB_LOGGING_OUT = 1002,
        IDSDK_API_SOURCE_CB_TOKEN_REFRESHED = 1003,
        IDSDK_API_SOURCE_CB_TOKEN_AVAILABLE = 1004,
        IDSDK_API_SOURCE_CB_MCP_TOKEN_AVAILABLE = 1005,
        IDSDK_API_SOURCE_CB_SERVER_CHANGED = 1006,
        IDSDK_API_SOURCE_CB_ENV_CHANGE_COMPLETE = 1007,
    }

    /// <summary>
    /// Keys for idsdk_get_boolean, the only import that takes this type; there is no zero member,
    /// so default(idsdk_api_status) names no key.
    /// </summary>
    public enum idsdk_api_status
    {
        IDSDK_IS_INIT = 1,
        IDSDK_IS_LOGGEDIN = 2,
        IDSDK_IS_LOGIN_VALID = 3,
        IDSDK_IS_TOKEN_EXPIRED = 4,
    }

    /// <summary>
    /// Returned only by idsdk_get_environment; -1 lies outside the 0-based range of the named
    /// environments, so a test such as value &gt;= 0 separates it from the rest.
    /// </summary>
    public enum idsdk_environment
    {
        IDSDK_NO_ENVIRONMENT = -1,
        IDSDK_COMMERCIAL = 0,
        IDSDK_FEDERAL_US = 1,
        IDSDK_GOVCLOUD_US = 2,
    }

    /// <summary>
    /// Delivered as the first argument of idsdk_event_callback; values run 0 to 8 without gaps,
    /// unlike idsdk_api_source, so the two cannot be cast into each other: LOGIN_COMPLETE is 0 here
    /// but its callback source is 1000.
    /// </summary>
    public enum idsdk_event_type
    {
        IDSDK_EVENT_LOGIN_COMPLETE = 0,
        IDSDK_EVENT_LOGOUT_COMPLETE = 1,
        IDSDK_EVENT_TOKEN_REFRESHED = 2,
        IDSDK_EVENT_SERVER_CHANGED = 3,
        IDSDK_EVENT_TOKEN_AVAILABLE = 4,
        IDSDK_EVENT_LOGGING_OUT = 5,
        IDSDK_EVENT_MCP_TOKEN_AVAILABLE = 6,
        IDSDK_EVENT_ENV_CHANGE_COMPLETE = 7,
        IDSDK_EVENT_MCP_TOKEN_AVAILABLE_EXT = 8,
    }

    /// <summary>
    /// The explicit int base type matches the enum default, so the value crosses to native code as
    /// a 4-byte integer; idsdk_get_error_info is its only user.
    /// </summary>
    public enum idsdk_locale : int
    {
        IDSDK_LOCALE_EN_US = 0,
        IDSDK_LOCALE_CS_CZ = 1,
        IDSDK_LOCALE_DE_DE = 2,
        IDSDK_LOCALE_ES_ES = 3,
        IDSDK_LOCALE_FR_FR = 4,
        IDSDK_LOCALE_HU_HU = 5,
        IDSDK_LOCALE_IT_IT = 6,
        IDSDK_LOCALE_JA_JP = 7,
        IDSDK_LOCALE_KO_KR = 8,
        IDSDK_LOCALE_PL_PL = 9,
        IDSDK_LOCALE_PT_BR = 10,
        IDSDK_LOCALE_PT_PT = 11,
        IDSDK_LOCALE_RU_RU = 12,
        IDSDK_LOCALE_ZH_CN = 13,
        IDSDK_LOCALE_ZH_TW = 14,
        IDSDK_LOCALE_NL_NL = 15,
        IDSDK_LOCALE_TR_TR = 16,
    }

    public enum idsdk_login_mode
    {
        IDSDK_LOGIN_MODE_DEFAULT = 0,
        IDSDK_LOGIN_MODE_DEVICE_ONLY = 1,
    }

    /// <summary>
    /// Both members are single high bits, 0x10000000 being bit 28 and 0x20000000 bit 29, and the
    /// enum lacks [Flags], so OR-ing them yields a value that matches neither member and prints as
    /// a number.
    /// </summary>
    public enum idsdk_logout_flags
    {
        IDSDK_LOGOUT_MODE_SILENT = 0x10000000,
        IDSDK_LOGOUT_MODE_BROWSER = 0x20000000,
    }

    /// <summary>
    /// Taken by idsdk_set_product_config and idsdk_set_server and returned by idsdk_get_server;
    /// IDSDK_NO_SERVER is -1, below the three real servers.
    /// </summary>
    public enum idsdk_server
    {
        IDSDK_NO_SERVER = -1,
        IDSDK_PRODUCTION_SERVER = 0,
        IDSDK_STAGING_SERVER = 1,
        IDSDK_DEVELOPMENT_SERVER = 2,
    }

    /// <summary>
    /// Success is 1000, so a zero or nonzero test gives the wrong answer. Values are neither
    /// contiguous nor sorted: 3201 to 3206 follow 3233, and 3023 has no member. A code without a
    /// member still converts from the native int, but Enum.IsDefined returns false and ToString
    /// prints the bare number.
    /// </summary>
    public enum idsdk_status_code
    {
        IDSDK_E_SUCCESS = 1000,
        IDSDK_E_TOKEN_REQUEST_IN_PROGRESS = 1001,
        IDSDK_E_SDK_NOT_INITIALIZED = 2000,
        IDSDK_E_INVALID_ARG = 2001,
        IDSDK_E_LOGOUT_FAILURE = 3000,
        IDSDK_E_MISSING_LOG_CONFIG = 3001,
        IDSDK_E_NO_PRODUCT_CONFIG_FOUND = 3002,
        IDSDK_E_MISSING_SERVER_CONFIG = 3003,
        IDSDK_E_INTERNAL_FAILURE = 3004,
        IDSDK_E_IDSDK_CLIENT_OBJECT_INVALID = 3005,
        IDSDK_E_INVALID_CLIENT_ID = 3006,
        IDSDK_E_NETWORK_ERROR = 3007,
        IDSDK_E_NETWORK_BAD_REQUEST = 3008,
        IDSDK_E_NETWORK_UNAUTHORIZED_REQUEST = 3009,
        IDSDK_E_NETWORK_PROXY_AUTHENTICATION = 3010,
        IDSDK_E_REQUEST_TIMEOUT = 3011,
        IDSDK_E_SERVER_ERROR = 3012,
        IDSDK_E_NETWORK_AUTHORIZATION = 3013,
        IDSDK_E_UNSUPPORTED_BROWSER = 3014,
        IDSDK_E_OBSERVER_MISSING = 3015,
        IDSDK_E_USER_NOT_LOGGED_IN = 3016,
        IDSDK_E_INSUFFICIENT_BUFFER_SIZE = 3017,
        IDSDK_E_INVALID_HOST = 3018,
        IDSDK_E_LOGIN_IN_PROGRESS_OPERATION_FAIL = 3019,
        IDSDK_E_INVALID_PROCESS_ID = 3020,
        IDSDK_E_OS_NOT_SUPPORTED = 3021,
        IDSDK_E_TOKEN_EXPIRED = 3022,
        IDSDK_E_USER_CANCELLED = 3024,
        IDSDK_E_USER_RUNNING_AS_SYSTEM = 3025,
        IDSDK_E_TOKEN_EMPTY = 3026,
        IDSDK_E_REFRESH_TOKEN_THROTTLED = 3027,
        IDSDK_E_USER_LOGGINGOUT = 3028,
        IDSDK_E_UNSUPPORTED_DISPLAY_SERVER = 3029,
        IDSDK_E_NETWORK_CONNECTION_ERROR = 3030,
        IDSDK_E_VERSION_BUFFER_NOT_PROVIDED = 3041,
        IDSDK_E_PROXY_BUFFER_NOT_PROVIDED = 3047,
        IDSDK_E_PROXY_DATA_NOT_FOUND = 3048,
        IDSDK_E_PROXY_DATA_NOT_FOUND_FOR_INPUT_SERVER = 3049,
        IDSDK_E_PROXY_SERVER_NOT_SET = 3050,
        IDSDK_E_PROXY_USER_NOT_SET = 3051,
        IDSDK_E_PROXY_PORT_INCORRECT = 3052,
        IDSDK_E_PROXY_USER_CANCELLED_CREDENTIALS_DIALOG = 3053,
        IDSDK_E_PROFILE_EMPTY = 3060,
        IDSDK_E_PROFILE_INFO_INVALID = 3064,
        IDSDK_E_SESSION_EXPIRED = 3065,
        IDSDK_E_TOKEN_ALREADY_EXPIRED = 3066,
        IDSDK_E_NO_WEBVIEW2_INSTALLED = 3070,
        IDSDK_E_API_NOT_SUPPORTED = 3071,
        IDSDK_E_NO_WEBKITGTK_INSTALLED = 3073,
        IDSDK_E_NO_DEFAULT_WEB_BROWSER = 3074,
        IDSDK_E_QUIT_SERVER_PROCESS_FAILED = 3080,
        IDSDK_E_URL_NOT_IN_CONFIG = 3081,
        IDSDK_E_USER_RUNNING_AS_ROOT = 3091,
        IDSDK_E_USER_ALREADY_LOGGED_IN_OTHER_SERVER = 3092,
        IDSDK_E_MCP_TOKEN_INITIATED = 3100,
        IDSDK_E_MCP_TOKEN_EXPIRED = 3101,
        IDSDK_E_MCP_TOKEN_IN_PROGRESS = 3102,
        IDSDK_E_MCP_SERVER_MISMATCH = 3103,
        IDSDK_E_MCP_FAILED_TO_VALIDATE = 3104,
        IDSDK_E_MCP_TOKEN_INVALID = 3105,
        IDSDK_E_MCP_TOKEN_BAD_REQUEST = 3106,
        IDSDK_E_NETWORK_RATE_LIMITING = 3107,
        IDSDK_E_NETWORK_CLIENT_ERROR = 3108,
        IDSDK_E_TOKEN_ENCRYPT_FAILED = 3109,
        IDSDK_E_TOKEN_DECRYPT_FAILED = 3110,
        IDSDK_E_LOGIN_STATE_MISMATCHED = 3210,
        IDSDK_E_LAUNCH_LOCK_FAILED = 3211,
        IDSDK_E_LAUNCH_SERVER_PROCESS_FAILED = 3212,
        IDSDK_E_SERVER_PROCESS_NOT_READY = 3213,
        IDSDK_E_IPC_REQUEST_TIMEOUT = 3214,
        IDSDK_E_IPC_REQUEST_RETRY_TIMEOUT = 3215,
        IDSDK_E_IPC_REQUEST_FAILED = 3216,
        IDSDK_E_PROXY_CONNECTION_ERROR = 3231,
        IDSDK_E_PROXY_CONNECTION_REFUSED = 3232,
        IDSDK_E_PROXY_CONNECTION_TIMEOUT = 3233,
        IDSDK_E_PLUGIN_MODULE_NOT_FOUND = 3201,
        IDSDK_E_REGISTRY_CORRUPTED = 3202,
        IDSDK_E_IDENTITY_MANAGER_MISSING = 3203,
        IDSDK_E_PLUGIN_PERMISSION_DENIED = 3204,
        IDSDK_E_CLIENT_SIGNATURE_INVALID = 3205,
        IDSDK_E_LOG_SETUP_FAILURE = 3206,
        IDSDK_E_STATUS_LOCALE_FALLBACK = 3300,
        IDSDK_E_UNKNOWN_ERROR_CODE = 3301,
        IDSDK_E_ERROR_HANDLED_INTERNALLY = 3302,
        IDSDK_E_USER_ERROR = 3303,
        IDSDK_E_LOGIN_CANCELLED_BY_ANOTHER_LOGIN = 3310,
        IDSDK_E_MCP_NEED_CONNECT_EXT = 3320,
        IDSDK_E_MCP_TOKEN_IGNORE_CACHE_THROTTLED_EXT = 3321,
        IDSDK_E_MCP_ENABLE_DPOP_IN_PRODUCT_CONFIG_EXT = 3322,
        IDSDK_E_MCP_TOKEN_NOT_DPOP = 3323,
        IDSDK_E_MCP_CONNECTOR_MISMATCHED_EXT = 3324,
        IDSDK_E_MCP_CONNECTION_NOT_FOUND_EXT = 3325,
        IDSDK_E_MCP_CONNECTOR_STATUS_BAD_REQUEST_EXT = 3326,
        IDSDK_E_MCP_CONNECTOR_STATUS_BATCH_TOO_LARGE_EXT = 3327,
        IDSDK_E_MCP_CONNECTOR_STATUS_UNAUTHORIZED_EXT = 3328,
        IDSDK_E_MCP_CONNECTOR_STATUS_FAILED_EXT = 3329,
        IDSDK_E_UNKNOWN_ERROR = 4000
    }

    #endregion

    #region Structs
    /// <summary>
    /// Filled through idsdk_get_error_info together with a locale and an api source. Sequential
    /// layout keeps the five fields in declared order, which must match the native struct;
    /// reordering or inserting a field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct idsdk_error_info
    {
        public idsdk_string title;
        public idsdk_string main_text;
        public idsdk_string content;
        public idsdk_string help_url;
        public idsdk_string help_text;
    }

    /// <summary>
    /// Passed by ref to idsdk_set_lineage_info, yet every field is a raw-pointer idsdk_string, so
    /// each buffer must point at unmanaged or pinned bytes that stay valid for the whole call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct idsdk_lineage_info
    {
        public idsdk_string referrer_id;
        public idsdk_string referrer_name;
        public idsdk_string referrer_session_id;
        public idsdk_string referrer_version;
        public idsdk_string extra_args;
    }

    /// <summary>
    /// Holds only a pointer and an int, which makes it blittable: passed by ref, it is pinned and
    /// handed over directly, so native writes land straight in the managed struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct idsdk_string
    {
        /// <summary>
        /// No encoding travels with the bytes, so the reader picks the encoding and finds where the
        /// text ends.
        /// </summary>
        public byte* buffer;
        public int buffer_size;
    }

    /// <summary>
    /// Input counterpart of idsdk_string, used inside idsdk_proxy_info_input; the marshaler copies
    /// the managed string into a temporary null-terminated ANSI buffer for the duration of the
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct idsdk_string_input
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string buffer;
        /// <summary>
        /// Not derived from buffer; callers set it themselves, and the ANSI byte count can differ
        /// from string.Length once non-ASCII characters appear.
        /// </summary>
        public int buffer_size;
    }

    /// <summary>
    /// Output form of the proxy settings, filled by idsdk_get_proxy_info; port is uint, matching
    /// the uint proxy_port parameters of idsdk_has_proxy_info and idsdk_get_proxy_info.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct idsdk_proxy_info
    {
        public idsdk_string server;
        public idsdk_string user_name;
        public idsdk_string password;
        public uint port;
    }

    /// <summary>
    /// The string fields make this struct non-blittable, so idsdk_set_proxy_info receives a
    /// marshaled copy whose temporary ANSI buffers are freed after the call; native code must not
    /// keep pointers to them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct idsdk_proxy_info_input
    {
        public idsdk_string_input server;
        public idsdk_string_input user_name;
        public idsdk_string_input password;
        public uint port;
    }

    /// <summary>
    /// Filled by idsdk_get_user_info; field order must match the native struct exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct idsdk_user_info
    {
        /// <summary>
        /// I1 makes login_state a single byte; without it a bool field marshals as a 4-byte Win32
        /// BOOL, and user_id and every later field would be read from the wrong offsets.
        /// </summary>
        [MarshalAsAttribute(UnmanagedType.I1)]
        public bool login_state;
        public idsdk_string user_id;
        public idsdk_string user_first_name;
        public idsdk_string user_last_name;
        public idsdk_string user_email;
        public idsdk_string analytics_id;
        public idsdk_string user_name;
        public uint login_expire_day;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct idsdk_versions
    {
        public idsdk_string admin_version;
        public idsdk_string local_version;
    };

    #endregion

    #region Delegates

    // Event callback delegate
    // param0 : event_type
    // param1 : status_code
    public delegate void idsdk_event_callback(idsdk_event_type param0, idsdk_status_code param1, IntPtr clientData);

    #endregion

    /// <summary>
    /// The entry points are internal, so only code in this assembly can call them. The library is
    /// loaded on the first call into any of them: a missing file throws DllNotFoundException and a
    /// missing export throws EntryPointNotFoundException at that call, not at startup.
    /// </summary>
    public static class PInvokeWrapper
    {
	// Initialization and Management APIs
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_init();
	
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_deinit();

        /// <summary>
        /// The I1 return attribute reads a one-byte value instead of the four-byte BOOL that a bool
        /// return uses by default.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        static internal extern bool idsdk_get_boolean(idsdk_api_status key);

	// Product config APIs
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern IntPtr idsdk_create_product_config([In][MarshalAs(UnmanagedType.LPStr)] string client_id, [In][MarshalAs(UnmanagedType.LPStr)] string scope);

        /// <summary>
        /// Takes the handle returned by idsdk_create_product_config above, so that call must come
        /// first. These three setters return void and report no status, and their LPStr strings are
        /// converted to ANSI, where characters outside the current code page may be replaced.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern void idsdk_set_product_line_name(IntPtr config, [In][MarshalAs(UnmanagedType.LPStr)] string product_line_name);

        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern void idsdk_set_product_release_id(IntPtr config, [In][MarshalAs(UnmanagedType.LPStr)] string product_release_id);

        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern void idsdk_set_product_build_id(IntPtr config, [In][MarshalAs(UnmanagedType.LPStr)] string product_build_id);

        /// <summary>
        /// Last step of the product configuration sequence, after the setters have filled the
        /// handle; the server argument uses the same enum as idsdk_set_server.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_set_product_config(idsdk_server server, IntPtr config);

	// Lineage info API
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_set_lineage_info(ref idsdk_lineage_info lineage_info);

	// set and get server configuration
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_set_server(idsdk_server server);

        /// <summary>
        /// Neither this nor idsdk_get_server returns a status code, so the enum value, possibly -1,
        /// is the whole result.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_environment idsdk_get_environment();

        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_server idsdk_get_server();

	// Account APIs
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_login();

        /// <summary>
        /// Unlike idsdk_login above, logout takes one idsdk_logout_flags value.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_logout(idsdk_logout_flags flags);

	// token related APIs
        [DllImport("JalranixIdentitySDK.dll", CharSet = CharSet.Auto)]
        static internal extern idsdk_status_code idsdk_get_token(ref idsdk_string token);

        /// <summary>
        /// Same idsdk_string out-parameter shape as idsdk_get_token above. CharSet.Auto on that
        /// import leaves the struct's marshaling unchanged, since the struct has no string fields;
        /// it can only affect how the entry-point name is looked up.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_get_token_blocking(ref idsdk_string token);

        /// <summary>
        /// The three text inputs are ANSI copies that live only for the call; the token comes back
        /// through out_mcp_token as an idsdk_string.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_mcp_get_token([In][MarshalAs(UnmanagedType.LPStr)] string resource_id, [In][MarshalAs(UnmanagedType.LPStr)] string mcp_scopes, [In][MarshalAs(UnmanagedType.LPStr)] string mcp_client_id, ref idsdk_string out_mcp_token);

        /// <summary>
        /// Takes the access token as a managed string, so bytes read from an idsdk_string must be
        /// decoded before they can be passed here.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_mcp_validate_token([In][MarshalAs(UnmanagedType.LPStr)] string resource_id, [In][MarshalAs(UnmanagedType.LPStr)] string mcp_scopes, [In][MarshalAs(UnmanagedType.LPStr)] string mcp_access_token);

	// Cross-process related APIs
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_set_host(IntPtr handle);

        /// <summary>
        /// idsdk_set_host above takes a pointer-sized IntPtr, so one declaration fits 32- and
        /// 64-bit processes, while process_id is a 4-byte signed int.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_set_process_id(int process_id);

	// User and Session Info APIs
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_get_user_info(ref idsdk_user_info user_info);

        /// <summary>
        /// is_encoded crosses as one byte through I1; the URI comes back in session_uri as an
        /// idsdk_string.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_get_session_uri([In][MarshalAs(UnmanagedType.LPStr)] string destination_uri, [MarshalAs(UnmanagedType.I1)] bool is_encoded, ref idsdk_string session_uri);

	// Event Callbacks APIs
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_add_event_callback(idsdk_event_callback callback, IntPtr clientData);

        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_dispatch_events();

        /// <summary>
        /// idsdk_add_event_callback turns the delegate into a native function pointer that stays
        /// valid only while the delegate object is reachable. Callers must hold it in a field from
        /// add until remove, or a later native call into a collected delegate can crash the
        /// process. Pass the same instance here, because the pointer is created per delegate
        /// object.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_remove_event_callback(idsdk_event_callback callback);

	// Network Proxy APIs
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_has_proxy_info([In][MarshalAs(UnmanagedType.LPStr)] string proxy_server, uint proxy_port);
        
        /// <summary>
        /// proxy_server and proxy_port choose which stored entry is read, the same pair that
        /// idsdk_has_proxy_info takes.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_get_proxy_info(ref idsdk_proxy_info proxy_info, [In][MarshalAs(UnmanagedType.LPStr)] string proxy_server, uint proxy_port);

        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_set_proxy_info(ref idsdk_proxy_info_input proxy_info);
        
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_clear_proxy_info();

	// Misc APIs
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_get_profile_info(ref idsdk_string profile_info);

        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_get_versions(ref idsdk_versions version_info);
        
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_quit_server_process(int timeout_ms);
        
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_refresh_token();
        
        /// <summary>
        /// Same idsdk_string out-parameter pattern as idsdk_get_token.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_get_id_token(ref idsdk_string token);

        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_set_login_mode(idsdk_login_mode login_mode);

	// Error info API
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern idsdk_status_code idsdk_get_error_info(idsdk_status_code error_code, idsdk_locale locale, idsdk_api_source api_source, ref idsdk_error_info error_info);
        
        /// <summary>
        /// The return is declared as IntPtr, which stops the marshaler from freeing the native
        /// memory, as it would with CoTaskMemFree for a string return type; read the name with
        /// Marshal.PtrToStringAnsi or a similar call.
        /// </summary>
        [DllImport("JalranixIdentitySDK.dll")]
        static internal extern IntPtr idsdk_get_status_code_name(idsdk_status_code status_code);
    }
}
