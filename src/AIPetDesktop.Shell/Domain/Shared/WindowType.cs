namespace AIPetDesktop.Domain.Shared
{
    /// <summary>
    /// The windows of the program. Pages send these values as window ids, so a value once chosen
    /// stays.
    /// </summary>
    public enum WindowType
    {
        /// <summary>Every web window (the "native-notify" pushes).</summary>
        All = -2,
        NONE = 0,
        Chat = 1,
        Pumpkin = 2,
        PumpkinSetting = 3,
        AppStore = 4,
        ActivityCenter = 5,
        /// <summary>The activity center window, read under a second name.</summary>
        ActionCenterWindow = ActivityCenter,
        Multimedia = 6,
        MultimediaNew = 7,
        MultimediaOutput = 8,
        MultiMediaWindow = 9,
        ScreenFlip = 10,
        ZenreViaActivity = 11,
        ZenreViaWindow = 12,
        IndexWindow = 13,
        BubbleButton = 14,
        Performance = 15,
        Notification = 16,
        QQLogin = 17,
        /// <summary>The window that shows the pet's model.</summary>
        Live2D_HOST_WINDOW = 1001,
    }
}
