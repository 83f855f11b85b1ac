namespace AIPetDesktop.Domain.Jobs.AppScreenShare
{
    /// <summary>
    /// Which applications may be shared with the pet, per executable path.
    /// </summary>
    public class AppScreenSharePermissionManager
    {
        public Task<List<AppSharePermissionClass>> GetAllAppSharePermission() => throw new NotImplementedException();

        public void SetAppSharePermission(string path, bool permission) => throw new NotImplementedException();

        public bool SetAllAppSharePermission(bool permission) => throw new NotImplementedException();

        public class AppSharePermissionClass
        {
        }
    }
}
