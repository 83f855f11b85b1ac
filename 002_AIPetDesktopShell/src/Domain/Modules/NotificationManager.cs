using System.Text.Json.Nodes;

namespace AIPetDesktop.Domain.Modules
{
    /// <summary>
    /// The queue of notifications shown one at a time in the notification window.
    /// </summary>
    public class NotificationManager
    {
        public static NotificationManager Instance { get; } = new NotificationManager();

        public Task ProduceNotificationAsync(JsonNode notification, string source) => throw new NotImplementedException();

        public Task OnNotificationWindowReady() => throw new NotImplementedException();

        public void OnNotificationProcessed(string notificationId) => throw new NotImplementedException();

        public Task OnNotificationWindowClosed() => throw new NotImplementedException();

        public object GetQueueStatus() => throw new NotImplementedException();
    }
}
