using System.Net.Http.Headers;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using The49.Maui.BottomSheet;
using Plugin.LocalNotification;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Plugin.Firebase.CloudMessaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace RadioOnline.Views;

public partial class HomePage1 : ContentPage
{
	public string? Token { get; set; }

    /// <summary>
    /// Builds the layout from the display width, creates the streaming player and starts a metadata
    /// poll every 15 seconds. The timer and the blink loop are never stopped, so they run for the
    /// life of the app.
    /// </summary>
    public HomePage1()
	{
		InitializeComponent();


        StartBlinkAnimation();

        //Al usar WindowSizeChanged no funcionaba bien en todos los dispositivos (Cel)
        //Ese evento es más para tablets o pcs con responsive
        var mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
        float width = (float)(mainDisplayInfo.Width / mainDisplayInfo.Density);

        // Width is in device-independent units, the physical pixels over the density, so the 720
        // threshold below tells phones from tablets. For example, a 360-unit-wide phone gets a
        // corner radius of 90.
        albumFrame.CornerRadius = width / 4;
        btnReproductor.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(App._color_primario);

        //verificando si es un celular o tablet para aplicar un tamaño u otro al botón de reproductor
        if (width > 0 && width <= 720)
        {
            reproduciendoAhoraTitle.IsVisible = false;

            // On narrow screens the sizes scale with width. For example, at 360 units the title
            // is 22.5, the artist 15, the button frame 90 and the play glyph 45.
            songName.FontSize = width / 16;
            artistName.FontSize = width / 24;
            frameReproductor.CornerRadius = width / 4;
            frameReproductor.WidthRequest = width / 4;
            frameReproductor.HeightRequest = width / 4;
            btnReproductor.FontSize = width / 8;
        }
        else if(width > 720)
        {
            reproduciendoAhoraTitle.IsVisible = true;

            // On wide screens the frame is width/12 and its corner radius width/6. For example, at
            // 1440 units that gives a 120 frame with a radius of 240 and a 80 glyph.
            frameReproductor.CornerRadius = width / 6;
            frameReproductor.WidthRequest = width / 12;
            frameReproductor.HeightRequest = width / 12;
            btnReproductor.FontSize = width / 18;
        }

        shareIcon.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(App._color_primario);
        heartIcon.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(App._color_primario);

        //Para que lo primero que suene sea el streaming
        bool confAutoplay = Preferences.Get("reproduccion_automatica", false);

        // The element is zero-sized because only its audio is needed. It is stored in
        // App.mediaElementStreaming so other pages can control the same stream.
        App.mediaElementStreaming = new MediaElement()
        {
            ShouldAutoPlay = confAutoplay,
            Source = MediaSource.FromUri(App._stream),
            HeightRequest = 0,
            WidthRequest = 0,
        };

        player.Children.Add(App.mediaElementStreaming);
        ConfigureEventHandlers();


        UpdateDetails();

        var timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(15);
        timer.Tick += async (s, e) =>
        {
            // UpdateDetails runs off the UI thread. That is why the label updates inside it go
            // through MainThread.BeginInvokeOnMainThread.
            await Task.Run(() => UpdateDetails());
        };
        timer.Start();


        LocalNotificationCenter.Current.NotificationActionTapped += Current_NotificationActionTapped;


    }

    private void ConfigureEventHandlers()
    {
        //Métodos para manejar el estado del reproductor
        App.mediaElementStreaming.MediaEnded += (sender, args) => HandleMediaEnded();
        App.mediaElementStreaming.MediaFailed += (sender, args) => HandleMediaFailed();
    }
    private void HandleMediaEnded()
    {
        //Metodo ejecutado cuando un media ha terminado de reproducir
    }

    private void HandleMediaFailed()
    {
        //Método ejecutado cuando el stream no ha podido reproducir
        btnReproductor.Text = "▶";

        if (App._playerStopManually)
        {
            btnReproductor.Text = "▶";
        }
        else
        {
            //Reintentar la reproducción
            btnReproductor.Text = "▶";
            // Retrying runs only when playback was not stopped by the user. Starting playback
            // clears that flag and pausing it sets it.
            App.mediaElementStreaming.Play();
        }
    }

    //Metodo ejecutado cuanto se da click a las acciones de una notificación
    private void Current_NotificationActionTapped(Plugin.LocalNotification.EventArgs.NotificationActionEventArgs e)
    {
        //Si la acción es la correspondiente a 'PAUSE_PLAYER'
        if (e.ActionId == 100)
        {
            btnReproductor.Text = "▶";
            App.mediaElementStreaming.Pause();

        }
    }

