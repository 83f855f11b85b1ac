using System.IO;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// Downloads, installs, switches and removes the Intel AI SDK.
    /// </summary>
    public class IntelSdkManager
    {
        /// <summary>Where the SDK (the Intel AI runtime) is installed.</summary>
        public static string SdkDirectory => Path.Combine(AppContext.DataPath, "IntelSdk");

        /// <summary>The runtime's scene folder: deployed scenes are handed to the runtime here.</summary>
        public static string SceneDirectory => Path.Combine(SdkDirectory, "scenes");

        public Task<(int sdkStatus, long sdkDirectorySize, string downloadVersion, bool installFinished)> CheckSdkStatus(CancellationToken ctk) => throw new NotImplementedException();

        public Task DownloadSdk(Action<double> progress) => throw new NotImplementedException();

        public void CancelSdkDownloading() => throw new NotImplementedException();

        public Task<bool> ToggleIntelEnabledState(bool enabled) => throw new NotImplementedException();

        public Task DeleteSdkAndData() => throw new NotImplementedException();
    }
}
