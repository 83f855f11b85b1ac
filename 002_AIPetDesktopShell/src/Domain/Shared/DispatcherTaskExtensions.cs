using System.Windows.Threading;

namespace AIPetDesktop.Domain.Shared
{
    public static class DispatcherTaskExtensions
    {
        /// <summary>
        /// Waits for the task while the current thread's dispatcher keeps pumping, so work the
        /// task posts back to this (UI) thread still runs. Rethrows the task's exception.
        /// </summary>
        public static void Await(this Task task)
        {
            if (!task.IsCompleted)
            {
                var frame = new DispatcherFrame();
                task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
            }
            task.GetAwaiter().GetResult();
        }
    }
}
