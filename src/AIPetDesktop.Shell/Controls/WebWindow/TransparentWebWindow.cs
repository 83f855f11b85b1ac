using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Wpf;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Shell.WindowManagement;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;
using static AIPetDesktop.Infrastructure.Win32.Win32API;

namespace AIPetDesktop.Shell.Controls.WebWindow
{
    /// <summary>
    /// The pet's transparent, borderless, topmost web window. The glass frame spread over the
    /// whole window lets the page's transparent pixels show the desktop.
    /// </summary>
    public class TransparentWebWindow : WebWindowBase
    {
        /// <summary>Pixels of the page's image with less alpha than this let clicks through.</summary>
        private const byte HitTestAlphaThreshold = 16;

        /// <summary>Rectangles per ExtCreateRegion call; the parts are joined with CombineRgn.</summary>
        private const int RegionRectsPerPart = 2000;

        private const int RGN_OR = 2;

        private readonly WebView2 _webView = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.Transparent };

        /// <summary>The alpha of the page's last image, one byte per pixel, row by row; null until the page sends one.</summary>
        private byte[]? _hitTestAlpha;
        private int _hitTestWidth;
        private int _hitTestHeight;

        public TransparentWebWindow(WindowType windowType) : base(windowType, AppContext.ServiceProvider.GetService<ILogger<TransparentWebWindow>>())
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Background = System.Windows.Media.Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            WindowChrome.SetWindowChrome(this, new WindowChrome { GlassFrameThickness = new Thickness(-1), CaptionHeight = 0, ResizeBorderThickness = new Thickness(0) });
            Content = _webView;
            WebView.CoreWebView2InitializationCompleted += OnWebViewCoreWebView2InitializationCompleted;
            WebView.NavigationCompleted += OnNavigationCompleted;
            InitWebviewAsync().Await();
            // The pet window takes the size and place of its mode (desktop pet or suspended ball)
            // when it is first shown, after the window config has set its default size.
            if (windowType == WindowType.Live2D_HOST_WINDOW)
            {
                Loaded += (_, _) => AppContext.ServiceProvider.GetRequiredService<PetWindowManager>().ApplyCurrentMode(this);
            }
            // The click-through region follows the window's size: the last image is scaled again.
            SizeChanged += (_, _) => ApplyHitTestRegion();
        }

        public override WebView2 WebView => _webView;

        /// <summary>
        /// Moves the window back inside the working area of its screen when it is partly outside.
        /// A hidden window is only moved when forced; a minimised or maximised one never.
        /// </summary>
        public void TriggerBoundaryCheck(string reason, bool force)
        {
            Dispatcher.Invoke(() =>
            {
                if ((!force && !IsVisible) || WindowState != WindowState.Normal)
                {
                    return;
                }
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero || double.IsNaN(Left) || double.IsNaN(Top))
                {
                    return;
                }
                var area = this.GetWorkingAreaInDips();
                // Width/Height are read rather than ActualWidth/ActualHeight, which only follow
                // after the next layout pass, so a check right after a resize sees the new size.
                var width = double.IsNaN(Width) ? ActualWidth : Width;
                var height = double.IsNaN(Height) ? ActualHeight : Height;
                // A window larger than the working area keeps its left and top edges inside.
                var left = Math.Max(area.Left, Math.Min(Left, area.Right - width));
                var top = Math.Max(area.Top, Math.Min(Top, area.Bottom - height));
                if (left == Left && top == Top)
                {
                    return;
                }
                Logger?.LogInformation("边界检测({0}): 窗口移回工作区 ({1},{2}) -> ({3},{4})", reason, Left, Top, left, top);
                Left = left;
                Top = top;
            });
        }

        /// <summary>
        /// Takes the image the page draws (PNG or another format WPF decodes) and lets clicks
        /// through the window where the image is transparent; the image is stretched over the
        /// whole window. Call on the UI thread.
        /// </summary>
        public void UpdateHitTestRegion(byte[] image)
        {
            using var stream = new MemoryStream(image);
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            int width = bgra.PixelWidth;
            int height = bgra.PixelHeight;
            var pixels = new byte[width * height * 4];
            bgra.CopyPixels(pixels, width * 4, 0);
            var alpha = new byte[width * height];
            for (int i = 0; i < alpha.Length; i++)
            {
                alpha[i] = pixels[i * 4 + 3];
            }
            _hitTestAlpha = alpha;
            _hitTestWidth = width;
            _hitTestHeight = height;
            ApplyHitTestRegion();
        }

        /// <summary>
        /// Sets the window region to the opaque runs of the last image, each image row scaled to
        /// the window's size in physical pixels. Outside the region Windows neither draws the
        /// window nor sends it the mouse, so clicks reach what lies below.
        /// </summary>
        private void ApplyHitTestRegion()
        {
            if (_hitTestAlpha == null || _hitTestWidth == 0 || _hitTestHeight == 0)
            {
                return;
            }
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out var bounds))
            {
                return;
            }
            int windowWidth = bounds.Right - bounds.Left;
            int windowHeight = bounds.Bottom - bounds.Top;
            if (windowWidth <= 0 || windowHeight <= 0)
            {
                return;
            }
            var scaleX = (double)windowWidth / _hitTestWidth;
            var scaleY = (double)windowHeight / _hitTestHeight;
            var rects = new List<RECT>();
            for (int y = 0; y < _hitTestHeight; y++)
            {
                var top = (int)Math.Floor(y * scaleY);
                var bottom = (int)Math.Ceiling((y + 1) * scaleY);
                var row = y * _hitTestWidth;
                int x = 0;
                while (x < _hitTestWidth)
                {
                    while (x < _hitTestWidth && _hitTestAlpha[row + x] < HitTestAlphaThreshold)
                    {
                        x++;
                    }
                    var start = x;
                    while (x < _hitTestWidth && _hitTestAlpha[row + x] >= HitTestAlphaThreshold)
                    {
                        x++;
                    }
                    if (x > start)
                    {
                        rects.Add(new RECT { Left = (int)Math.Floor(start * scaleX), Top = top, Right = (int)Math.Ceiling(x * scaleX), Bottom = bottom });
                    }
                }
            }

            var region = CreateRectRgn(0, 0, 0, 0);
            for (int i = 0; i < rects.Count; i += RegionRectsPerPart)
            {
                var part = CreateRegion(rects.Skip(i).Take(RegionRectsPerPart).ToList());
                CombineRgn(region, region, part, RGN_OR);
                DeleteObject(part);
            }
            // On success the window owns the region; otherwise it is freed here.
            if (SetWindowRgn(hwnd, region, true) == 0)
            {
                DeleteObject(region);
                Logger?.LogWarning("设置窗口点击穿透区域失败 {0}", WindowType);
            }
        }

        /// <summary>
        /// A region of the rectangles through an RGNDATA block: the header (size, type, count,
        /// bytes of rectangles, bounding rectangle), then the rectangles.
        /// </summary>
        private static IntPtr CreateRegion(List<RECT> rects)
        {
            var data = new int[8 + rects.Count * 4];
            data[0] = 32;
            data[1] = 1; // RDH_RECTANGLES
            data[2] = rects.Count;
            data[3] = rects.Count * 16;
            data[4] = rects.Min(r => r.Left);
            data[5] = rects.Min(r => r.Top);
            data[6] = rects.Max(r => r.Right);
            data[7] = rects.Max(r => r.Bottom);
            for (int i = 0; i < rects.Count; i++)
            {
                data[8 + i * 4] = rects[i].Left;
                data[9 + i * 4] = rects[i].Top;
                data[10 + i * 4] = rects[i].Right;
                data[11 + i * 4] = rects[i].Bottom;
            }
            return ExtCreateRegion(IntPtr.Zero, (uint)(data.Length * sizeof(int)), data);
        }

        [DllImport("user32.dll")]
        private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);

        [DllImport("gdi32.dll")]
        private static extern IntPtr ExtCreateRegion(IntPtr lpXform, uint nCount, int[] lpRgnData);

        [DllImport("gdi32.dll")]
        private static extern int CombineRgn(IntPtr hrgnDest, IntPtr hrgnSrc1, IntPtr hrgnSrc2, int fnCombineMode);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
    }
}
