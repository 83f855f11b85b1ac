namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// The game assistant's scenes and scene data packages.
    /// </summary>
    public class IntelGameAssistantController
    {
        public bool IsSupportedIntelUltraCPU => throw new NotImplementedException();

        public Task<object> GetGameSceneOverviewDetailFromDb(long id) => throw new NotImplementedException();

        public Task<(bool success, string error)> BackToDraft(List<long> ids) => throw new NotImplementedException();

        public Task<(bool success, string error)> DeleteGameSceneByDb(long id) => throw new NotImplementedException();

        public Task<(bool success, string error)> ModifyGameSceneDetailInfoByDB(GameSceneDetailInfo detailInfo) => throw new NotImplementedException();

        public Task<object> HandleScenesCloudData() => throw new NotImplementedException();

        public (bool flag, string data) AddDownloadGameList(string gameStorageName) => throw new NotImplementedException();

        public (bool flag, string data) AddUninstallGameList(string gameStorageName) => throw new NotImplementedException();

        public (bool flag, string data) CancelDownloadGameList(string gameStorageName) => throw new NotImplementedException();

        public IAsyncEnumerable<int> ShareMarkupToCloud(List<long> ids) => throw new NotImplementedException();

        public IAsyncEnumerable<int> Build(List<long>? ids, bool needShare) => throw new NotImplementedException();
    }
}
