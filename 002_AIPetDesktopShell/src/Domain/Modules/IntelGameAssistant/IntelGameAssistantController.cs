namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// The game assistant: the processor check and the scene data packages (the scenes are in
    /// IntelGameAssistantController.Scenes.cs).
    /// </summary>
    public partial class IntelGameAssistantController
    {
        public bool IsSupportedIntelUltraCPU => throw new NotImplementedException();



        public Task<object> HandleScenesCloudData() => throw new NotImplementedException();

        public (bool flag, string data) AddDownloadGameList(string gameStorageName) => throw new NotImplementedException();

        public (bool flag, string data) AddUninstallGameList(string gameStorageName) => throw new NotImplementedException();

        public (bool flag, string data) CancelDownloadGameList(string gameStorageName) => throw new NotImplementedException();

    }
}
