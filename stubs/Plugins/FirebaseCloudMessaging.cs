// Stand-in for Plugin.Firebase.CloudMessaging, which no registry here serves: the push service. It
// gives this device a token, and the phone stand-in calls OnNotificationTapped when a person taps a
// push notification.
using Plugin.Firebase.CloudMessaging.EventArgs;

namespace Plugin.Firebase.CloudMessaging.EventArgs
{
    public class FCMNotificationTappedEventArgs : System.EventArgs
    {
        public FCMNotificationTappedEventArgs(FCMNotification notification) => Notification = notification;
        public FCMNotification Notification { get; }
    }
}

namespace Plugin.Firebase.CloudMessaging
{
    public class FCMNotification
    {
        public FCMNotification(IDictionary<string, string> data) => Data = data;
        public IDictionary<string, string> Data { get; }
    }

    public interface IFirebaseCloudMessaging
    {
        event EventHandler<FCMNotificationTappedEventArgs> NotificationTapped;
        Task CheckIfValidAsync();
        Task<string> GetTokenAsync();
        void OnNotificationTapped(FCMNotification notification);
    }

    public static class CrossFirebaseCloudMessaging
    {
        public static IFirebaseCloudMessaging Current { get; } = new FirebaseCloudMessaging();

        class FirebaseCloudMessaging : IFirebaseCloudMessaging
        {
            readonly string token = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + Environment.UserName))).ToLowerInvariant();

            public event EventHandler<FCMNotificationTappedEventArgs>? NotificationTapped;

            public Task CheckIfValidAsync() => Task.CompletedTask;

            public Task<string> GetTokenAsync() => Task.FromResult(token);

            public void OnNotificationTapped(FCMNotification notification) =>
                NotificationTapped?.Invoke(this, new FCMNotificationTappedEventArgs(notification));
        }
    }
}
