/*
 * Hosts a WebView2 browser inside the Avalonia layout on Windows by creating a child STATIC window
 * under the parent handle and attaching a WebView2 controller to it. ArrangeOverride starts
 * initialization lazily once the arranged size exceeds 10x10. InitAsync then waits for a usable
 * client area, creates the controller, sizes it and navigates to the last requested URL. Size and
 * arrange changes post SyncWebViewSize at Render priority so it reads the window's updated client
 * rect. Teardown closes the controller, clears both flags and destroys the child window.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;

namespace Bygdeinventering_Pro.Controls
{
    /// <summary>
    /// Avalonia-komponent som hanterar ett native WebView2 HWND i panelen.
    /// Använder NativeControlHost för att hosta HWND direkt i Avalonia-layouten.
    /// </summary>
    public class MapPanelHost : NativeControlHost
    {
        /// <summary>
        /// Zero means the child window is not created or already destroyed; initialization, size
        /// sync and teardown all check it.
        /// </summary>
        private nint _hwnd = nint.Zero;
        private CoreWebView2Controller? _controller;
        private CoreWebView2? _webView;
        /// <summary>
        /// Last requested URL. It is used for the first navigation after initialization and as the
        /// browser fallback target.
        /// </summary>
        private string _pendingUrl = "about:blank";
        /// <summary>
        /// Prevents a second InitAsync from starting while one is still awaiting, since every
        /// arrange pass can try to start it.
        /// </summary>
        private bool _initializing;
        private bool _initialized;

        #region Win32

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern nint CreateWindowEx(
            uint exStyle, string cls, string name, uint style,
            int x, int y, int w, int h,
            nint parent, nint menu, nint inst, nint param);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(nint hWnd, out RECT lpRect);

        #endregion

        protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
        {
            // On other platforms the base handle is used and _hwnd stays zero, so InitAsync and
            // SyncWebViewSize return at once.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return base.CreateNativeControlCore(parent);

            // The window starts at 1x1, and the layout resizes it later; ArrangeOverride waits for
            // more than 10x10 before initializing.
            _hwnd = CreateWindowEx(
                0,
                "STATIC", "",
                0x40000000 | 0x10000000 | 0x04000000 | 0x02000000, // WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN
                0, 0, 1, 1,
                parent.Handle,
                nint.Zero, nint.Zero, nint.Zero);

            return new PlatformHandle(_hwnd, "HWND");
        }

        protected override void DestroyNativeControlCore(IPlatformHandle control)
        {
            _controller?.Close();
            _controller = null;
            _webView = null;
            // Clearing both flags lets a recreated native control initialize again.
            _initialized = false;
            _initializing = false;

            if (_hwnd != nint.Zero)
            {
                DestroyWindow(_hwnd);
                _hwnd = nint.Zero;
            }
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            // Vänta tills Avalonia slutfört sin layout innan vi synkar storleken.
            // OnSizeChanged kan triggas före ArrangeOverride (som anropar MoveWindow),
            // vilket gör att GetClientRect ser stale (default 0-storlek).
            Dispatcher.UIThread.Post(SyncWebViewSize, DispatcherPriority.Render);
        }

        public void Navigate(string url)
        {
            _pendingUrl = url;
            if (_initialized && _webView != null)
                _webView.Navigate(url);
        }

        private async Task InitAsync()
        {
            if (_initialized || _initializing) return;
            if (_hwnd == nint.Zero) return;
            // The check after this runs up to 50 times, 50 ms apart (about 2.5 s). After that,
            // setup proceeds even if the area is still small.
            _initializing = true;

            // Vänta tills HWND har känd storlek (undviker att skapa controller med storlek 0x0)
            for (int i = 0; i < 50; i++)
            {
                if (GetClientRect(_hwnd, out var rc) && rc.Right - rc.Left > 10 && rc.Bottom - rc.Top > 10)
                    break;
                await Task.Delay(50);
            }

            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null, null, null);
                _controller = await env.CreateCoreWebView2ControllerAsync(_hwnd);
                _webView = _controller.CoreWebView2;

                _webView.Settings.AreDefaultContextMenusEnabled = false;
                _webView.Settings.AreDevToolsEnabled = false;
                _webView.Settings.IsStatusBarEnabled = false;
                _webView.Settings.IsZoomControlEnabled = false;

                // Set before the first navigation so later Navigate calls go straight to the view
                // instead of only updating _pendingUrl.
                _initialized = true;
                SyncWebViewSize();

                _webView.Navigate(_pendingUrl);
            }
            catch (Exception)
            {
                // Fallback: öppna i standardwebbläsaren om WebView2 ej finns
                if (_pendingUrl != "about:blank")
                {
                    try
                    {
                        // On any setup failure, a real pending URL opens through the shell's
                        // default handler. Errors there are ignored, and _initializing stays true,
                        // so no retry happens until the native control is recreated.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_pendingUrl)
                        {
                            UseShellExecute = true
                        });
                    }
                    catch { }
                }
            }
        }

        private void SyncWebViewSize()
        {
            // It returns early without a controller, when the rect can't be read, or when the size
            // is zero, leaving the previous bounds in place.
            if (_controller == null || _hwnd == nint.Zero) return;
            if (!GetClientRect(_hwnd, out var rc)) return;

            int w = rc.Right - rc.Left;
            int h = rc.Bottom - rc.Top;
            if (w <= 0 || h <= 0) return;

            // Bounds are relative to the child window, so an origin of 0,0 fills its whole client
            // area.
            _controller.Bounds = new System.Drawing.Rectangle(0, 0, w, h);
            _controller.IsVisible = true;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var size = base.ArrangeOverride(finalSize);

            // For example, an 800x600 arrange before setup starts InitAsync without awaiting it.
            // Once setup is done, each arrange posts a resize.
            if (!_initialized && !_initializing && _hwnd != nint.Zero && size.Width > 10 && size.Height > 10)
                _ = InitAsync();
            else if (_initialized)
            {
                // Vänta tills MoveWindow har slutfört storleksändringen
                Dispatcher.UIThread.Post(SyncWebViewSize, DispatcherPriority.Render);
            }

            return size;
        }
    }
}
