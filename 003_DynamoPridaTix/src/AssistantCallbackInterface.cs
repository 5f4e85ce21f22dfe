/*
 * Answers the messages the assistant SDK sends from the panel UI into this process. Theme, locale
 * and group-info requests get JSON results, panel-ready messages mark the manager ready and raise
 * its event, and the panel's own close action destroys the SDK panel and removes its context
 * mapping. Each handler fills outResult and returns an error code. The callback reaches the
 * manager through its singleton Instance, so it reads and edits the same panel id dictionary that
 * CreateAssistantPanel and DestroyPanel use.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.ADPDesktopSDK;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;

namespace Dynamo.PridaTix
{
    public partial class AdpSdkManager
    {

        /// <summary>
        /// The manager passes one instance of this class to ADPDesktopSDKAPI.CallbackRegister, and
        /// the SDK then calls HandleMessageFromUI once for each UI message.
        /// </summary>
        public class AssistantCallbackInterface : CallbackInterface
        {
            /// <summary>
            /// Resolved through the singleton on every access, so all handlers act on the one
            /// manager that owns the panel ids.
            /// </summary>
            private AdpSdkManager _manager => AdpSdkManager.Instance;
            public override int HandleMessageFromUI(string panelId, string message, JsonValue args, out JsonValue outResult)
            {
                outResult = new JsonValue();
                // Any message not matched below returns 2 with an empty outResult.
                int errorCode = 2;

                if ("theme" == message)
                {
                    string color = ThemeManager.Instance.CurrentThemeName;
                    // Density is fixed; only the colour follows ThemeManager's current theme name.
                    string density = "high";
                    outResult["color"] = color;
                    outResult["density"] = density;
                    errorCode = Constant.T_OK;
                }
                else if ("locale" == message)
                {
                    // The result is the bare UI culture name, for example "en-US", replacing the
                    // empty object.
                    errorCode = getLocale(out var locale);
                    outResult = (JsonValue)locale;
                }
                else if ("groupinfo" == message)
                {
                    // Null lookups become empty strings, so the reply carries all four fields as
                    // strings.
                    var userHubId = args.GetObjectForKey<string>("userHubId") ?? string.Empty;
                    var userHubUrn = args.GetObjectForKey<string>("userHubUrn") ?? string.Empty;
                    var projectId = args.GetObjectForKey<string>("projectId") ?? string.Empty;
                    var projectUrn = args.GetObjectForKey<string>("projectUrn") ?? string.Empty;
                    errorCode = Constant.T_OK;
                    outResult["status"] = "received";
                    outResult["userHubId"] = userHubId;
                    outResult["userHubUrn"] = userHubUrn;
                    outResult["projectId"] = projectId;
                    outResult["projectUrn"] = projectUrn;
                }
                else if ("mcpServers" == message)
                {
                    // Acknowledged with an empty result, so nothing is added to the server list
                    // here.
                    errorCode = Constant.T_OK;
                    // Dynamo's own mcpServers entry is added separately by the retry controller.
                }
                else if ("panelReady" == message || "assistantReady" == message)
                {
                    // OnPanelReady logs and swallows subscriber exceptions, so this OK reply still
                    // reaches the SDK even if a handler throws.
                    errorCode = Constant.T_OK;
                    outResult["status"] = "received";
                    // Notify subscribers from the IPC callback that the panel is ready.
                    _manager.OnPanelReady(message, panelId);
                }
                else if ("mcpExecute" == message)
                {
                    // In-process MCP calls are not served by this callback; answer with a
                    // JSON-RPC method-not-found error.
                    errorCode = 3;
                    var error = new JsonValue();
                    error["code"] = -32601;
                    error["message"] = "No in-process MCP server is served by this callback";
                    outResult["error"] = error;
                }
                else if ("PanelGetProductWindowPosition" == message)
                {
                    errorCode = panelGetProductWindowPosition(args, out outResult);
                }
                else if ("webcontaineruseraction" == message)
                {
                    errorCode = webContainerUserAction(panelId, args, out outResult);
                }
                return errorCode;
            }
            private int webContainerUserAction(string panelId, JsonValue args, out JsonValue outResult)
            {
                outResult = new JsonValue();
                int errorCode = Constant.T_OK;
                // The whole args value is compared as a string, so only an exact "ADP_close"
                // triggers cleanup; any other action returns OK with an empty result.
                var action = args.ToString();
                // Handles the panel's own close button. The native UI already dismissed
                // the panel, so the SDK only needs cleanup, not another hide/show cycle.
                if (action == "ADP_close")
                {
                   var cArg=new JsonValue();
                    cArg["panelId"] = panelId;
                   errorCode = ADP_close(cArg, out outResult);
                }
                return errorCode;
            }

            public int getLocale(out string locale)
            {
                locale = System.Globalization.CultureInfo.CurrentUICulture.Name;
                return Constant.T_OK;
            }
            private int ADP_close(JsonValue args, out JsonValue outResult)
            {
                outResult = new JsonValue();
                // The panel id comes from the entry built in webContainerUserAction, which is the
                // id the SDK reported for this callback.
                string closedPanelId = args["panelId"].ToString();
                int errorId = ADPDesktopSDKAPI.PanelDestroy(closedPanelId);
                // The mapping changes and the event fires only after a successful destroy; on
                // failure the entry stays, so DestroyPanel can still find it, and the SDK error
                // code is returned.
                if (errorId == Constant.T_OK)
                {
                    // Identify our context from the SDK panel id before dropping the
                    // mapping, then tell the consumer its panel is gone.
                    string context = _manager._panelIds.FirstOrDefault(kvp => kvp.Value == closedPanelId).Key;
                    // Context is null when the id is no longer mapped, for example after
                    // DestroyPanel already removed it. In that case no event is raised.
                    if (context != null)
                    {
                        _manager._panelIds.Remove(context);
                        _manager.OnPanelClosedByNativeUI(context, closedPanelId);
                    }
                }
                return errorId;
            }
            int panelGetProductWindowPosition(JsonValue args, out JsonValue outResult)
            {
                outResult = new JsonValue();
                var currentProcess = Process.GetCurrentProcess();
                var hWnd = currentProcess.MainWindowHandle;
                var locationResult = IntPtr.Zero;
                return Constant.T_OK;
            }
        }
    }
}
