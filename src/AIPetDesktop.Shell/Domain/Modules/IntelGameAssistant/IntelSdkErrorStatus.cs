using AIPetDesktop.Infrastructure.Attributes;

namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// The state of the Intel AI runtime. Each state is known by two names, as the share and the
    /// deploy handlers read it.
    /// </summary>
    public enum IntelSdkErrorStatus
    {
        [ErrorMessage("Intel AI SDK 已就绪")]
        Ready = 0,

        [ErrorMessage("Intel AI SDK 已就绪")]
        Success = Ready,

        [ErrorMessage("Intel AI SDK 已安装但未运行")]
        NotRuntimePath = 1,

        [ErrorMessage("Intel AI SDK 已安装但未运行")]
        InstalledButNotRunning = NotRuntimePath,

        [ErrorMessage("Intel AI SDK 正在启动，请稍后再试")]
        InitAppidFail = 2,

        [ErrorMessage("Intel AI SDK 正在启动，请稍后再试")]
        IntelSdkStarting = InitAppidFail,

        [ErrorMessage("Intel AI SDK 未安装，请先安装")]
        NotInstalled = 3,
    }
}
