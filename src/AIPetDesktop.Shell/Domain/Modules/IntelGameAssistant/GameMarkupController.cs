using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using AIPetDesktop.Domain.Jobs.VisibleApplication;
using AIPetDesktop.Domain.Modules.WebInterop;
using AIPetDesktop.Domain.Shared;
using Microsoft.Extensions.Logging;
using static AIPetDesktop.Infrastructure.Win32.Win32API;

namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// Captures the current game for a scene markup and saves it on confirmation. A capture is
    /// pushed to every web window as the "native-notify" action "markup_preview" with params
    /// image, thumbnail (web addresses), game and time (Unix milliseconds).
    /// </summary>
    public class GameMarkupController
    {
        private const uint PW_CLIENTONLY = 0x1;
        private const uint PW_RENDERFULLCONTENT = 0x2;
        private const int ThumbnailWidth = 320;

        private readonly ILogger<GameMarkupController> logger;
        private readonly VisibleApplicationMonitor visibleApplicationMonitor;
        private readonly IWebInterop webInterop;
        private readonly object captureLock = new object();
        private MarkupCapture? pendingCapture;

        public GameMarkupController(ILogger<GameMarkupController> logger, VisibleApplicationMonitor visibleApplicationMonitor, IWebInterop webInterop)
        {
            this.logger = logger;
            this.visibleApplicationMonitor = visibleApplicationMonitor;
            this.webInterop = webInterop;
        }

        /// <summary>The last capture, until it is cancelled.</summary>
        public MarkupCapture? LastScreenshot { get; private set; }

        /// <summary>
        /// Without a value: captures the current game and pushes the preview (a capture not yet
        /// confirmed is discarded). With true: saves the previewed capture as a draft scene.
        /// With false: discards it. Throws when there is nothing to capture or to save.
        /// </summary>
        public void OnPreviewMarkup(bool? isConfirmed = null)
        {
            if (isConfirmed == null)
            {
                PreviewMarkup();
            }
            else if (isConfirmed == true)
            {
                ConfirmMarkup();
            }
            else
            {
                OnCancelMarkup();
            }
        }

        /// <summary>
        /// Discards the capture waiting for confirmation, with its files.
        /// </summary>
        public void OnCancelMarkup()
        {
            lock (captureLock)
            {
                if (pendingCapture == null)
                {
                    return;
                }
                GameMarkupPathHelper.DeleteImages(pendingCapture.ImagePath, pendingCapture.ThumbnailPath);
                if (LastScreenshot == pendingCapture)
                {
                    LastScreenshot = null;
                }
                pendingCapture = null;
            }
            logger.LogInformation("已取消标注");
        }

        private void PreviewMarkup()
        {
            var game = visibleApplicationMonitor.ForegroundApplication;
            if (game == null || game.WindowHandle == IntPtr.Zero || !IsWindow(game.WindowHandle))
            {
                throw new InvalidOperationException("未找到当前游戏窗口");
            }
            if (IsIconic(game.WindowHandle))
            {
                throw new InvalidOperationException("游戏窗口已最小化");
            }

            var time = DateTimeOffset.Now;
            var fileName = $"markup_{time:yyyyMMddHHmmssfff}";
            var capture = new MarkupCapture
            {
                Game = game.Name ?? "",
                ImagePath = Path.Combine(GameMarkupPathHelper.ImageDirectory, fileName + ".png"),
                ThumbnailPath = Path.Combine(GameMarkupPathHelper.ImageDirectory, fileName + "_thumb.png"),
                Time = time,
            };
            CaptureWindow(game.WindowHandle, capture.ImagePath, capture.ThumbnailPath);

            lock (captureLock)
            {
                if (pendingCapture != null)
                {
                    GameMarkupPathHelper.DeleteImages(pendingCapture.ImagePath, pendingCapture.ThumbnailPath);
                }
                pendingCapture = capture;
                LastScreenshot = capture;
            }
            logger.LogInformation("已截取游戏画面 {0}: {1}", capture.Game, capture.ImagePath);

            var notifyObj = new JsonObject()
            {
                ["action"] = "markup_preview",
                ["params"] = new JsonObject()
                {
                    ["image"] = GameMarkupPathHelper.GetGameMarkupImageWebResource(capture.ImagePath),
                    ["thumbnail"] = GameMarkupPathHelper.GetGameMarkupImageWebResource(capture.ThumbnailPath),
                    ["game"] = capture.Game,
                    ["time"] = capture.Time.ToUnixTimeMilliseconds(),
                }
            };
            webInterop.Notify((int)WindowType.All, "native-notify", notifyObj.ToString());
        }

        private void ConfirmMarkup()
        {
            lock (captureLock)
            {
                if (pendingCapture == null)
                {
                    throw new InvalidOperationException("没有待确认的截图");
                }
                var id = IntelGameAssistantDbRepository.AddScene(pendingCapture.Game, $"{pendingCapture.Game} {pendingCapture.Time:yyyy-MM-dd HH:mm}", "",
                    pendingCapture.ImagePath, pendingCapture.ThumbnailPath);
                logger.LogInformation("已保存标注草稿 {0}", id);
                // The files now belong to the scene; they stay the last screenshot.
                pendingCapture = null;
            }
        }

        /// <summary>
        /// Draws the window's client area into a PNG and a thumbnail of it. PrintWindow asks the
        /// window to draw itself (also when covered); where it refuses, the area is copied from
        /// the screen.
        /// </summary>
        private static void CaptureWindow(IntPtr hwnd, string imagePath, string thumbnailPath)
        {
            if (!GetClientRect(hwnd, out var rect) || rect.Right - rect.Left <= 0 || rect.Bottom - rect.Top <= 0)
            {
                throw new InvalidOperationException("无法获取游戏窗口大小");
            }
            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;

            using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                bool printed;
                var hdc = graphics.GetHdc();
                try
                {
                    printed = PrintWindow(hwnd, hdc, PW_CLIENTONLY | PW_RENDERFULLCONTENT);
                }
                finally
                {
                    graphics.ReleaseHdc(hdc);
                }
                if (!printed)
                {
                    var origin = new POINT();
                    ClientToScreen(hwnd, ref origin);
                    graphics.CopyFromScreen(origin.X, origin.Y, 0, 0, new Size(width, height));
                }
            }
            bitmap.Save(imagePath, ImageFormat.Png);

            var thumbnailHeight = Math.Max(1, height * ThumbnailWidth / width);
            using var thumbnail = new Bitmap(ThumbnailWidth, thumbnailHeight, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(thumbnail))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(bitmap, 0, 0, ThumbnailWidth, thumbnailHeight);
            }
            thumbnail.Save(thumbnailPath, ImageFormat.Png);
        }

        #region Native Methods
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);
        #endregion
    }

    /// <summary>
    /// One capture of a game: its image and thumbnail files.
    /// </summary>
    public class MarkupCapture
    {
        public string Game { get; set; }
        public string ImagePath { get; set; }
        public string ThumbnailPath { get; set; }
        public DateTimeOffset Time { get; set; }
    }
}
