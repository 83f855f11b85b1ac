namespace AIPetDesktop.Infrastructure.IPC
{
    /// <summary>
    /// Messages to the partner host program's window.
    /// </summary>
    public static class MessageWindow
    {
        public static Task SendRequestAsync(IpcMessage message) => throw new NotImplementedException();
    }

    public class IpcMessage
    {
        public string method { get; set; }
        public string content { get; set; }
    }
}
