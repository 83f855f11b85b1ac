using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AIPetDesktop.Domain.Shared
{
    public static class DispatcherTaskExtensions
    {
        /// <summary>
        /// Lets the task run on without blocking the caller (a constructor cannot await it); its
        /// failure is written to the log.
        /// </summary>
        public static async void Await(this Task task)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                AppContext.ServiceProvider?.GetService<ILoggerFactory>()?.CreateLogger(nameof(DispatcherTaskExtensions)).LogError(ex, "后台任务失败");
            }
        }
    }
}
