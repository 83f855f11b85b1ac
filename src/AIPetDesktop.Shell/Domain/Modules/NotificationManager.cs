using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using AIPetDesktop.Domain.Modules.WebInterop;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Shell.WindowManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Domain.Modules
{
    /// <summary>
    /// The queue of notifications shown one at a time in the notification window. A notification
    /// leaves the queue only when the page reports it processed; the one on show when the window
    /// closes goes back to the front of the queue.
    /// </summary>
    public class NotificationManager
    {
        public static NotificationManager Instance { get; } = new NotificationManager();

        private readonly object _sync = new object();
        private readonly LinkedList<QueuedNotification> _waiting = new LinkedList<QueuedNotification>();
        private QueuedNotification? _current;
        private Window? _window;
        private bool _windowOpening;
        private bool _windowReady;

        /// <summary>
        /// Queues the notification (keeping its "id", or writing a new one into it) and opens the
        /// notification window when it is not open; an open, ready window that shows nothing gets
        /// it at once.
        /// </summary>
        public async Task ProduceNotificationAsync(JsonNode notification, string source)
        {
            if (notification is not JsonObject notificationObject)
            {
                throw new ArgumentException("通知数据必须是对象");
            }
            var id = GetId(notificationObject);
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                notificationObject["id"] = id;
            }
            var item = new QueuedNotification(id, notificationObject.DeepClone(), source, DateTime.Now);

            QueuedNotification? next;
            bool openWindow;
            lock (_sync)
            {
                _waiting.AddLast(item);
                openWindow = !_windowOpening && WindowManager.Instance.GetActiveWindow(WindowType.Notification) == null;
                if (openWindow)
                {
                    _windowOpening = true;
                    _windowReady = false;
                }
                next = TakeNextLocked();
            }
            if (next != null)
            {
                Send(next);
            }
            if (openWindow)
            {
                await OpenWindowAsync();
            }
        }

        /// <summary>
        /// The page is ready: sends it the notification on show (the page was reloaded) or else the
        /// first waiting one.
        /// </summary>
        public Task OnNotificationWindowReady()
        {
            QueuedNotification? next;
            lock (_sync)
            {
                _windowReady = true;
                next = _current ?? TakeNextLocked();
            }
            if (next != null)
            {
                Send(next);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The notification is done: it leaves the queue, and the next waiting one (if any) is sent.
        /// </summary>
        public void OnNotificationProcessed(string notificationId)
        {
            QueuedNotification? next;
            lock (_sync)
            {
                if (_current != null && _current.Id == notificationId)
                {
                    _current = null;
                }
                else
                {
                    var waiting = _waiting.FirstOrDefault(n => n.Id == notificationId);
                    if (waiting == null)
                    {
                        throw new KeyNotFoundException($"通知不存在: {notificationId}");
                    }
                    _waiting.Remove(waiting);
                }
                next = TakeNextLocked();
            }
            if (next != null)
            {
                Send(next);
            }
        }

        /// <summary>
        /// The window is gone: closes it if it is still open; the waiting notifications stay queued
        /// and the next produce opens the window again.
        /// </summary>
        public async Task OnNotificationWindowClosed()
        {
            Window? window;
            lock (_sync)
            {
                window = _window;
                ReleaseWindowLocked();
            }
            if (window != null)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The window manager forgets a window when it closes, so this skips one the
                    // user closed meanwhile.
                    if (WindowManager.Instance.GetActiveWindow(WindowType.Notification) == window)
                    {
                        window.Close();
                    }
                });
            }
        }

        /// <summary>
        /// How many notifications wait, which one is on show, and whether the window is open and ready.
        /// </summary>
        public object GetQueueStatus()
        {
            lock (_sync)
            {
                return new
                {
                    waitingCount = _waiting.Count,
                    waitingIds = _waiting.Select(n => n.Id).ToList(),
                    currentId = _current?.Id,
                    currentSource = _current?.Source,
                    currentQueuedAt = _current?.QueuedAt,
                    isWindowOpen = WindowManager.Instance.GetActiveWindow(WindowType.Notification) != null,
                    isWindowOpening = _windowOpening,
                    isWindowReady = _windowReady
                };
            }
        }

        /// <summary>
        /// Makes and shows the notification window on the UI thread; the page then reports that it
        /// is ready. The notifications stay queued when that fails.
        /// </summary>
        private async Task OpenWindowAsync()
        {
            try
            {
                var window = await WindowManager.Instance.TryCreateDefaultWindow(WindowType.Notification);
                if (window == null)
                {
                    throw new InvalidOperationException("通知窗口创建失败");
                }
                lock (_sync)
                {
                    _window = window;
                }
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    window.Closed += (_, _) =>
                    {
                        lock (_sync)
                        {
                            if (_window == window)
                            {
                                ReleaseWindowLocked();
                            }
                        }
                    };
                    window.Show();
                });
            }
            finally
            {
                lock (_sync)
                {
                    _windowOpening = false;
                }
            }
        }

        /// <summary>
        /// Forgets the window; the notification on show goes back to the front of the queue.
        /// Called under the lock.
        /// </summary>
        private void ReleaseWindowLocked()
        {
            _window = null;
            _windowReady = false;
            if (_current != null)
            {
                _waiting.AddFirst(_current);
                _current = null;
            }
        }

        /// <summary>
        /// The next notification to show, made the current one, when the window is ready and shows
        /// nothing; otherwise null. Called under the lock.
        /// </summary>
        private QueuedNotification? TakeNextLocked()
        {
            if (!_windowReady || _current != null || _waiting.First == null)
            {
                return null;
            }
            _current = _waiting.First.Value;
            _waiting.RemoveFirst();
            return _current;
        }

        /// <summary>
        /// Pushes the notification to the notification page as a "show_notification" action.
        /// </summary>
        private static void Send(QueuedNotification item)
        {
            var json = JsonSerializer.Serialize(new { action = "show_notification", notification = item.Notification });
            var result = AppContext.ServiceProvider.GetRequiredService<IWebInterop>().Notify((int)WindowType.Notification, "native-notify", json);
            if (JsonNode.Parse(result)?["success"]?.GetValue<bool>() != true)
            {
                AppContext.ServiceProvider.GetService<ILogger<NotificationManager>>()?.LogWarning("通知发送失败 id:{0}, result:{1}", item.Id, result);
            }
        }

        /// <summary>
        /// The notification's own id, or null when it has none as text (the page answers with the
        /// id as text, so another one is given).
        /// </summary>
        private static string? GetId(JsonObject notification)
        {
            return notification["id"] is JsonValue idValue && idValue.TryGetValue<string>(out var id) ? id : null;
        }

        private sealed record QueuedNotification(string Id, JsonNode Notification, string Source, DateTime QueuedAt);
    }
}
