/*
 * Lists the radio's push notifications. Each time the page appears, it clears the bound collection
 * and starts an unawaited fetch from the API, passing the radio id and API key. When the HTTP
 * status and the body's status flag both report success, the "data.notificaciones" array replaces
 * the collection's contents. Tapping an item opens a detail page for it.
 */
using Newtonsoft.Json.Linq;
using RadioOnline.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;

namespace RadioOnline.Views;

public partial class PushNotificationsPage : ContentPage
{
    private JToken lastNotifications;
    /// <summary>
    /// This is bound once in the constructor, so later changes reach the list through collection
    /// events.
    /// </summary>
    private ObservableCollection<Notificaciones> notificaciones = new ObservableCollection<Notificaciones>();
    public PushNotificationsPage()
	{
		InitializeComponent();

        NotificacionesListView.ItemsSource = notificaciones;
    }

    protected override void OnAppearing()
    {
        // Clearing first empties the list while it loads; the load after it is not awaited, so the
        // list fills later, and it clears again before adding so two loads never add twice.
        notificaciones.Clear();
        infoPushNotifications();
    }

    private async Task infoPushNotifications()
    {
        mainActivityIndicator.IsRunning = true;
        try
        {
            string apiUrl = App._apiUrl + "/mobile/infoPushNotifications" + "?radio=" + App._radioId;

            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);

                var response = await httpClient.GetAsync(apiUrl);
                var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                // A missing or non-boolean "status" makes this cast throw, and the catch below
                // handles it, leaving the list empty.
                bool success = (bool)json["status"];
                string msg = (string)json["message"];
                if (response.IsSuccessStatusCode && success)
                {
                    lastNotifications = json["data"]["notificaciones"];
                    AddNotificationsToGrid(lastNotifications);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error en Metadata: " + ex);
        }
        // This runs after the catch as well, so the indicator stops even when the request fails.
        mainActivityIndicator.IsRunning = false;
        this.mainActivityIndicator.IsVisible = false;
    }

    void AddNotificationsToGrid(JToken notifications)
    {
        var list_notifications = notifications.ToObject<List<Notificaciones>>();

        notificaciones.Clear();
        foreach (var notificacion in list_notifications)
        {
            notificaciones.Add(notificacion);
        }
        // The label shows only when a successful response held zero items.
        labelNoNotifications.IsVisible = notificaciones.Count == 0;
    }

    private void NotificacionesListView_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        var notification = e.Item as Notificaciones;
        Navigation.PushAsync(new PushNotificationsDetailPage(notification));
    }
}
