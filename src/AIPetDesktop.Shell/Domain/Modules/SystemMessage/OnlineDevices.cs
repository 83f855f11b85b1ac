namespace AIPetDesktop.Domain.Modules.SystemMessage
{
    /// <summary>
    /// The backend's system message that lists the devices the account is signed in on.
    /// </summary>
    public class OnlineDevices
    {
        public OnlineDevicesPayload payload { get; set; }
    }

    public class OnlineDevicesPayload
    {
        public OnlinePlatformDevices OnlinePlatformDevices { get; set; }
    }

    /// <summary>Device identifiers per platform.</summary>
    public class OnlinePlatformDevices
    {
        public List<string> Windows { get; set; }
    }
}
