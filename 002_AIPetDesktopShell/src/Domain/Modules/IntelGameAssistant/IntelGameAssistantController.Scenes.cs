namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// The game assistant's marked-up scenes: details, drafts, deletion, sharing and deployment.
    /// </summary>
    public partial class IntelGameAssistantController
    {
        public Task<object> GetGameSceneOverviewDetailFromDb(long id) => throw new NotImplementedException();

        public Task<(bool success, string error)> BackToDraft(List<long> ids) => throw new NotImplementedException();

        public Task<(bool success, string error)> DeleteGameSceneByDb(long id) => throw new NotImplementedException();

        public Task<(bool success, string error)> ModifyGameSceneDetailInfoByDB(GameSceneDetailInfo detailInfo) => throw new NotImplementedException();

        public IAsyncEnumerable<int> ShareMarkupToCloud(List<long> ids) => throw new NotImplementedException();

        public IAsyncEnumerable<int> Build(List<long>? ids, bool needShare) => throw new NotImplementedException();
    }
}
