/*
 * Adds an assistant panel to the Dynamo view as a view extension. It picks one of three behaviours
 * from the host process: a working side-bar panel, a disabled placeholder button, or no UI at all.
 * In hosts that own their assistant it also registers dynamo-mcp. Loaded resolves the UI mode and
 * adds a checkable extension menu item, then later a toolbar button in "RightMenu"; both lead to
 * TryOpenAssistantPanel or ClosePanel. Opening puts a NativeHostControl in the side bar and waits
 * for its HWND before attaching a holder window and creating or re-showing the ADP panel inside
 * it, which is then kept sized to the side bar. A PanelTransitionGuard with generation numbers
 * orders opens and closes and lets callbacks from an older open skip their work, while
 * UpdateAssistantUIState recomputes the controls after each change.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.ADPDesktopSDK;
using Dynamo.Extensions;
using Dynamo.PridaTix.Properties;
using Dynamo.Logging;
using Dynamo.Utilities;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;

namespace Dynamo.PridaTix
{
    public class PrivaZo : ViewExtensionBase, IViewExtension
    {
        private const string extensionName = "PridaTix";
        public override string Name => extensionName;

        public override string UniqueId => "d2599b24-88a6-47e6-be0c-25df5702f5a7";

        /// <summary>
        /// Key passed to every AdpSdkManager panel call here and compared in
        /// OnPanelClosedByNativeUI, so all of them address the same single panel.
        /// </summary>
        private const string PanelContext = "dynamo";

        /// <summary>
        /// Replaced by a new instance on every open; the HWND handlers attached in
        /// OpenAssistantPanel belong to that instance only.
        /// </summary>
        internal NativeHostControl dockablePanel;
        private Button _toolbarButton;
        private MenuItem _toolbarMenuItem;
        private Menu _rightMenu;
        private MenuItem _extensionMenuItem;
        /// <summary>
        /// Raised only while UpdateAssistantUIState writes IsChecked, so syncing the check mark in
        /// code does not re-enter TryOpenAssistantPanel or ClosePanel through the Checked/Unchecked
        /// handlers.
        /// </summary>
        private bool _suppressMenuItemCheckedEvents;
        /// <summary>
        /// Set true by SetActive in OpenAssistantPanel and false again in Closed or the
        /// native-close resync; it decides which way ToggleAssistantPanel goes.
        /// </summary>
        private bool _isActive;

        private AssistantUiMode _uiMode = AssistantUiMode.None;
        /// <summary>
        /// Set only after a registration started by this extension completes; Shutdown then
        /// unregisters and returns early.
        /// </summary>
        private bool _registeredHereMcpWithHost;
        /// <summary>
        /// Latched true on a binding failure and never cleared, so every later open is refused and
        /// the tooltip keeps naming the wrapper problem.
        /// </summary>
        private bool _adpWrapperIncompatible;
        private RoutedEventHandler _buttonClickHandler;
        private ViewLoadedParams _viewLoadedParams;

        private DynamoViewModel _dynamoViewModel;
        private PropertyChangedEventHandler _vmPropertyChangedHandler;
        private DynamoLogger _logger;
        /// <summary>
        /// Shared by every open and close path; generation numbers from BeginOpen let callbacks of
        /// a superseded open detect that they are stale.
        /// </summary>
        private readonly PanelTransitionGuard _panelGuard = new PanelTransitionGuard();
        private readonly PanelWindowHost _panelWindowHost = new PanelWindowHost();
        /// <summary>
        /// -1 means nothing has been synced yet, so the next SyncPanelToSidebar resizes even if the
        /// client size looks unchanged.
        /// </summary>
        private int _lastSyncedWidth = -1;
        private int _lastSyncedHeight = -1;
        /// <summary>
        /// Cached so the identical delegate can be removed later; a fresh lambda would not
        /// unsubscribe.
        /// </summary>
        private Action _hostClientSizeChangedHandler;
        private Action<string> _panelReadyHandler;

        /// <summary>
        /// Last logged resize outcome; SyncPanelToSidebar compares against it to avoid logging the
        /// same result on every resize signal.
        /// </summary>
        private string _lastResizeOutcome;
        private Action<string, string> _panelClosedByNativeUIHandler;

        /// <summary>
        /// Detaches every handler this class attached and removes the toolbar item from RightMenu;
        /// panel destruction is left to Shutdown.
        /// </summary>
        public override void Dispose()
        {
            if (_dynamoViewModel != null && _vmPropertyChangedHandler != null)
            {
                _dynamoViewModel.PropertyChanged -= _vmPropertyChangedHandler;
                _vmPropertyChangedHandler = null;
            }
            _dynamoViewModel = null;

            if (_toolbarButton != null && _buttonClickHandler != null)
                _toolbarButton.Click -= _buttonClickHandler;

            if (_rightMenu != null && _toolbarMenuItem != null)
                _rightMenu.Items.Remove(_toolbarMenuItem);

            if (_extensionMenuItem != null)
            {
                _extensionMenuItem.Checked -= MenuItemCheckedHandler;
                _extensionMenuItem.Unchecked -= MenuItemUncheckedHandler;
            }

            _toolbarButton = null;
            _toolbarMenuItem = null;
            _extensionMenuItem = null;

            if (_panelClosedByNativeUIHandler != null)
            {
                AdpSdkManager.Instance.PanelClosedByNativeUI -= _panelClosedByNativeUIHandler;
                _panelClosedByNativeUIHandler = null;
            }

            if (_panelReadyHandler != null)
            {
                AdpSdkManager.Instance.PanelReady -= _panelReadyHandler;
                _panelReadyHandler = null;
            }
        }

        public void Ready(ReadyParams readyParams)
        {
        }

        /// <summary>
        /// When this extension registered dynamo-mcp it unregisters and returns; those hosts
        /// resolve to the placeholder mode, in which no panel is opened.
        /// </summary>
        public override void Shutdown()
        {
            if (_registeredHereMcpWithHost)
            {
                RegistrationUtils.UnregisterDynamoMcp();
                return;
            }

            // PanelShutdownPolicy decides from whether a panel id exists and whether the SDK
            // reports the panel ready; only then are the panel and its holder window destroyed.
            if (PanelShutdownPolicy.ShouldCleanUpPanel(
                    AdpSdkManager.Instance.GetPanelId(PanelContext) != null,
                    AdpSdkManager.Instance.IsPanelReady))
            {
                AdpSdkManager.Instance.DestroyPanel(PanelContext);
                _panelWindowHost.Dispose();
            }
        }

        private async Task RegisterMcpWithHostAssistantAsync()
        {
            // Swallow + log: this runs fire-and-forget, so an exception escaping it would go unobserved.
            try
            {
                // ConfigureAwait(false) lets the flag write and any log below run off the UI
                // thread; the flag is set only when the call returns without throwing.
                await RegistrationUtils.RegisterDynamoMcpAsync(30).ConfigureAwait(false);
                _registeredHereMcpWithHost = true;
            }
            catch (Exception ex)
            {
                LogToDynamoConsole("dynamo-mcp NOT registered: registration threw: " + ex.Message);
            }
        }

        /// <summary>
        /// Tags the message, writes it to the Dynamo logger when one was found, and always raises
        /// MessageLogged, so subscribers still see it when _logger is null.
        /// </summary>
        private void LogToDynamoConsole(string message)
        {
            var tagged = "[AA] " + message;
            _logger?.Log(tagged);
            OnMessageLogged(LogMessage.Info(tagged));
        }

        public override void Startup(ViewStartupParams viewStartupParams)
        {
        }

        public event Action<ILogMessage> MessageLogged;

        internal void OnMessageLogged(ILogMessage msg)
        {
            MessageLogged?.Invoke(msg);
        }

        public override void Loaded(ViewLoadedParams viewLoadedParams)
        {
            _viewLoadedParams = viewLoadedParams;
            // DataContext may not be set yet at this point; the deferred block below tries again.
            _dynamoViewModel = (viewLoadedParams.DynamoWindow as FrameworkElement)?.DataContext as DynamoViewModel;
            _logger = _dynamoViewModel?.Model?.Logger;

            var host = HostProductDetector.Current;
            _uiMode = HostProductPolicy.ResolveUiMode(host);

            // Routes the SDK's own log messages through the same tagged console path.
            AdpSdkManager.Instance.LogAction = msg => LogToDynamoConsole(msg);

            // Registration depends only on the host, not on the UI mode; these hosts resolve to
            // DisabledPlaceholder, so the UI setup below still runs for them.
            if (HostProductPolicy.HasHostOwnedAssistant(host))
            {
                // Host owns the Assistant UI; we only register dynamo-mcp.
                if (RegistrationUtils.RegisteredByHost)
                {
                    LogToDynamoConsole("dynamo-mcp registration skipped: a host add-in owns it for this session.");
                }
                else
                {
                    LogToDynamoConsole(
                        $"registering dynamo-mcp with the host PridaTix in '{host}'; " +
                        "no Dynamo-hosted Assistant panel will be shown.");
                    // Fire-and-forget: the discard drops the task, which is why
                    // RegisterMcpWithHostAssistantAsync catches and logs everything itself.
                    _ = RegisterMcpWithHostAssistantAsync();
                }
            }

            if (_uiMode == AssistantUiMode.None)
            {
                // None covers an unknown host, including one whose detection threw; the reason
                // suffix is added only in that failure case.
                var reason = HostProductDetector.DetectionError == null
                    ? string.Empty
                    : " (host detection failed: " + HostProductDetector.DetectionError + ")";
                OnMessageLogged(LogMessage.Info($"[AA] PridaTix package disabled in host '{host}'; skipping UI setup.{reason}"));
                return;
            }

            if (_uiMode != AssistantUiMode.None)
            {
                // Created for both Panel and DisabledPlaceholder modes; its enabled, checked and
                // tooltip state are all set by UpdateAssistantUIState.
                _extensionMenuItem = new MenuItem
                {
                    Header = Dynamo.PridaTix.Properties.Resources.AssistantMenuItemHeader,
                    IsCheckable = true,
                };
                _extensionMenuItem.Checked += MenuItemCheckedHandler;
                _extensionMenuItem.Unchecked += MenuItemUncheckedHandler;
                // Lets the tooltip explaining why the item is disabled still show while it is
                // disabled.
                ToolTipService.SetShowOnDisabled(_extensionMenuItem, true);
                viewLoadedParams.AddExtensionMenuItem(_extensionMenuItem);

                // Stored in a field so Dispose can unsubscribe the same delegate.
                _panelClosedByNativeUIHandler = OnPanelClosedByNativeUI;
                AdpSdkManager.Instance.PanelClosedByNativeUI += _panelClosedByNativeUIHandler;
            }

            // Queued at Background priority so the window's visual tree, including RightMenu,
            // exists before FindChild walks it.
            viewLoadedParams.DynamoWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                if (_dynamoViewModel == null)
                {
                    _dynamoViewModel = (viewLoadedParams.DynamoWindow as FrameworkElement)
                        ?.DataContext as DynamoViewModel;
                }

                // Panel mode only: re-evaluates the toolbar button's enabled/tooltip state when DynamoViewModel.ShowStartPage flips.
                if (_uiMode == AssistantUiMode.Panel && _dynamoViewModel != null)
                {
                    // Ignores every property except ShowStartPage; when raised off the controls'
                    // thread it marshals the refresh to their dispatcher, otherwise it refreshes
                    // inline.
                    _vmPropertyChangedHandler = (s, e) =>
                    {
                        if (e.PropertyName != nameof(DynamoViewModel.ShowStartPage))
                            return;
                        var disp = (DispatcherObject)_toolbarButton ?? _extensionMenuItem;
                        if (disp != null && !disp.Dispatcher.CheckAccess())
                            disp.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                (Action)(() => UpdateAssistantUIState()));
                        else
                            UpdateAssistantUIState();
                    };
                    _dynamoViewModel.PropertyChanged += _vmPropertyChangedHandler;
                }

                // FindChild searches only realized visual children, so a missing RightMenu just
                // means no toolbar button; the menu item still works.
                _rightMenu = FindChild<Menu>(viewLoadedParams.DynamoWindow, "RightMenu");
                if (_rightMenu == null)
                {
                    LogToDynamoConsole("toolbar button not added: could not find \"RightMenu\" in the Dynamo window's visual tree.");
                }
                else
                {
                    _toolbarButton = CreateAssistantButton();
                    // Wrapping the button in a MenuItem lets it sit in the Menu; the negative top
                    // and right margins shift it up and right.
                    _toolbarMenuItem = new MenuItem { Margin = new Thickness(0, -3, -10, 0) };
                    _toolbarMenuItem.Header = _toolbarButton;
                    // Index 0 places it before the menu's existing items.
                    _rightMenu.Items.Insert(0, _toolbarMenuItem);
                }

                // First refresh that can see the toolbar button, since it did not exist during
                // Loaded's synchronous refresh.
                UpdateAssistantUIState();
            }));

            // Reflect the current IDSDK status held in viewLoadedParams right away,
            // rather than waiting for a user interaction to trigger it.
            UpdateAssistantUIState();
        }

        /// <summary>
        /// Reads the window's horizontal DPI scale, falling back to 1.0 when there is no window or
        /// the read throws, and lets AssistantButtonAppearance choose the asset size for it.
        /// </summary>
        private BitmapImage LoadToolbarIcon()
        {
            double dpiScale = 1.0;
            var window = _viewLoadedParams?.DynamoWindow;
            if (window != null)
            {
                try
                {
                    dpiScale = VisualTreeHelper.GetDpi(window).DpiScaleX;
                }
                catch (Exception ex)
                {
                    // A broken DPI read surfaces as a desktop-dependent (usually undersized) icon; log it so a bad report is traceable.
                    OnMessageLogged(LogMessage.Warning(
                        "[AA] Failed to read display scale; using the 100% toolbar icon: " + ex.Message,
                        WarningLevel.Mild));
                }
            }

            int assetSize = AssistantButtonAppearance.ResolveIconAssetSize(dpiScale);
            try
            {
                return new BitmapImage(new Uri(AssistantButtonAppearance.IconAssetUri(assetSize)));
            }
            catch (Exception ex)
            {
                OnMessageLogged(LogMessage.Warning(
                    "[AA] Failed to load toolbar icon: " + ex.Message,
                    WarningLevel.Mild));
                // A null source leaves the button with an empty image rather than failing button
                // creation.
                return null;
            }
        }

        private Button CreateAssistantButton()
        {
            // The image stays 16x16 device-independent units whatever asset size was loaded, so a
            // larger asset is scaled down, hence HighQuality scaling.
            var icon = new Image
            {
                Source = LoadToolbarIcon(),
                Width = 16,
                Height = 16,
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);

            var button = new Button
            {
                Content = icon,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4),
                Cursor = _uiMode == AssistantUiMode.Panel ? Cursors.Hand : Cursors.Arrow,
            };
            ToolTipService.SetShowOnDisabled(button, true);

            // The custom template replaces the default button chrome with a Border whose
            // background is bound to the button's Background, so only the style's transparent
            // background and hover color show.
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent), Path = new PropertyPath(Control.BackgroundProperty) });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            template.VisualTree = border;

            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            // Only Panel mode gets hover feedback and the Hand cursor, since the placeholder
            // button has no click action.
            if (_uiMode == AssistantUiMode.Panel)
            {
                var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44))));
                style.Triggers.Add(hoverTrigger);
            }
            button.Style = style;

            if (_uiMode == AssistantUiMode.Panel)
            {
                // Kept in a field so Dispose can remove it; placeholder mode never attaches a
                // handler.
                _buttonClickHandler = (s, e) => ToggleAssistantPanel();
                button.Click += _buttonClickHandler;
            }

            return button;
        }

        private void ToggleAssistantPanel()
        {
            if (_isActive)
            {
                ClosePanel();
                return;
            }
            TryOpenAssistantPanel();
        }

        /// <summary>
        /// Checks run in order: already active, wrong mode, guard busy, IDSDK, wrapper; after the
        /// guard is taken each failure calls Abandon so the transition is released.
        /// </summary>
        private void TryOpenAssistantPanel()
        {
            if (_isActive)
                return;
            if (_uiMode != AssistantUiMode.Panel)
            {
                LogToDynamoConsole("Assistant panel not opened: this host does not host an Assistant panel.");
                UpdateAssistantUIState();
                return;
            }
            // Returns silently when another open or close holds the guard.
            if (!_panelGuard.TryBeginTransition())
                return;
            UpdateAssistantUIState();
            // Compared with false so an unknown (null) IDSDK status does not block opening,
            // matching UpdateAssistantUIState.
            if (_viewLoadedParams?.IsIDSDKInitialized == false)
            {
                _panelGuard.Abandon();
                LogToDynamoConsole("Assistant panel not opened: Autodesk Identity (IDSDK) is not initialized.");
                UpdateAssistantUIState();
                return;
            }
            if (_adpWrapperIncompatible)
            {
                _panelGuard.Abandon();
                LogToDynamoConsole("Assistant panel not opened: the loaded ADP SDK wrapper is incompatible with this build.");
                UpdateAssistantUIState();
                return;
            }
            OpenAssistantPanel();
        }

        /// <summary>
        /// Only asks Dynamo to close the side-bar tab; the transition is finished later by Closed
        /// through CompleteClose, not here.
        /// </summary>
        private void ClosePanel()
        {
            if (!_panelGuard.TryBeginTransition())
                return;
            try
            {
                _viewLoadedParams.CloseExtensioninInSideBar(this);
            }
            catch (Exception ex)
            {
                // Release the transition and refresh the UI before rethrowing.
                _panelGuard.Abandon();
                LogToDynamoConsole("Assistant panel close threw: " + ex.Message);
                UpdateAssistantUIState();
                throw;
            }
        }

        private void MenuItemCheckedHandler(object sender, RoutedEventArgs e)
        {
            if (_suppressMenuItemCheckedEvents)
                return;
            TryOpenAssistantPanel();
        }

        private void MenuItemUncheckedHandler(object sender, RoutedEventArgs e)
        {
            // Skips uncheck when not active, so an uncheck that arrives after the panel is already
            // closed does not start a second close.
            if (_suppressMenuItemCheckedEvents || !_isActive)
                return;
            ClosePanel();
        }

        private void OpenAssistantPanel()
        {
            // The generation captured here is checked by each callback below; once a newer open or
            // a close moves the guard on, older callbacks return without acting.
            int myGeneration = _panelGuard.BeginOpen();

            dockablePanel = new NativeHostControl();
            // Detaches the holder window before the host HWND goes away; the next HostHwndCreated
            // attaches it again.
            dockablePanel.Host.HostHwndDestroying += (hostHwnd) =>
            {
                _panelWindowHost.Detach();
            };
            // Per-open flag captured by the closure, so a re-created host HWND reattaches the
            // holder but does not create or show the panel twice.
            bool openedOnce = false;
            dockablePanel.Host.HostHwndCreated += async (hwnd) =>
            {
                if (!_panelGuard.IsOpenCurrent(myGeneration))
                    return;
                // Runs on every host HWND creation, including re-creations, so the holder window
                // always follows the current host.
                _panelWindowHost.EnsureCreated();
                _panelWindowHost.Attach(hwnd);

                if (openedOnce)
                    return; // host HWND re-created after the panel already opened once; nothing more to do.
                openedOnce = true;

                try
                {
                    // Closed only hides the panel, so an existing panel id means it survived an
                    // earlier close and is re-shown instead of re-created.
                    if (AdpSdkManager.Instance.GetPanelId(PanelContext) != null)
                    {
                        AdpSdkManager.Instance.ShowPanel(PanelContext, true);
                    }
                    else
                    {
                        // The await yields, so the generation is checked again before creating a
                        // panel that a close in the meantime no longer wants.
                        await PushMcpServersAsync();
                        if (!_panelGuard.IsOpenCurrent(myGeneration))
                            return;

                        var params_ = new Autodesk.ADPDesktopSDK.JsonValue();
                        // Passes the current theme name so the embedded panel matches Dynamo's
                        // theme.
                        params_["color"] = ThemeManager.Instance.CurrentThemeName;
                        params_["density"] = "high";
                        params_["notitle"] = "true";
                        params_["embedded"] = "true";

                        var url = AdpSdkManager.Instance.GetAssistantURL(params_);
                        // The panel is created as a child of the holder window, which
                        // SyncPanelToSidebar later resizes.
                        AdpSdkManager.Instance.CreateAssistantPanel(PanelContext, params_, _panelWindowHost.HolderHwnd);
                    }

                    OnMessageLogged(LogMessage.Info(
                        $"[AA] Panel ready. PanelId: {AdpSdkManager.Instance.GetPanelId(PanelContext) ?? "null"} LastError: {AdpSdkManager.Instance.LastErrorMessage ?? "none"}"));

                    // Created once and reused across open cycles.
                    _hostClientSizeChangedHandler ??= () => SyncPanelToSidebar("host_resize");
                    // Added on each open to the new dockablePanel's host;
                    // UnsubscribeHostSizeTracking removes it on close.
                    dockablePanel.Host.HostClientSizeChanged += _hostClientSizeChangedHandler;

                    _panelReadyHandler ??= _ =>
                    {
                        _viewLoadedParams.DynamoWindow.Dispatcher.BeginInvoke(
                            (Action)(() => SyncPanelToSidebar("panel_ready")));
                    };
                    // Removing before adding keeps exactly one subscription to the reused delegate
                    // across repeated opens.
                    AdpSdkManager.Instance.PanelReady -= _panelReadyHandler;
                    AdpSdkManager.Instance.PanelReady += _panelReadyHandler;
                    // Sizes the panel at once rather than waiting for the first resize or ready
                    // signal.
                    SyncPanelToSidebar("initial");
                }
                catch (Exception ex) when (AdpWrapperCompatibility.IsBindingFailure(ex))
                {
                    // Latches the incompatibility so later opens are refused; the close is
                    // deferred through the dispatcher so it runs after the finally block below has
                    // completed this open.
                    _adpWrapperIncompatible = true;
                    LogToDynamoConsole(AdpWrapperCompatibility.BuildIncompatibleMessage(
                        AdpWrapperCompatibility.DescribeLoadedWrapper(typeof(ADPDesktopSDKAPI)), ex));
                    _viewLoadedParams.DynamoWindow.Dispatcher.BeginInvoke((Action)(() => this.ClosePanel()));
                }
                finally
                {
                    // Always completes this generation's open, whether creation succeeded, threw a
                    // binding failure, or returned early on a stale generation.
                    _panelGuard.CompleteOpen(myGeneration);
                    UpdateAssistantUIState();
                }
            };

            // The panel is marked active as soon as it is added, before its HWND exists, which is
            // why SyncPanelToSidebar checks for a panel id.
            _viewLoadedParams.AddToExtensionsSideBar(this, dockablePanel);
            SetActive(true);

            // Safety net for the open-never-completes case: if the host never raises HostHwndCreated, nothing else would ever call CompleteOpen, which would leave the transition open forever.
            _viewLoadedParams.DynamoWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                // Runs after pending layout work; by then HostHwndCreated or Closed normally has
                // completed or replaced this generation.
                if (!_panelGuard.TransitionInProgress || !_panelGuard.IsOpenCurrent(myGeneration))
                    return; // HostHwndCreated (or Closed()) already completed this open; nothing to do.
                LogToDynamoConsole("Assistant panel open did not complete (the panel was never added to the side bar); re-enabling the Assistant button and menu item.");
                _panelGuard.CompleteOpen(myGeneration);
                UpdateAssistantUIState();
            }));
        }

        /// <summary>
        /// Returns early when inactive, when the host or panel id is missing, when the client size
        /// cannot be read, or when the size equals the last synced one.
        /// </summary>
        private void SyncPanelToSidebar(string trigger)
        {
            if (!_isActive || dockablePanel?.Host == null)
                return;
            // Nothing to resize until the embedded panel exists.
            if (AdpSdkManager.Instance.GetPanelId(PanelContext) == null)
                return;
            if (!dockablePanel.Host.TryGetClientSize(out var w, out var h))
                return;
            if (w == _lastSyncedWidth && h == _lastSyncedHeight)
                return;
            _lastSyncedWidth = w;
            _lastSyncedHeight = h;

            // Resize the holder window that is the panel's parent.
            int result = _panelWindowHost.SyncSizeTo(w, h);
            // Zero means the holder had no child to resize; clearing the cached size makes the
            // next signal retry. Example: a 400x800 sync returning 0 logs NO-CHILD, and a later
            // host_resize at 400x800 tries again instead of being skipped.
            if (result == 0)
                _lastSyncedWidth = _lastSyncedHeight = -1;
            string outcome = result > 0 ? $"ok({result})" : "NO-CHILD";

            // Log only when the outcome changes, not on every signal.
            if (outcome != _lastResizeOutcome)
            {
                _lastResizeOutcome = outcome;
                LogToDynamoConsole($"Assistant panel resize {outcome}: sidebar client {w}x{h} (trigger: {trigger}).");
            }
        }

        /// <summary>
        /// Also resets the cached size and outcome, so the next open resizes and logs afresh.
        /// </summary>
        private void UnsubscribeHostSizeTracking()
        {
            if (dockablePanel?.Host != null && _hostClientSizeChangedHandler != null)
                dockablePanel.Host.HostClientSizeChanged -= _hostClientSizeChangedHandler;
            _lastSyncedWidth = _lastSyncedHeight = -1;
            _lastResizeOutcome = null;
        }

        private async Task PushMcpServersAsync()
        {
            // Best-effort: a missing or crashing Dynamo server must not abort opening the panel. Logged, not thrown, since the panel still opens usefully without it.
            try
            {
                // Task.Run moves the SDK call onto the thread pool; a non-null result is an error
                // text, logged as info rather than thrown.
                var err = await Task.Run(() => AdpSdkManager.Instance.OnPushMcpServersAsync())
                                    .ConfigureAwait(false);
                if (err != null)
                    OnMessageLogged(LogMessage.Info($"[AA] OnPushMcpServers error: {err}"));
            }
            catch (Exception ex)
            {
                OnMessageLogged(LogMessage.Warning(
                    $"[AA] OnPushMcpServers threw: {ex.Message}",
                    WarningLevel.Mild));
            }
        }

        /// <summary>
        /// Every active-state change goes through here so the controls are refreshed with it.
        /// </summary>
        private void SetActive(bool active)
        {
            _isActive = active;
            UpdateAssistantUIState();
        }

        private void UpdateAssistantUIState()
        {
            // Returns early only when neither control exists, which happens in None mode where
            // neither is created.
            if (_toolbarButton == null && _extensionMenuItem == null)
                return;

            bool isPlaceholderMode = _uiMode == AssistantUiMode.DisabledPlaceholder;
            // An unknown view model counts as workspace shown; in placeholder mode this and
            // isActive are always false.
            bool isWorkspaceShown = !isPlaceholderMode && (_dynamoViewModel == null || !_dynamoViewModel.ShowStartPage);
            bool isActive = !isPlaceholderMode && _isActive;

            // Null means unknown (no IDSDK status was delivered): don't block on it as if it were false.
            bool idsdkReady = _viewLoadedParams?.IsIDSDKInitialized ?? true;

            // If the loaded ADP wrapper is incompatible with this build, the panel can't open at all.
            bool adpWrapperCompatible = !_adpWrapperIncompatible;

            bool enabled = AssistantButtonAppearance.ResolveEnabled(
                isWorkspaceShown,
                isActive,
                idsdkReady,
                adpWrapperCompatible);
            bool isChecked = isActive;

            if (_toolbarButton != null)
            {
                _toolbarButton.IsEnabled = enabled;
                // Tooltip priority: placeholder text, then wrapper incompatibility, then IDSDK
                // unavailable, then the plain enabled or disabled text.
                _toolbarButton.ToolTip = isPlaceholderMode
                    ? ResolveHostOwnedTooltip()
                    : (!adpWrapperCompatible
                        ? Dynamo.PridaTix.Properties.Resources.AssistantButtonAdpIncompatibleTooltip
                        : (!idsdkReady
                            ? Dynamo.PridaTix.Properties.Resources.AssistantButtonIDSDKUnavailableTooltip
                            : (enabled
                                ? Dynamo.PridaTix.Properties.Resources.AssistantButtonTooltip
                                : Dynamo.PridaTix.Properties.Resources.AssistantButtonDisabledTooltip)));

                // Dims the whole button rather than swapping its glyph to a "disabled" variant.
                _toolbarButton.Opacity = AssistantButtonAppearance.ResolveButtonOpacity(isWorkspaceShown, isActive, idsdkReady, adpWrapperCompatible);
            }

            if (_extensionMenuItem != null)
            {
                _extensionMenuItem.IsEnabled = enabled;
                // try/finally ensures an exception from the setter cannot leave the
                // Checked/Unchecked handlers permanently suppressed.
                _suppressMenuItemCheckedEvents = true;
                try { _extensionMenuItem.IsChecked = isChecked; }
                finally { _suppressMenuItemCheckedEvents = false; }
                // Same priority as the button, except an enabled menu item gets no tooltip at all.
                _extensionMenuItem.ToolTip = isPlaceholderMode
                    ? ResolveHostOwnedTooltip()
                    : (!adpWrapperCompatible
                        ? Dynamo.PridaTix.Properties.Resources.AssistantButtonAdpIncompatibleTooltip
                        : (!idsdkReady
                            ? Dynamo.PridaTix.Properties.Resources.AssistantButtonIDSDKUnavailableTooltip
                            : (enabled ? null : Dynamo.PridaTix.Properties.Resources.AssistantButtonDisabledTooltip)));
            }
        }

        /// <summary>
        /// Any host other than HostProduct.Civil3D gets the Revit text; this runs only in
        /// placeholder mode, which ResolveUiMode returns only for those two hosts.
        /// </summary>
        private static string ResolveHostOwnedTooltip()
        {
            return HostProductDetector.Current == HostProduct.Civil3D
                ? Dynamo.PridaTix.Properties.Resources.AssistantButtonHostOwnedTooltipCivil3D
                : Dynamo.PridaTix.Properties.Resources.AssistantButtonHostOwnedTooltipRevit;
        }

        /// <summary>
        /// Hides the panel rather than destroying it, so the next open finds its panel id and only
        /// shows it again.
        /// </summary>
        public override void Closed()
        {
            // Completes any in-flight open that never got as far as its own CompleteOpen call (the HostHwnd-never-created case), so the guard never stays stuck after a close.
            _panelGuard.CompleteClose();
            SetActive(false);
            AdpSdkManager.Instance.ShowPanel(PanelContext, false);
            UnsubscribeHostSizeTracking();
        }

        /// <summary>
        /// The nested resync performs the same teardown as Closed, then detaches the holder window
        /// and removes the side-bar tab, which Dynamo did not close itself.
        /// </summary>
        private void OnPanelClosedByNativeUI(string context, string panelId)
        {
            void resync()
            {
                _panelGuard.CompleteClose();
                _panelWindowHost.Detach();
                UnsubscribeHostSizeTracking();
                SetActive(false);
                // Also remove the side bar tab; guarded because this runs on the Dynamo UI thread.
                try { _viewLoadedParams.CloseExtensioninInSideBar(this); }
                catch (Exception ex)
                {
                    // A swallowed throw here leaves a stray empty layout tab behind; log it so a bad report is traceable.
                    LogToDynamoConsole("Assistant panel native-UI-close tab teardown threw: " + ex.Message);
                }
            }

            // Events for other panel contexts are ignored.
            if (context != PanelContext)
                return;

            // Uses whichever UI object exists to reach the UI dispatcher; when already on that
            // thread the resync runs inline, otherwise it is queued.
            var disp = (DispatcherObject)_toolbarButton ?? (DispatcherObject)_extensionMenuItem ?? _viewLoadedParams?.DynamoWindow;
            if (disp != null && !disp.Dispatcher.CheckAccess())
                disp.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)resync);
            else
                resync();
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first element matching both type
        /// and Name, or null when nothing matches or parent is null.
        /// </summary>
        private static T FindChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed && typed.Name == name) return typed;
                var result = FindChild<T>(child, name);
                if (result != null) return result;
            }
            return null;
        }
    }

    internal static class HostProductDetector
    {
        /// <summary>
        /// Lazy runs Detect once, on the first read of Current, and caches the result for the
        /// process lifetime.
        /// </summary>
        private static readonly Lazy<HostProduct> current = new Lazy<HostProduct>(Detect);

        internal static HostProduct Current => current.Value;

        /// <summary>
        /// Set only when reading the process name threw; otherwise it stays null.
        /// </summary>
        internal static string DetectionError { get; private set; }

        private static HostProduct Detect()
        {
            string processName;
            try
            {
                processName = Process.GetCurrentProcess().ProcessName;
            }
            catch (Exception ex)
            {
                DetectionError = ex.Message;
                return HostProduct.Unknown;
            }
            return ResolveHost(processName);
        }

        /// <summary>
        /// Matched in order by case-insensitive substring and the first hit wins. Example:
        /// "DynamoSandbox" fails "Revit" and matches the second entry, giving Sandbox.
        /// </summary>
        private static readonly (string Fragment, HostProduct Host)[] ProcessMap =
        {
            ("Revit", HostProduct.Revit),
            ("DynamoSandbox", HostProduct.Sandbox),
            ("acad", HostProduct.Civil3D),
        };

        internal static HostProduct ResolveHost(string processName)
        {
            // Null or empty names map to Unknown before any matching.
            if (string.IsNullOrEmpty(processName))
                return HostProduct.Unknown;

            foreach (var (fragment, host) in ProcessMap)
            {
                if (processName.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                    return host;
            }
            return HostProduct.Unknown;
        }
    }

    internal static class HostProductPolicy
    {
        /// <summary>
        /// The two sets share no host, so ResolveUiMode gives Sandbox Panel, Revit and Civil3D
        /// DisabledPlaceholder, and any other host None.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<HostProduct> hostsWithPanel = new System.Collections.Generic.HashSet<HostProduct>
        {
            HostProduct.Sandbox,
        };
        private static readonly System.Collections.Generic.HashSet<HostProduct> hostsWithOwnAssistant = new System.Collections.Generic.HashSet<HostProduct>
        {
            HostProduct.Revit,
            HostProduct.Civil3D,
        };

        internal static bool IsPanelEnabled(HostProduct host)
        {
            return hostsWithPanel.Contains(host);
        }

        internal static bool HasHostOwnedAssistant(HostProduct host)
        {
            return hostsWithOwnAssistant.Contains(host);
        }

        internal static AssistantUiMode ResolveUiMode(HostProduct host)
        {
            if (IsPanelEnabled(host))
                return AssistantUiMode.Panel;
            if (HasHostOwnedAssistant(host))
                return AssistantUiMode.DisabledPlaceholder;
            return AssistantUiMode.None;
        }
    }

    /// <summary>
    /// Side-bar content whose Host is created with the control; OpenAssistantPanel subscribes to
    /// that Host's HWND lifecycle and size events.
    /// </summary>
    public sealed class NativeHostControl : System.Windows.Controls.UserControl
    {
        public NativeHwndHost Host { get; } = new NativeHwndHost();
        public NativeHostControl() => Content = Host;
    }
}
