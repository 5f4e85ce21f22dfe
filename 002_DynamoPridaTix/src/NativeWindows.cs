using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Dynamo.PridaTix
{
    /// <summary>
    /// The native window the side-bar tab gives the Assistant panel: an HWND child of the host's window,
    /// sized by WPF layout.
    /// </summary>
    public sealed class NativeHwndHost : HwndHost
    {
        public event Action<IntPtr> HostHwndCreated;
        public event Action<IntPtr> HostHwndDestroying;
        public event Action HostClientSizeChanged;

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            var hwnd = NativeMethods.CreateHolder(hwndParent.Handle, NativeMethods.WS_CHILD | NativeMethods.WS_VISIBLE);
            HostHwndCreated?.Invoke(hwnd);
            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            HostHwndDestroying?.Invoke(hwnd.Handle);
            NativeMethods.DestroyWindow(hwnd.Handle);
        }

        // The base class moves the HWND to the new layout box, so the client size is new after it.
        protected override void OnWindowPositionChanged(Rect rcBoundingBox)
        {
            base.OnWindowPositionChanged(rcBoundingBox);
            HostClientSizeChanged?.Invoke();
        }

        /// <summary>The HWND's client size in device pixels; false before the HWND exists.</summary>
        public bool TryGetClientSize(out int width, out int height)
        {
            width = height = 0;
            if (Handle == IntPtr.Zero || !NativeMethods.GetClientRect(Handle, out var rect))
                return false;
            width = rect.Right - rect.Left;
            height = rect.Bottom - rect.Top;
            return true;
        }
    }

    /// <summary>
    /// The window the Assistant panel is created in. It outlives each side-bar tab: it is moved into the
    /// tab's HWND on open and taken out on close, so the hidden panel survives to be shown again.
    /// </summary>
    internal sealed class PanelWindowHost : IDisposable
    {
        public IntPtr HolderHwnd { get; private set; }

        public void EnsureCreated()
        {
            if (HolderHwnd == IntPtr.Zero)
                HolderHwnd = NativeMethods.CreateHolder(IntPtr.Zero, NativeMethods.WS_POPUP);
        }

        public void Attach(IntPtr hostHwnd)
        {
            if (HolderHwnd == IntPtr.Zero)
                return;
            NativeMethods.SetWindowLongPtr(HolderHwnd, NativeMethods.GWL_STYLE, (IntPtr)(NativeMethods.WS_CHILD | NativeMethods.WS_CLIPCHILDREN));
            NativeMethods.SetParent(HolderHwnd, hostHwnd);
            NativeMethods.ShowWindow(HolderHwnd, NativeMethods.SW_SHOW);
        }

        public void Detach()
        {
            if (HolderHwnd == IntPtr.Zero)
                return;
            NativeMethods.ShowWindow(HolderHwnd, NativeMethods.SW_HIDE);
            NativeMethods.SetWindowLongPtr(HolderHwnd, NativeMethods.GWL_STYLE, (IntPtr)(NativeMethods.WS_POPUP | NativeMethods.WS_CLIPCHILDREN));
            NativeMethods.SetParent(HolderHwnd, IntPtr.Zero);
        }

        /// <summary>Sizes the holder and each of its child windows (the panel) to w x h; returns how many children were sized.</summary>
        public int SyncSizeTo(int width, int height)
        {
            if (HolderHwnd == IntPtr.Zero)
                return 0;
            NativeMethods.MoveWindow(HolderHwnd, 0, 0, width, height, true);
            int sized = 0;
            for (var child = NativeMethods.GetWindow(HolderHwnd, NativeMethods.GW_CHILD); child != IntPtr.Zero;
                 child = NativeMethods.GetWindow(child, NativeMethods.GW_HWNDNEXT))
            {
                if (NativeMethods.MoveWindow(child, 0, 0, width, height, true))
                    sized++;
            }
            return sized;
        }

        public void Dispose()
        {
            if (HolderHwnd != IntPtr.Zero)
                NativeMethods.DestroyWindow(HolderHwnd);
            HolderHwnd = IntPtr.Zero;
        }
    }

    internal static class NativeMethods
    {
        internal const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000;
        internal const int WS_POPUP = unchecked((int)0x80000000);
        internal const int GWL_STYLE = -16, SW_HIDE = 0, SW_SHOW = 5, GW_HWNDNEXT = 2, GW_CHILD = 5;

        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT { public int Left, Top, Right, Bottom; }

        // A plain STATIC window serves as a container; it needs no window class of its own.
        internal static IntPtr CreateHolder(IntPtr parent, int style) =>
            CreateWindowEx(0, "STATIC", string.Empty, style | WS_CLIPCHILDREN, 0, 0, 1, 1, parent, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")] internal static extern bool DestroyWindow(IntPtr hwnd);
        [DllImport("user32.dll")] internal static extern IntPtr SetParent(IntPtr child, IntPtr newParent);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] internal static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
        [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr hwnd, int command);
        [DllImport("user32.dll")] internal static extern bool MoveWindow(IntPtr hwnd, int x, int y, int width, int height, bool repaint);
        [DllImport("user32.dll")] internal static extern IntPtr GetWindow(IntPtr hwnd, int command);
        [DllImport("user32.dll")] internal static extern bool GetClientRect(IntPtr hwnd, out RECT rect);
    }
}
