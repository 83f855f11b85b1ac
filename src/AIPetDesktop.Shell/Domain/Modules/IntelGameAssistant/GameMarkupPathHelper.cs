using System.IO;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    public static class GameMarkupPathHelper
    {
        /// <summary>The virtual host that the web windows map to <see cref="ImageDirectory"/>.</summary>
        public const string ImageHost = "markup.brinoro";

        /// <summary>The game markup data: the scene database and the captured images.</summary>
        public static string MarkupDirectory => Path.Combine(AppContext.DataPath, "GameMarkup");

        /// <summary>The captures and their thumbnails, created on first use.</summary>
        public static string ImageDirectory => Directory.CreateDirectory(Path.Combine(MarkupDirectory, "images")).FullName;

        public static string DatabasePath => Path.Combine(MarkupDirectory, "markup.db");

        /// <summary>The address under which the pages load a stored markup image.</summary>
        /// <returns>An https address on <see cref="ImageHost"/>, or empty for a path outside the image folder.</returns>
        public static string GetGameMarkupImageWebResource(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            var relative = Path.GetRelativePath(ImageDirectory, path);
            if (relative.StartsWith("..") || Path.IsPathRooted(relative))
            {
                return string.Empty;
            }
            var segments = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Select(Uri.EscapeDataString);
            return $"https://{ImageHost}/{string.Join('/', segments)}";
        }

        /// <summary>Deletes a markup image and its thumbnail, where they exist.</summary>
        public static void DeleteImages(string imagePath, string thumbnailPath)
        {
            foreach (var file in new[] { imagePath, thumbnailPath })
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }
    }
}
