/*
 * Starts the radio app and holds its shared state. It creates three shared media players and
 * static station settings, hooks push-notification taps, and seeds default playback preferences.
 * If there is internet, it shows a loading page while the station's configuration is fetched in
 * the background; otherwise it shows a no-connection page. The fetched JSON fills the static
 * fields, sets the Primary color resource and appends menu entries, and only then is AppShell
 * shown. A tapped notification opens either an in-app browser page or a detail page, depending on
 * whether its payload carries a web address.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Plugin.Firebase.CloudMessaging;
using Plugin.Firebase.CloudMessaging.EventArgs;
using RadioOnline.Models;
using RadioOnline.Views;

using System.Net.Http;


using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;


using CommunityToolkit.Maui.Storage;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui.Alerts;
using Microsoft.Maui.ApplicationModel;
using System.Threading;
using Newtonsoft.Json.Linq;
using Microsoft.Maui.Graphics;


using System.Timers;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui.Controls.Xaml.Diagnostics;


namespace RadioOnline;

public partial class App : Application
{


    /// <summary>
    /// The three players are created once, when the class is first used, and shared app-wide as
    /// statics; nothing in this class places them on a page.
    /// </summary>
    public static MediaElement mediaElementStreaming { get; set; } = new MediaElement();

    public static MediaElement mediaElementPodcast { get; set; } = new MediaElement();

    public static MediaElement mediaElementGrabacion { get; set; } = new MediaElement();


    /// <summary>
    /// This code only reads this token, passing it to each toast shown by
    /// mostrarNotificacionGlobal.
    /// </summary>
    public static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

    public static bool _playerStopManually = false; // Variable para rastrear si la reproducción se detuvo manualmente

    

    /// <summary>
    /// Like the other settings below, this stays null until LoadAppDataAsync copies it from the
    /// info_app object, so a page that reads it before AppShell appears gets null.
    /// </summary>
    public static string _titulo_app { get; set; }
    /// <summary>
    /// _radioId is appended to the infoRadio query string, and _ApiKey is sent as the X-API-KEY
    /// header of that request.
    /// </summary>
    public static string _radioId = "157";
    public static string _ApiKey =  "YOUR_API_KEY";
    /// <summary>
    /// The request path is appended to this with a leading "/", so the base must not end in a
    /// slash.
    /// </summary>
    public static string _apiUrl = "https://portal.lorvarix.com/api";
    public static string _stream { get; set; }

    public static string _color_primario { get; set; }

    public static string _color_secundario { get; set; }
    public static string _color_terciario { get; set; }

    public static string _logo { get; set; }

    public static string _web { get; set; }

    public static string _mensaje_compartir { get; set; }
    public static string _facebook { get; set; }
    public static string _twitter { get; set; }
    public static string _instagram { get; set; }
    public static string _youtube { get; set; }
    public static string _whatsapp { get; set; }
    public static string _email { get; set; }
    public static string _telefono { get; set; }

    public static string _admob    { get; set; }
    public static string _admob_banner { get; set; }
    public static string _admob_intersticial { get; set; }

    public static bool forward_to_site { get; set; }

    public static string _nombre_apk { get; set; }
    public static string forward_site_url { get; set; }


    public static string currentImagePlayer { get; set; }

    /// <summary>
    /// Entries are only appended, in the order the API lists them; nothing here clears or sorts the
    /// list.
    /// </summary>
    public static List<Menus> _menus_app = new List<Menus>();

    public static string _archivorecordMessage { get; set; }


    /// <summary>
    /// InitializeComponent runs first so Resources exist before LoadAppDataAsync writes Primary
    /// into them. Connectivity is checked only once, at startup. The data load is fire-and-forget
    /// on a worker thread, and all of its failures are handled inside it.
    /// </summary>
    public App()
    {
        InitializeComponent();

        global::Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current.NotificationTapped += Current_NotificationTapped;

        LoadPreferences();

        // Verificar la conectividad
        if (Connectivity.NetworkAccess == NetworkAccess.Internet)
        {
            MainPage = new LoadingPage();
            Task.Run(async () => await LoadAppDataAsync());
        }
        else
        {
            MainPage = new NoInternetPage(); 
        }
    }

    /// <summary>
    /// Defaults are written only for missing keys, so choices the user has already saved survive
    /// restarts. The timer length is stored as an "00:00" string, while the other two values are
    /// booleans.
    /// </summary>
    private void LoadPreferences()
    {
        // Check if the key exists before attempting to set it
        bool keyAutomatica = Preferences.ContainsKey("reproduccion_automatica");
        bool keyTemporizador = Preferences.ContainsKey("temporizador");

        bool keyTiempoTemporizador = Preferences.ContainsKey("tiempo_temporizador");

        if (!keyAutomatica)
        {
            // If the key doesn't exist, set a default value
            Preferences.Set("reproduccion_automatica", false); // Or any other default value
        }

        if (!keyTemporizador)
        {
            // If the key doesn't exist, set a default value
            Preferences.Set("temporizador", false); // Or any other default value
        }
        if (!keyTiempoTemporizador)
        {
            // If the key doesn't exist, set a default value
            Preferences.Set("tiempo_temporizador", "00:00"); // Or any other default value
        }


    }

    /// <summary>
    /// Runs off the UI thread, so both page switches are sent through MainThread. A non-success
    /// HTTP status makes EnsureSuccessStatusCode throw, which lands in the catch and shows
    /// NoInternetPage.
    /// </summary>
    private async Task LoadAppDataAsync()
    {

        try  
        { 
            string URL = _apiUrl + "/mobile/infoRadio?radio=" + _radioId;

            using (var httpClient = new HttpClient())
            {
                // Añadir el header X-API-KEY
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", _ApiKey);

                var response = await httpClient.GetAsync(URL);

                response.EnsureSuccessStatusCode();
                var responseBody = await response.Content.ReadAsStringAsync();


                JObject jsonResponse = JObject.Parse(responseBody);
                var responseStatus = jsonResponse.GetValue("status");


                // A JSON boolean true prints as "True" through JToken.ToString, so a JSON string
                // "true" would not pass this test.
                if (responseStatus.ToString() == "True")
                {



                    var responseBodyData = jsonResponse.GetValue("data");

                    var responseBody_info_app = JObject.Parse(responseBodyData.ToString()).GetValue("info_app");


                    // GetValue returns null for an absent key, and calling ToString on it then
                    // throws. So any missing info_app field aborts the whole load and sends the
                    // user to NoInternetPage.
                    _titulo_app = (JObject.Parse(responseBody_info_app.ToString()).GetValue("titulo_app")).ToString();
                    _stream = (JObject.Parse(responseBody_info_app.ToString()).GetValue("stream")).ToString();
                    _color_primario = (JObject.Parse(responseBody_info_app.ToString()).GetValue("color_primario")).ToString();
                    _color_secundario = (JObject.Parse(responseBody_info_app.ToString()).GetValue("color_secundario")).ToString();
                    _color_terciario = (JObject.Parse(responseBody_info_app.ToString()).GetValue("color_terciario")).ToString();
                    _logo = (JObject.Parse(responseBody_info_app.ToString()).GetValue("logo")).ToString();
                    _web = (JObject.Parse(responseBody_info_app.ToString()).GetValue("web")).ToString();
                    _mensaje_compartir = (JObject.Parse(responseBody_info_app.ToString()).GetValue("mensaje_compartir")).ToString();
                    _facebook = (JObject.Parse(responseBody_info_app.ToString()).GetValue("facebook")).ToString();
                    _twitter = (JObject.Parse(responseBody_info_app.ToString()).GetValue("twitter")).ToString();
                    _instagram = (JObject.Parse(responseBody_info_app.ToString()).GetValue("instagram")).ToString();
                    _youtube = (JObject.Parse(responseBody_info_app.ToString()).GetValue("youtube")).ToString();
                    _whatsapp = (JObject.Parse(responseBody_info_app.ToString()).GetValue("whatsapp")).ToString();
                    _email = (JObject.Parse(responseBody_info_app.ToString()).GetValue("email")).ToString();
                    _telefono = (JObject.Parse(responseBody_info_app.ToString()).GetValue("telefono")).ToString();


                    _admob = (JObject.Parse(responseBody_info_app.ToString()).GetValue("admob")).ToString();
                    _admob_banner = (JObject.Parse(responseBody_info_app.ToString()).GetValue("admob_banner")).ToString();
                    _admob_intersticial = (JObject.Parse(responseBody_info_app.ToString()).GetValue("admob_intersticial")).ToString();
                    _nombre_apk = (JObject.Parse(responseBody_info_app.ToString()).GetValue("nombre_apk")).ToString();


                    // The leading "#" is stripped before parsing; for example, "#1E88E5" becomes
                    // "1E88E5". Writing the Primary resource lets styles that refer to it take the
                    // station's color.
                    string primaryHex = _color_primario.Replace("#", "");
                    Resources["Primary"] = Color.FromArgb(primaryHex);



                    JToken responseBody_menus_app;

                    // menus_app is optional: if it is absent, the menu list is left as it was and
                    // AppShell still loads.
                    if (JObject.Parse(responseBodyData.ToString()).TryGetValue("menus_app", out responseBody_menus_app))
                    {
                        var responseBodyMenus = JArray.Parse((responseBody_menus_app.ToString()));

                        foreach (JToken resultado in responseBodyMenus)
                        {

                            JToken id_menu;
                            // TryGetValue leaves the token null when a key is missing, so the
                            // ToString calls in the Add below throw, and one incomplete menu item
                            // fails the whole load.
                            JObject.Parse((resultado.ToString())).TryGetValue("id", out id_menu);


                            JToken value_menu;
                            JObject.Parse((resultado.ToString())).TryGetValue("menu", out value_menu);

                            
                            JToken value_pagina;
                            JObject.Parse((resultado.ToString())).TryGetValue("pagina", out value_pagina);

                            
                            JToken value_icono;
                            JObject.Parse((resultado.ToString())).TryGetValue("icono", out value_icono);

                            
                            JToken value_label;
                            JObject.Parse((resultado.ToString())).TryGetValue("label", out value_label);

                            
                            JToken value_orden;
                            JObject.Parse((resultado.ToString())).TryGetValue("orden", out value_orden);




                            // Orden is stored as text, exactly as it came from the API, with no
                            // numeric conversion.
                            _menus_app.Add(new Menus
                            {
                                Id = id_menu.ToString(),
                                Menu = value_menu.ToString(),
                                Pagina = value_pagina.ToString(),
                                Icono = value_icono.ToString(),
                                Label = value_label.ToString(),
                                Orden = value_orden.ToString()
                            });
                        }
                    }

                }

            }


            // AppShell is set even when status is not "True", leaving the static settings null;
            // any exception before this point skips it, and the catch shows NoInternetPage instead.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Cambiar MainPage a AppShell
               MainPage = new AppShell();
            });
        }
        catch (Exception ex)
        {
            // Manejar errores de la solicitud GET
            Console.WriteLine("Error: " + ex.ToString());
            // Without the station's data there is no shell to show, so the loading page gives way
            // to the no-connection page.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                MainPage = new NoInternetPage();
            });
        }
    }





    /// <summary>
    /// Because this is async void, callers cannot await it and get control back before the toast
    /// finishes. Each toast uses a long duration and 14-point text.
    /// </summary>
    public static async void mostrarNotificacionGlobal(string message)
    {
        var text = message;
        var duration = ToastDuration.Long;
        var fontSize = 14;
        var toast = Toast.Make(text, duration, fontSize);
        await toast.Show(cancellationTokenSource.Token);
    }

    /// <summary>
    /// Each payload key that is absent becomes an empty string. A non-blank web_url picks the
    /// browser route; anything else opens the detail page.
    /// </summary>
    private async void Current_NotificationTapped(object? sender, FCMNotificationTappedEventArgs e)
    {
        try
        {
            var data = e.Notification.Data;
            string title = data.ContainsKey("title") ? data["title"].ToString() : string.Empty;
            string description = data.ContainsKey("description") ? data["description"].ToString() : string.Empty;
            string image = data.ContainsKey("image") ? data["image"].ToString() : string.Empty;
            string web_url = data.ContainsKey("web_url") ? data["web_url"].ToString() : string.Empty;
            string date = data.ContainsKey("date") ? data["date"].ToString() : string.Empty;
            string notification_id = data.ContainsKey("notification_id") ? data["notification_id"].ToString() : string.Empty;

            // Whitespace-only web_url counts as blank, so it takes the detail-page branch.
            if (!string.IsNullOrWhiteSpace(web_url))
            {
                try
                {
                    // Registrar la ruta antes de usarla
                    Microsoft.Maui.Controls.Routing.RegisterRoute("PushNotificationsBrowser", typeof(PushNotificationsBrowser));
                    // title and web_url are escaped, so characters such as '&' or '?' in them
                    // reach the page whole.
                    var uri = $"PushNotificationsBrowser?notificationTitle={Uri.EscapeDataString(title)}&notificationUrl={Uri.EscapeDataString(web_url)}";
                    // This needs AppShell as the current page. During the loading page
                    // Shell.Current is null, the call throws, and the catch below drops the tap.
                    await Shell.Current.GoToAsync(uri);
                }
                catch (Exception ex)
                {
                    // Manejar la excepción aquí
                    Console.WriteLine("Error al registrar la ruta PushNotificationsBrowser: " + ex.Message);
                }
            }
            else
            {
                // Id falls back to 0 when notification_id is missing or not numeric; for example,
                // "42" gives 42 and "abc" gives 0. Url can only be empty or whitespace in this
                // branch.
                Notificaciones newNotificacion = new Notificaciones()
                {
                    Id = int.TryParse(notification_id, out int id) ? id : 0,
                    Titulo = title,
                    Descripcion = description,
                    Imagen = image,
                    Url = web_url,
                    Fecha = date,
                };

                try
                {
                    // Registrar la ruta antes de usarla
                    Microsoft.Maui.Controls.Routing.RegisterRoute("PushNotificationsPage", typeof(PushNotificationsPage));
                    var newPage = new PushNotificationsDetailPage(newNotificacion);

                    // Pushing onto Shell's navigation stack lets the back action return to
                    // whatever page was showing when the notification was tapped.
                    await Shell.Current.Navigation.PushAsync(newPage);
                }
                catch (Exception ex)
                {
                    // Manejar la excepción aquí
                    Console.WriteLine("Error al registrar la ruta PushNotificationsPage: " + ex.Message);
                }
            }


        }
        catch (Exception ex)
        {
            // This outer catch covers failures while reading the payload itself, such as a null
            // Notification or Data.
            Console.WriteLine("Error al abrir la notificación: " + ex);
        }
    }

}
