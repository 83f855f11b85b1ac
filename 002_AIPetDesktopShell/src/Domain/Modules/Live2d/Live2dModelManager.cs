namespace AIPetDesktop.Domain.Modules.Live2d
{
    /// <summary>
    /// Fetches and unpacks the pet's Live2D models.
    /// </summary>
    public class Live2dModelManager
    {
        public Task<(bool IsSuccess, string modelPath, string invalidation)> ChangeModel(string url, string md5) => throw new NotImplementedException();
    }
}
