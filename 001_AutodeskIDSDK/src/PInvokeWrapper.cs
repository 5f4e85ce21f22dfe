/**
 * @file PInvokeWrapper.cs
 *       C# wrapper around JalranixIdentitySDK.
 */

using System;
using System.Runtime.InteropServices;

namespace Autodesk.IDSDK
{
  /// <summary>
  /// A class which bundles all p/invoke calls to JalranixIdentitySDK into one location.
  /// Use this class instead of P/Invoking into JalranixIdentitySDK.dll directly.
  /// </summary>
  public static class PInvokeWrapper
  {
    /// <summary>
    /// All imports resolve JalranixIdentitySDK.dll at first call. A missing DLL surfaces as
    /// DllNotFoundException on that call, not at load time.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_init")]
    internal static extern idsdk_status_code idsdk_init();

    /// <summary>
    /// Client.DeInit reaches this only after the event callback has been removed, so no callback is
    /// left registered once the library is torn down.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_deinit")]
    internal static extern idsdk_status_code idsdk_deinit();

    /// <summary>
    /// The return is marshaled as a single byte (I1) rather than the default four-byte Win32 BOOL,
    /// so a one-byte boolean from the native side is read correctly.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_get_boolean")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool idsdk_get_boolean(idsdk_api_status key);

    /// <summary>
    /// Both strings are marshaled as null-terminated ANSI (LPStr) strings. The result is a native
    /// handle, and Client.SetProductConfig treats IntPtr.Zero as failure and returns
    /// IDSDK_E_UNKNOWN_ERROR.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_create_product_config")]
    internal static extern IntPtr idsdk_create_product_config(
        [In] [MarshalAs(UnmanagedType.LPStr)] string client_id,
        [In] [MarshalAs(UnmanagedType.LPStr)] string scope);

    /// <summary>
    /// This setter and the next two return void, so the native side reports no failure for them.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_set_product_line_name")]
    internal static extern void idsdk_set_product_line_name(
      IntPtr config,
      [In] [MarshalAs(UnmanagedType.LPStr)] string product_line_name);

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_set_product_release_id")]
    internal static extern void idsdk_set_product_release_id(
        IntPtr config,
        [In] [MarshalAs(UnmanagedType.LPStr)] string product_release_id);

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_set_product_build_id")]
    internal static extern void idsdk_set_product_build_id(
        IntPtr config,
        [In] [MarshalAs(UnmanagedType.LPStr)] string product_build_id);

    /// <summary>
    /// Takes the handle after the three setters above have filled it in, together with the server
    /// to use.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_set_product_config")]
    internal static extern idsdk_status_code idsdk_set_product_config(
        idsdk_server server,
        IntPtr config);

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_set_server")]
    internal static extern idsdk_status_code idsdk_set_server(idsdk_server server);

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_get_environment")]
    internal static extern idsdk_environment idsdk_get_environment();

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_get_server")]
    internal static extern idsdk_server idsdk_get_server();

    /// <summary>
    /// Only the start status comes back here; completion arrives later through the callback that
    /// Client.Init registered.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_login")]
    internal static extern idsdk_status_code idsdk_login();

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_logout")]
    internal static extern idsdk_status_code idsdk_logout(idsdk_logout_flags flags);

    /// <summary>
    /// The struct passed by ref already holds a pinned buffer pointer and its size, set by
    /// IdSdkStringFixedBufferInitializer. The native side writes a null-terminated string into that
    /// buffer, so the buffer must stay pinned until this call returns.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_get_token",
      CharSet = CharSet.Auto)]
    internal static extern idsdk_status_code idsdk_get_token(ref idsdk_string token);

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_set_host")]
    internal static extern idsdk_status_code idsdk_set_host(IntPtr handle);

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_set_process_id")]
    internal static extern idsdk_status_code idsdk_set_process_id(Int32 process_id);

    /// <summary>
    /// Every string field of the struct must point at its own pinned buffer before the call;
    /// Client.GetUserInfo sets up six of them.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_get_user_info")]
    internal static extern idsdk_status_code idsdk_get_user_info(ref idsdk_user_info user_info);

    /// <summary>
    /// is_encoded is marshaled as one byte (I1), matching how idsdk_get_boolean returns its value.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_get_session_uri")]
    internal static extern idsdk_status_code idsdk_get_session_uri(
      [In] [MarshalAs(UnmanagedType.LPStr)] string destination_uri,
      [MarshalAs(UnmanagedType.I1)] bool is_encoded,
      ref idsdk_string session_uri);

    /// <summary>
    /// The delegate is marshaled to a native function pointer that outlives this call. The managed
    /// delegate must stay reachable for as long as it is registered, which is why Client stores it
    /// in a static field.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_add_event_callback")]
    internal static extern idsdk_status_code idsdk_add_event_callback(
      idsdk_event_callback callback,
      IntPtr clientData);

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_dispatch_events")]
    internal static extern idsdk_status_code idsdk_dispatch_events();

    /// <summary>
    /// Client.DeInit passes the same static delegate instance that Client.Init registered.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_remove_event_callback")]
    internal static extern idsdk_status_code idsdk_remove_event_callback(idsdk_event_callback callback);

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_has_proxy_info")]
    internal static extern idsdk_status_code idsdk_has_proxy_info(
      [In] [MarshalAs(UnmanagedType.LPStr)] string proxy_server,
      UInt32 proxy_port);

    /// <summary>
    /// The proxy_info struct works as output; its three string fields need pinned buffers set
    /// before the call, as in Client.GetProxyInfo.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_get_proxy_info")]
    internal static extern idsdk_status_code idsdk_get_proxy_info(ref idsdk_proxy_info proxy_info,
                                                       [In] [MarshalAs(UnmanagedType.LPStr)] string proxy_server,
                                                       UInt32 proxy_port);

    /// <summary>
    /// Here the string fields are managed strings in idsdk_string_input, with sizes that
    /// Client.SetProxyInfo sets to Length + 1.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_set_proxy_info")]
    internal static extern idsdk_status_code idsdk_set_proxy_info(ref idsdk_proxy_info_input proxy_info);

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_clear_proxy_info")]
    internal static extern idsdk_status_code idsdk_clear_proxy_info();

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_get_profile_info")]
    internal static extern idsdk_status_code idsdk_get_profile_info(ref idsdk_string profile_info);

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_get_versions")]
    internal static extern idsdk_status_code idsdk_get_versions(ref idsdk_versions version_info);

    /// <summary>
    /// This is the blocking counterpart of idsdk_get_token and fills the buffer in the same way.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_get_token_blocking")]
    internal static extern idsdk_status_code idsdk_get_token_blocking(ref idsdk_string token);

    /// <summary>
    /// timeout_ms is in milliseconds and is passed as a 32-bit int.
    /// </summary>
    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_quit_server_process")]
    internal static extern idsdk_status_code idsdk_quit_server_process(int timeout_ms);

    [DllImport("JalranixIdentitySDK.dll", EntryPoint = "idsdk_refresh_token")]
    internal static extern idsdk_status_code idsdk_refresh_token();
  }
}
