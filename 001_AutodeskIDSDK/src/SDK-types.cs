/*
 * Declares the callback signature the native library uses to report events.
 */
namespace Autodesk.IDSDK
{
  public delegate void idsdk_event_callback(idsdk_event_type eventType, idsdk_status_code statusCode, System.IntPtr clientData);
}