    protected override void OnAppearing()
    {
        // GetToken is async void, so registration continues after the page appears; it catches
        // its own errors.
        GetToken();

        if (string.IsNullOrEmpty(App.currentImagePlayer))
        {
            backgroundImage.Source = App._logo;
            songImage.Source = App._logo;
        }
        else
        {
            backgroundImage.Source = App.currentImagePlayer;
            songImage.Source = App.currentImagePlayer;
        }

        tituloAPP.Text = App._titulo_app;
        appName.Text = App._titulo_app;


        // Any state other than paused, stopped or playing, such as buffering, leaves the button
        // text unchanged.
        if (App.mediaElementStreaming.CurrentState == MediaElementState.Paused || App.mediaElementStreaming.CurrentState == MediaElementState.Stopped)
        {
            btnReproductor.Text = "▶";
        }
        else if (App.mediaElementStreaming.CurrentState == MediaElementState.Playing)
        {
            btnReproductor.Text = "⏸";
        }

        //se verifica si está activada la configuración de 'reproduccion_automatica'
        if (Preferences.Get("reproduccion_automatica", false))
        {
            //Verificando si se está reproduciendo el podcast
            if (App.mediaElementPodcast.CurrentState == MediaElementState.Playing)
            {
                //se pausa el podcast si está reprodciéndose
                App.mediaElementPodcast.Pause();
            }

            //luego se empieza a reproducir streaming
            btnReproductor.Text = "⏸";
            App.mediaElementStreaming.Play();
        }

        //permite ir a la pantalla del sitio web habilitada/deshabilitada en configuración
        if (App.forward_to_site)
        {
            App.forward_to_site = false;
        }


    }

    async void GetToken()
    {
        try
        {
            await CrossFirebaseCloudMessaging.Current.CheckIfValidAsync();
            Token = await CrossFirebaseCloudMessaging.Current.GetTokenAsync();

            Console.WriteLine("Token Firebase obtenido");

            // Registration needs the token, so it must run after GetTokenAsync completes.
            await registerDeviceToken();
        }
        catch (Exception ex)
        {
            // A device whose push service is missing or fails gets no token and stays unregistered.
            Console.WriteLine("Error en Token Firebase: " + ex);
        }
    }

    private async void StartBlinkAnimation()
    {
        // This loop never ends. It toggles the dot every 500 milliseconds, so one blink cycle is 1
        // second.
        while (true)
        {
            liveLabel.FontFamily = "FontAwesome";
            liveLabel.Text = "●";
            
            await Task.Delay(500); // Esperar 0.5 segundos
            
            liveLabel.Text = ""; // Ocultar color
            
            await Task.Delay(500); // Esperar 0.5 segundos
        }
    }

    private async void Button_Carmode_ClickedAsync(object sender, EventArgs e)
    {
        string? _albumImage = null;

        // Only a remote cover has a URI to pass to car mode. A logo from a file or resource passes
        // null.
        if (songImage.Source is UriImageSource image)
        {
            _albumImage = image.Uri.ToString();
        }

        await Navigation.PushAsync(new HomeCarMode(songName.Text, artistName.Text, _albumImage));
    }

    private void Button_Chromecast_Clicked(object sender, EventArgs e)
    {
    }

    private void btnReproductor_Clicked(object sender, EventArgs e)
    {
        //Si el streaming está detenido o pausado
        if (App.mediaElementStreaming.CurrentState == MediaElementState.Stopped || App.mediaElementStreaming.CurrentState == MediaElementState.Paused)
        {
            //Verificando si se está reproduciendo el podcast
            if (App.mediaElementPodcast.CurrentState == MediaElementState.Playing)
            {
                //se pausa el podcast si está reprodciéndose
                App.mediaElementPodcast.Pause();
            }

            //luego se empieza a reproducir streaming
            App._playerStopManually = false;
            App.mediaElementStreaming.Play();
            btnReproductor.Text = "⏸";

        }
        //Si se está reproduciendo streaming
        else if (App.mediaElementStreaming.CurrentState == MediaElementState.Playing)
        {
            App._playerStopManually = true;
            App.mediaElementStreaming.Pause();
            btnReproductor.Text = "▶";
        }
    }

    private void Button_Clicked(object sender, EventArgs e)
    {
        LastSongsSheet lastSongsSheet = new LastSongsSheet();
        lastSongsSheet.ShowAsync(true);
    }

    private async Task UpdateDetails()
    {
        // A new HttpClient is created on each 15-second tick and disposed after the request.
        string metadataUri = App._apiUrl + "/mobile/metaData?radio=" + App._radioId;

        try
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);
                var response = await httpClient.GetAsync(metadataUri);
                var jsonString = await response.Content.ReadAsStringAsync();

                var objects = JObject.Parse(jsonString);

                // The explicit cast throws if "status" is missing or not a boolean. The catch
                // block below then absorbs it, and nothing changes on screen.
                var status = (bool)objects["status"];
                var message = (string)objects["message"];

