namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// Downloads, installs, switches and removes the Intel AI SDK.
    /// </summary>
    public class IntelSdkManager
    {
        public Task<(int sdkStatus, long sdkDirectorySize, string downloadVersion, bool installFinished)> CheckSdkStatus(CancellationToken ctk) => throw new NotImplementedException();

        public Task DownloadSdk(Action<double> progress) => throw new NotImplementedException();

        public void CancelSdkDownloading() => throw new NotImplementedException();

        public Task<bool> ToggleIntelEnabledState(bool enabled) => throw new NotImplementedException();

        public Task DeleteSdkAndData() => throw new NotImplementedException();
    }
}
