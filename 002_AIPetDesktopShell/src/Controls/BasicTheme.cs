namespace AIPetDesktop.Shell.Controls
{
    /// <summary>
    /// The light and dark colours of the native windows.
    /// </summary>
    public static class BasicTheme
    {
        public static void SetBasicTheme(bool isDark) => throw new NotImplementedException();
    }
}