                // A non-success HTTP status still reaches the parse above. A non-JSON error body
                // therefore throws before this check and ends in the catch.
                if (response.IsSuccessStatusCode && status)
                {
                    var data = objects["data"]["metaData"];


                    var artist = (string)data["artist"];
                    var title = (string)data["title"];
                    var albumImage = (string)data["albumImage"];

                    App.currentImagePlayer = albumImage;

                    // Only a change in artist or title redraws the view and fires a notification.
                    // A new cover for the same song is stored in App.currentImagePlayer but not
                    // shown until the page reappears.
                    if (artist != artistName.Text || title != songName.Text)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            songName.Text = title;
                            artistName.Text = artist;

                            songImage.Source = albumImage;
                            backgroundImage.Source = albumImage;
                            
                        });

                        // The fixed NotificationId means each new song replaces the previous
                        // notification instead of stacking. It is shown once, 5 seconds ahead.
                        var notification = new NotificationRequest
                        {
                            CategoryType = NotificationCategoryType.Alarm,
                            NotificationId = 1337,
                            Title = title,
                            Description = artist,
                            BadgeNumber = 42,
                            Schedule =
                            {
                                NotifyTime = DateTime.Now.AddSeconds(5),
                            }


                        };

                    await LocalNotificationCenter.Current.Show(notification);

                    }
                }
            }

            // The sleep-timer check runs here so the 15-second poll also enforces it. The app can
            // therefore close up to one interval after the saved time, and a failed request skips
            // the check for that tick. It stops the players and closes the app, so it runs on the
            // main thread.
            MainThread.BeginInvokeOnMainThread(CloseApplication);




        }
        catch (Exception ex)
        {
            Console.WriteLine("Error en Metadata: " + ex);
        }

    }

    private async Task registerDeviceToken()
    {

        string registerDeviceTokenUri = App._apiUrl + "/mobile/registerDeviceToken";

        try
        {
            var values = new Dictionary<string, string>
            {
                {"radio", App._radioId },
                {"token", Token },
                {"platform", Microsoft.Maui.Devices.DeviceInfo.Current.Platform.ToString() },
                {"os", Microsoft.Maui.Devices.DeviceInfo.Current.VersionString },
                {"devicename", Microsoft.Maui.Devices.DeviceInfo.Current.Name },
                {"manufacturer",Microsoft.Maui.Devices.DeviceInfo.Manufacturer }
            };

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);

                var content = new FormUrlEncodedContent(values);


                var response = await httpClient.PostAsync(registerDeviceTokenUri, content);
                var responseString = await response.Content.ReadAsStringAsync();

                var objects = JObject.Parse(responseString);

                var status = (bool)objects["status"];
                var message = (string)objects["message"];

                if (response.IsSuccessStatusCode && status)
                {
                    Console.WriteLine(message);
                }
            }




        }
        catch (Exception ex)
        {
            Console.WriteLine("Error en Metadata: " + ex);
        }

    }

    private async void ShareTapGestureRecognizer_TappedAsync(object sender, EventArgs e)
    {
        await Share.Default.RequestAsync(new ShareTextRequest
        {
            Text = App._mensaje_compartir,
            Title = "Compartir APP"

        });
    }

    private async void RateTapGestureRecognizer_TappedAsync(object sender, EventArgs e)
    {
        bool answer = await DisplayAlert("Calificar APP", "¿Deseas calificar nuestra app y contarnos tu experiencia?", "Si", "No");

        if (answer)
        {
            try
            {
                // Errors from opening the store page are ignored, so a failed launch shows nothing
                // to the user.
                await Browser.Default.OpenAsync(new Uri($"https://play.google.com/store/apps/details?id={App._nombre_apk}"), BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception) { }
        }
    }

    //Metodo que controla el cierre de la App
    public void CloseApplication()
    {
        if (Preferences.Get("temporizador", false))
        {
            //Recupera la fecha y hora programadas para el cierre en formato string
            var horaCierre = DateTime.Parse(Preferences.Get("tiempo_temporizador", "2000-01-01"));

            //Si la fecha y hora actuales son mayores o iguales a las guardadas
            var resultado = DateTime.Compare(DateTime.Now, horaCierre);

            // Compare returns a negative number while the current time is still earlier than the
            // saved time. So zero means the saved moment was reached and a positive number means
            // it has passed.
            if (resultado >= 0)
            {
                Console.WriteLine("- SI DEBERÍA CERRARSE -");
               //cierra la App y la expulsa de la RAM
               Preferences.Set("temporizador", false);
               // Both preferences are reset before closing, so the next launch does not close
               // immediately again.
               Preferences.Set("tiempo_temporizador", "2000-01-01");

                App.mediaElementStreaming.Stop();
                App.mediaElementPodcast.Stop();
                App.mediaElementGrabacion.Stop();
                // FinishAffinity finishes this activity and the ones below it in the task, on
                // Android only. The players are stopped first so audio does not outlive the
                // activities.
#if ANDROID
                Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.FinishAffinity();
#else
                Application.Current.Quit();
#endif

            }
        }

    }


}
