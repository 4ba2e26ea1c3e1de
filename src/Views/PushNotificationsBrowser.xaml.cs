/*
 * Shell navigation fills the page: the query parameter notificationTitle becomes its title, and
 * notificationUrl is loaded into the WebView that InitializeComponent created.
 */
namespace RadioOnline.Views;

[QueryProperty(nameof(NotificationTitle), "notificationTitle")]
[QueryProperty(nameof(NotificationUrl), "notificationUrl")]
public partial class PushNotificationsBrowser : ContentPage
{
    public PushNotificationsBrowser()
    {
        InitializeComponent();
    }

    public string NotificationTitle
    {
        set => Title = value;
    }

    public string NotificationUrl
    {
        set => webView.Source = value;
    }
}
