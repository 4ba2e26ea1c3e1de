/*
 * Builds the MauiApp around App and turns on local notifications with an Alarm category that
 * carries one action, id 100 titled "Pausar", which can be tapped on a notification.
 */
using Plugin.LocalNotification;

namespace RadioOnline;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            // HomePage1 offers to pause the stream from its song notification (category Alarm).
            .UseLocalNotification(config => config.AddCategory(new NotificationCategory(NotificationCategoryType.Alarm)
            {
                ActionList = new HashSet<NotificationAction>
                {
                    new NotificationAction(100) { Title = "Pausar" }
                }
            }));

        return builder.Build();
    }
}
