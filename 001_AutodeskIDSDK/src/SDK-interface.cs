namespace Autodesk.IDSDK
{
  /// <summary>
  /// Values are sent to the native side unchanged, so they must stay in step with the native enum.
  /// </summary>
  public enum idsdk_api_status
  {
    /// <summary>
    ///  Returned by Client.GetBoolean() when the sdk::init() has been called successfully.
    /// </summary>
    IDSDK_IS_INIT = 1,
    /// <summary>
    /// Returned by Client.GetBoolean() when the login procedure has completed successfully.
    /// </summary>
    IDSDK_IS_LOGGEDIN = 2,

    /// <summary>
    /// Returned by Client.GetBoolean() when the login state is valid.
    /// </summary>
    IDSDK_IS_LOGIN_VALID = 3,

    /// <summary>
    /// Returned by Client.GetBoolean() when the token has expired.
    ///
    /// After the token expires, the client needs to call Client.Login() to refresh
    /// the token. A new token is available once the login procedure has
    /// completed successully.
    /// </summary>
    IDSDK_IS_TOKEN_EXPIRED = 4,
  }

  public enum idsdk_environment
  {
    /// <summary>
    /// No environment has been set yet.
    /// </summary>
    IDSDK_NO_ENVIRONMENT = -1,

    /// <summary>
    /// Commercial environment.
    ///
    /// Set by default.
    /// </summary>
    IDSDK_COMMERCIAL = 0,

    /// <summary>
    /// Federal environment.
    /// IDSDK_FEDERAL_US
    /// </summary>
    IDSDK_FEDERAL_US = 1
  };

  public enum idsdk_server
  {
    /// <summary>
    /// No server has been set yet.
    /// </summary>
    IDSDK_NO_SERVER = -1,

    /// <summary>
    /// Set the login url to be on the production server.
    ///
    /// This should be the default been set.
    /// </summary>
    IDSDK_PRODUCTION_SERVER = 0,

    /// <summary>
    /// Set the login url to be on the staging server.
    /// </summary>
    IDSDK_STAGING_SERVER = 1,

    /// <summary>
    /// Set the login url to be on the development server.
    /// </summary>
    IDSDK_DEVELOPMENT_SERVER = 2
  };


  /// <summary>
  /// No explicit values, so the members are numbered 0 to 5 in declaration order. Reordering them
  /// would break the match with the native event codes.
  /// </summary>
  public enum idsdk_event_type
  {
    /// <summary>
    /// Occurs when the login procedure completes.
    /// </summary>
    /// <remarks>
    /// This event also occurs after Client.RefreshToken is called.
    /// </remarks>
    IDSDK_EVENT_LOGIN_COMPLETE,

    /// <summary>
    ///  Occurs when the logout procedure completes.
    /// </summary>
    IDSDK_EVENT_LOGOUT_COMPLETE,

    /// <summary>
    ///  Occurs when the token is refreshed.
    /// </summary>
    IDSDK_EVENT_TOKEN_REFRESHED,
    /// <summary>
    /// Occurs when the server is changed.
    /// </summary>
    IDSDK_EVENT_SERVER_CHANGED,
    /// <summary>
    /// Occurs when the token is available.
    /// </summary>
    IDSDK_EVENT_TOKEN_AVAILABLE,

    /// <summary>
    /// Occurs when the logging out procedure begins.
    /// </summary>
    IDSDK_EVENT_LOGGING_OUT
  };

  /// <summary>
  /// Single high bits, so the two modes can be combined bitwise into one flags value.
  /// </summary>
  public enum idsdk_logout_flags
  {
    /// <summary>
    /// Logs out without showing the browser.
    /// </summary>
    IDSDK_LOGOUT_MODE_SILENT = 0x10000000,

    /// <summary>
    /// Logs out through the browser.
    /// </summary>
    IDSDK_LOGOUT_MODE_BROWSER = 0x20000000
  };

  /// <summary>
  /// Field order defines the native struct layout and must match it. Use of the default sequential
  /// layout is assumed.
  /// </summary>
  public struct idsdk_proxy_info
  {
    public idsdk_string server;
    public idsdk_string user_name;
    public idsdk_string password;
    public uint port;
  };

  public struct idsdk_proxy_info_input
  {
    public idsdk_string_input server;
    public idsdk_string_input user_name;
    public idsdk_string_input password;
    public uint port;
  };
}
