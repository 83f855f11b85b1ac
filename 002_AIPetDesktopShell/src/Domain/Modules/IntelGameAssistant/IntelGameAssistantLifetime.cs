namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// Starts and watches the Intel AI runtime.
    /// </summary>
    public class IntelGameAssistantLifetime
    {
        public Task? StartTsk { get; private set; }

        public IntelSdkErrorStatus CheckSdkStatus() => throw new NotImplementedException();

        public Task Start() => throw new NotImplementedException();
    }
}
