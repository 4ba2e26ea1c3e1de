/*
 * Shows a car-mode playback screen for the app-wide streaming player. The constructor fills in the
 * song passed in, starts playback if it is not playing, sizes the play button to the screen and
 * starts a 15-second timer. Each tick fetches the station metadata from the API on a background
 * thread. When the artist or title differ from the labels, it updates them on the main thread and
 * posts a local notification. The play button and volume slider act directly on the shared media
 * element, and leaving the page records in preferences whether it was still playing.
 */
using CommunityToolkit.Maui.Core.Primitives;
using Newtonsoft.Json.Linq;
using Plugin.LocalNotification;
using System.Threading;

namespace RadioOnline.Views;

public partial class HomeCarMode : ContentPage
{
    /// <summary>
    /// Constructor values, shown until a metadata tick brings a different song.
    /// </summary>
    string _songName;
    string _artistName;
    string _songImage;
    IDispatcherTimer timer;

    public HomeCarMode(string songNameIn, string artistNameIn, string songImageIn)
    {
        InitializeComponent();

        this.Title = App._titulo_app;

        _songName = songNameIn;
        _artistName = artistNameIn;
        _songImage = songImageIn;

        // Play is only called when the shared player is in a state other than Playing, and the
        // button is then set to the pause glyph either way.
        if (App.mediaElementStreaming.CurrentState != MediaElementState.Playing)
            App.mediaElementStreaming.Play();

        btnReproductor.Text = "⏸";

        //Load Current Song Data
        songName.Text = _songName;
        artistName.Text = _artistName;
        songImage.Source = _songImage;

        var displayInfo = DeviceDisplay.MainDisplayInfo;
        // Width in device-independent units: 1080 pixels at density 3 gives 360, so the frame
        // becomes 90 wide and the icon font 45.
        float width = (float)(displayInfo.Width / displayInfo.Density);

        btnReproductor.BackgroundColor = Color.FromArgb(App._color_primario);

        // Screens up to 720 units wide (pixels over density) get a button frame a quarter of the
        // width; wider screens get a sixth with a smaller icon. A width of 0 leaves the XAML sizes
        // in place.
        if (width > 0 && width <= 720)
        {
            frameReproductor.CornerRadius = width / 4;
            frameReproductor.WidthRequest = width / 4;
            frameReproductor.HeightRequest = width / 4;
            btnReproductor.FontSize = width / 8;
        }
        else if (width > 720)
        {
            frameReproductor.CornerRadius = width / 3;
            frameReproductor.WidthRequest = width / 6;
            frameReproductor.HeightRequest = width / 6;
            btnReproductor.FontSize = width / 9;
        }

        volumeControl.ThumbColor = Color.FromArgb(App._color_primario);
        volumeControl.MinimumTrackColor = Color.FromArgb(App._color_primario);

        //Load IS Songs And MetaData Timer
        // It polls while the page is shown: leaving stops it and coming back starts it again.
        timer = this.Dispatcher.CreateTimer();
        // The first tick comes 15 seconds after start, so until then the labels show the
        // constructor arguments.
        timer.Interval = TimeSpan.FromSeconds(15);
        timer.Tick += async (s, e) =>
        {
            // UpdateDetails runs off the UI thread, which is why its label changes are marshalled
            // through MainThread.
            await Task.Run(() => UpdateDetails());
        };
        timer.Start();
    }


    protected override void OnAppearing()
    {
        // Restarts the polling that OnDisappearing stopped.
        timer.Start();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        timer.Stop();
        // Saves the state at leave time under "reproduccion_automatica": paused or stopped stores
        // false, playing stores true, and any other state leaves the stored value unchanged.
        if (App.mediaElementStreaming.CurrentState == MediaElementState.Paused || App.mediaElementStreaming.CurrentState == MediaElementState.Stopped)
        {
            Preferences.Set("reproduccion_automatica", false);
        }
        else if (App.mediaElementStreaming.CurrentState == MediaElementState.Playing)
        {
            Preferences.Set("reproduccion_automatica", true);
        }
    }
    void btnReproductor_Clicked(System.Object sender, System.EventArgs e)
    {
        // Paused or stopped starts playback, Playing pauses, and any other state does nothing, so
        // the glyph keeps its current value.
        if (App.mediaElementStreaming.CurrentState == MediaElementState.Paused || App.mediaElementStreaming.CurrentState == MediaElementState.Stopped)
        {
            App.mediaElementStreaming.Play();
            btnReproductor.Text = "⏸";
        }
        else
        {
            if (App.mediaElementStreaming.CurrentState == MediaElementState.Playing)
            {
                App.mediaElementStreaming.Pause();
                btnReproductor.Text = "▶";
            }
        }

    }



    async Task UpdateDetails()
    {
        try
        {
            string url = App._apiUrl + "/mobile/metaData?radio=" + App._radioId;

            using (HttpClient httpClient = new HttpClient())
            {
                // A new client is created for each tick and sends the API key as a header.
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);

                // Realizar la solicitud GET
                HttpResponseMessage response = await httpClient.GetAsync(url);
            
                    var responseBody = await response.Content.ReadAsStringAsync();

                    // The body is parsed before the status code is checked, so a non-JSON body or
                    // a missing "status" throws and lands in the catch.
                    JObject jObject = JObject.Parse(responseBody);

                    bool status = (bool)jObject["status"];
                    string mensaje = (string)jObject["message"];

                    if (response.IsSuccessStatusCode && status)
                    {
                        JToken records = jObject["data"]["metaData"];

                        var artist = (string)records["artist"];
                        var title = (string)records["title"];
                        var albumImage = (string)records["albumImage"];

                        // The album image is stored on App on every successful response, even when
                        // the song is unchanged.
                        App.currentImagePlayer = albumImage;

                    // A change in artist or title refreshes the screen and the notification.
                    if (artist != artistName.Text || title != songName.Text)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            songName.Text = title;


                            artistName.Text = artist;
                            songImage.Source = albumImage;

                        });

                        // The fixed id 1000 makes each new song reuse the same notification.
                        var request = new NotificationRequest
                        {
                            NotificationId = 1000,
                            Title = "Canción actual: " + title,
                            Subtitle = "Radio Online Music",
                            Description = "Artista: " + artist,
                            CategoryType = NotificationCategoryType.Status,
                            Sound = default
                        };

                        await LocalNotificationCenter.Current.Show(request);

                    }
                 }
             }
         }
         catch (Exception ex)
         {
           // Errors are only logged; the next tick tries again.
           Console.WriteLine("Error en Metadata: " + ex);
         }
    }


    void OnSliderValueChanged(object sender, ValueChangedEventArgs args)
    {
        // The slider's new value is passed straight to the player volume with no scaling.
        App.mediaElementStreaming.Volume = args.NewValue;
    }
}
