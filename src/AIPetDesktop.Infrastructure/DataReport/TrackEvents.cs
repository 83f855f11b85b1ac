namespace AIPetDesktop.Infrastructure.DataReport
{
    public static class TrackEvents
    {
        /// <summary>
        /// The event reported when a storage call finally fails, one per caller: "UploadAsync"
        /// gives "TosUploadAsyncFailed", "Download" gives "TosDownloadFailed".
        /// </summary>
        public static string GetTosEvent(string callerFuncName)
        {
            return $"Tos{callerFuncName}Failed";
        }
    }
}
