// Stand-in for Plugin.LocalNotification, which no registry here serves: the phone's notification
// tray. A request is shown at its NotifyTime, one per NotificationId, as one line,
// "[notification <id>] <title> — <description>", with the actions that its category offers. The
// phone stand-in calls TapAction when a person takes one of them.
using Microsoft.Maui.Hosting;
using Plugin.LocalNotification.EventArgs;

namespace Plugin.LocalNotification.EventArgs
{
    public class NotificationActionEventArgs : System.EventArgs
    {
        public int ActionId { get; init; }
        public NotificationRequest Request { get; init; } = new NotificationRequest();
    }
}

namespace Plugin.LocalNotification
{
    public delegate void NotificationActionTappedEventHandler(NotificationActionEventArgs e);

    public enum NotificationCategoryType { None, Status, Alarm, Reminder, Event, Error, Progress, Promo, Recommendation, Service }

    public class NotificationRequestSchedule
    {
        public DateTime? NotifyTime { get; set; }
        public TimeSpan? NotifyRepeatInterval { get; set; }
    }

    public class NotificationRequest
    {
        public int NotificationId { get; set; }
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Description { get; set; } = "";
        public int BadgeNumber { get; set; }
        public string? Sound { get; set; }
        public NotificationCategoryType CategoryType { get; set; }
        public NotificationRequestSchedule Schedule { get; set; } = new NotificationRequestSchedule();
    }

    public class NotificationAction
    {
        public NotificationAction(int actionId) => ActionId = actionId;
        public int ActionId { get; }
        public string Title { get; set; } = "";
    }

    public class NotificationCategory
    {
        public NotificationCategory(NotificationCategoryType categoryType) => CategoryType = categoryType;
        public NotificationCategoryType CategoryType { get; }
        public HashSet<NotificationAction> ActionList { get; set; } = new HashSet<NotificationAction>();
    }

    public class LocalNotificationBuilder
    {
        public LocalNotificationBuilder AddCategory(NotificationCategory category)
        {
            LocalNotificationCenter.Current.Categories[category.CategoryType] = category;
            return this;
        }
    }

    public static class LocalNotificationExtensions
    {
        public static MauiAppBuilder UseLocalNotification(this MauiAppBuilder builder, Action<LocalNotificationBuilder> configure)
        {
            configure(new LocalNotificationBuilder());
            return builder;
        }
    }

    public class LocalNotificationCenter
    {
        public static LocalNotificationCenter Current { get; } = new LocalNotificationCenter();

        readonly Dictionary<int, CancellationTokenSource> pending = new Dictionary<int, CancellationTokenSource>();

        internal Dictionary<NotificationCategoryType, NotificationCategory> Categories { get; } = new Dictionary<NotificationCategoryType, NotificationCategory>();

        public NotificationRequest? LastShown { get; private set; }

        public event NotificationActionTappedEventHandler? NotificationActionTapped;

        public Task<bool> Show(NotificationRequest request)
        {
            var cancel = new CancellationTokenSource();
            lock (pending)
            {
                if (pending.Remove(request.NotificationId, out var old))
                    old.Cancel();
                pending[request.NotificationId] = cancel;
            }
            _ = Deliver(request, cancel.Token);
            return Task.FromResult(true);
        }

        async Task Deliver(NotificationRequest request, CancellationToken token)
        {
            var at = request.Schedule.NotifyTime ?? DateTime.Now;
            while (!token.IsCancellationRequested)
            {
                var wait = at - DateTime.Now;
                try
                {
                    if (wait > TimeSpan.Zero)
                        await Task.Delay(wait, token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
                LastShown = request;
                var actions = Categories.TryGetValue(request.CategoryType, out var category)
                    ? string.Concat(category.ActionList.Select(a => $" [{a.ActionId} {a.Title}]"))
                    : "";
                Console.WriteLine($"[notification {request.NotificationId}] {request.Title} — {request.Description}{actions}");
                if (request.Schedule.NotifyRepeatInterval is not TimeSpan repeat)
                    return;
                at += repeat;
            }
        }

        // The person takes an action of the last notification shown; only the actions that its
        // category offers can be taken.
        public bool TapAction(int actionId)
        {
            var request = LastShown;
            if (request == null || !Categories.TryGetValue(request.CategoryType, out var category)
                || !category.ActionList.Any(a => a.ActionId == actionId))
                return false;
            NotificationActionTapped?.Invoke(new NotificationActionEventArgs { ActionId = actionId, Request = request });
            return true;
        }
    }
}
