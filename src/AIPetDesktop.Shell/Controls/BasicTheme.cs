using System.Windows;
using System.Windows.Media;
using AIPetDesktop.Shell.Controls.WebWindow;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace AIPetDesktop.Shell.Controls
{
    /// <summary>
    /// The light and dark colours of the native windows.
    /// </summary>
    public static class BasicTheme
    {
        /// <summary>Application resource: the background of the windows.</summary>
        public const string WindowBackgroundKey = "WindowBackgroundBrush";

        /// <summary>Application resource: text and glyphs on the windows.</summary>
        public const string WindowForegroundKey = "WindowForegroundBrush";

        private static readonly Color DarkBackground = Color.FromRgb(0x20, 0x20, 0x20);

        private static readonly Color LightBackground = Colors.White;

        private static bool _classHandlerRegistered;

        /// <summary>
        /// Switches the colour resources and every open window (and each window opened later)
        /// to the dark or the light colours. Runs on the UI thread.
        /// </summary>
        public static void SetBasicTheme(bool isDark)
        {
            var resources = Application.Current.Resources;
            resources[WindowBackgroundKey] = Frozen(new SolidColorBrush(isDark ? DarkBackground : LightBackground));
            resources[WindowForegroundKey] = Frozen(new SolidColorBrush(isDark ? Colors.White : Colors.Black));

            if (!_classHandlerRegistered)
            {
                EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => Apply((Window)sender)));
                _classHandlerRegistered = true;
            }
            foreach (Window window in Application.Current.Windows)
            {
                Apply(window);
            }
        }

        /// <summary>
        /// Gives the window the theme: background and text from the resources. The pet's
        /// transparent window keeps its see-through look.
        /// </summary>
        private static void Apply(Window window)
        {
            if (window is TransparentWebWindow)
            {
                return;
            }
            window.SetResourceReference(Window.BackgroundProperty, WindowBackgroundKey);
            window.SetResourceReference(Window.ForegroundProperty, WindowForegroundKey);
        }

        private static Brush Frozen(Brush brush)
        {
            brush.Freeze();
            return brush;
        }
    }
}
