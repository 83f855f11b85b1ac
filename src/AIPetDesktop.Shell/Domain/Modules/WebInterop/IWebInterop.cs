namespace AIPetDesktop.Domain.Modules.WebInterop
{
    /// <summary>
    /// Pushes from the native side to the web pages.
    /// </summary>
    public interface IWebInterop
    {
        /// <summary>Sends data (JSON) as a message of msgType to the window; returns a JSON reply.</summary>
        string Notify(int wndIntType, string msgType, string data);

        /// <summary>Posts the message to the window (or all of them); false when none received it.</summary>
        bool Broadcast(int wndIntType, MessagePayload message);
    }
}
