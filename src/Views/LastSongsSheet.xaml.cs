/*
 * Shows a bottom sheet that lists the station's recently played songs and lets the user like or
 * dislike each one. On construction it fetches the list from the API, keeps the returned items in
 * lastSongsGeneral and builds one grid row per item, with cover image, title, local play time and
 * two tappable rating labels. Each rating label carries its row index in ClassId. The tap handlers
 * use that index to find the other label in the row and to look up the song title when posting the
 * rating. Rating state is held only in the labels' text colors.
 */
using CommunityToolkit.Maui.Alerts;
using Newtonsoft.Json.Linq;
using The49.Maui.BottomSheet;

namespace RadioOnline.Views;

public partial class LastSongsSheet : BottomSheet
{
    /// <summary>
    /// Items array from the last successful load. notifyLikeDislike indexes into it with the row
    /// number parsed from a label's ClassId, so it must be the same list the grid was built from.
    /// </summary>
    JToken lastSongsGeneral;
    public LastSongsSheet()
    {
        InitializeComponent();

        mainActivityIndicator.Color = Microsoft.Maui.Graphics.Color.FromArgb(App._color_primario);
        // The load is started without being awaited, so the constructor returns before the request
        // finishes and the activity indicator runs in the meantime.
        lastSongs();

    }

    /// <summary>
    /// Fetches the song list with the API key header, then builds the grid only when both the HTTP
    /// status and the JSON "status" flag report success.
    /// </summary>
    private async Task lastSongs()
    {
        mainActivityIndicator.IsRunning = true;
        try
        {

            string apiUrl = App._apiUrl + "/mobile/lastSongs?radio=" + App._radioId;
            using (var httpClient = new HttpClient())
            {
                // Configurar la cabecera X-API-KEY
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);
                // The body is parsed as JSON before the HTTP status is checked, so an error body
                // that is not JSON throws and lands in the catch below.
                var response = await httpClient.GetAsync(apiUrl);
                // Leer la respuesta como cadena JSON
                var jsonResponse = await response.Content.ReadAsStringAsync();

                // Parsear la cadena JSON en un objeto
                var jsonObject = JObject.Parse(jsonResponse);
                var status = (bool)jsonObject["status"];
                _ = (string)jsonObject["message"];


                // Comprobar el código de estado y el estado de la respuesta
                if (response.IsSuccessStatusCode && status)
                {
                    lastSongsGeneral = jsonObject["data"]["lastSongs"]["items"];
                    // AddSongsToGrid runs inside this try, so an exception while building rows,
                    // such as a cover URL that fails to parse, is caught here too and any rows
                    // already added stay on screen.
                    AddSongsToGrid(lastSongsGeneral);
                }
            }

        }
        catch (Exception ex)
        {

            // Failures are only logged; the sheet keeps whatever rows it had and the user is not
            // told.
            Console.WriteLine("Error en Metadata: " + ex);

        }
        // Runs after success and after a caught exception alike, so the spinner stops in both
        // cases.
        mainActivityIndicator.IsRunning = false;
    }
    /// <summary>
    /// Rebuilds the grid from scratch: existing children and row definitions are removed first, so
    /// a repeated call does not stack rows.
    /// </summary>
    private void AddSongsToGrid(JToken lastSongs)
    {
        // Limpiar las filas existentes en el grid
        songsGrid.Children.Clear();
        songsGrid.RowDefinitions.Clear();
        var titleSongsGridStack = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Center
        };

        songsGrid.Children.Add(titleSongsGridStack);
        // Spans the four columns each song row uses: image, title, time and rating.
        Grid.SetColumnSpan(titleSongsGridStack, 4);

        // Añadir una fila para cada canción
        int contador = 0;
        // contador is both the grid row and the item's index in lastSongs, and it is embedded in
        // the rating labels' ClassId so the handlers can map a label back to its song.
        foreach (var lastSong in lastSongs)
        {
            songsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Each item needs enclosure.url, title, description and date. If a key is missing, the
            // lookup throws and the remaining rows are not built.
            var image = lastSong["enclosure"]["url"].ToString();
            var title = lastSong["title"].ToString();
            var description = lastSong["description"].ToString();

            // "date" is Unix seconds, shown on a 12-hour clock with AM/PM, so 14:05 local shows
            // as "02:05 PM".
            var timestamp = long.Parse(lastSong["date"].ToString());
            // The conversion uses the device's current time zone.
            var dateTime = DateTimeOffset.FromUnixTimeSeconds(timestamp);
            dateTime = dateTime.ToLocalTime();
            var timeString = dateTime.ToString("hh:mm tt");

            var imageSong = new Image
            {
                Source = ImageSource.FromUri(new Uri(image)),
                WidthRequest = 50,
                HeightRequest = 50
            };

            // Placeholder covers are swapped for the app logo. The first Image is still built
            // before this check, so its URL must parse as a Uri.
            if (image.Contains("nocover.png")){
                imageSong = new Image
                {
                    Source = ImageSource.FromUri(new Uri(App._logo)),
                    WidthRequest = 50,
                    HeightRequest = 50
                };

            }

            // Long titles wrap to at most three lines and are then cut with a trailing ellipsis.
            var labelTitleSong = new Label { Text = title , LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 3, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center };
            var labelHourSong = new Label { Text = timeString, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center};

            // The text color doubles as rating state: #2D2D2D means unrated, and both tap handlers
            // compare against that value.
            var likeButton = new Label { FontFamily="FontAwesome", Text = "\uf087", Padding = new Thickness(0, 0, 5, 0), TextColor = Microsoft.Maui.Graphics.Color.FromRgba("#2D2D2D"), FontSize = 16, ClassId = "likeButton-" + contador };
            var tapGestureRecognizerLike = new TapGestureRecognizer();
            // A Label has no click event, so a tap gesture recognizer forwards taps to the async
            // handler.
            tapGestureRecognizerLike.Tapped += async (sender, e) => await Button_LikeSong_ClickedAsync(sender, e);
            likeButton.GestureRecognizers.Add(tapGestureRecognizerLike);


            var dislikeButton = new Label { FontFamily= "FontAwesome", Text = "\uf088", Padding = new Thickness(0, 0, 5, 0), TextColor = Microsoft.Maui.Graphics.Color.FromRgba("#2D2D2D"), FontSize = 16, ClassId = "dislikeButton-"+contador };
            var tapGestureRecognizerDislike = new TapGestureRecognizer();
            tapGestureRecognizerDislike.Tapped += async (sender, e) => await Button_DislikeSong_ClickedAsync(sender, e);
            dislikeButton.GestureRecognizers.Add(tapGestureRecognizerDislike);


            var rateStacklayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Children = {
                likeButton,
                dislikeButton,
            }
            };

            Grid.SetRow(imageSong, contador);
            Grid.SetRow(labelTitleSong, contador);
            Grid.SetRow(labelHourSong, contador);

            songsGrid.Add(imageSong, 0, contador);
            songsGrid.Add(labelTitleSong, 1, contador);
            songsGrid.Add(labelHourSong, 2, contador);
            songsGrid.Add(rateStacklayout, 3, contador);

            contador++;
        }
    }

    /// <summary>
    /// Toggles the like label. An unrated label turns #02A75A, its dislike sibling is reset and the
    /// rating is posted. A colored label is only reset.
    /// </summary>
    private async Task Button_LikeSong_ClickedAsync(object sender, EventArgs e)
    {
        if (sender is Label selectedLikeButton)
        {

            var color = selectedLikeButton.TextColor;
            // Each channel is scaled to 0–255, truncated and written as two uppercase hex digits,
            // with alpha ignored. For example, a channel of 1.0 becomes FF.
            string hexColor = $"#{(int)(color.Red * 255):X2}{(int)(color.Green * 255):X2}{(int)(color.Blue * 255):X2}";

            if (hexColor == "#2D2D2D")
            {
                selectedLikeButton.TextColor = Microsoft.Maui.Graphics.Color.FromRgba("#02A75A");

                // ClassId has the form likeButton-N, so element 1 is the row index N.
                var classIdValues = selectedLikeButton.ClassId.Split('-');
                var dislikeButtonClassId = "dislikeButton-" + classIdValues[1];

                // The search stays inside this row's rating stack, so only the label in the same
                // row is reset and like and dislike cannot both be colored.
                var siblingDislikeButton = ((StackLayout)selectedLikeButton.Parent).Children
                           .OfType<Label>()
                           .FirstOrDefault(label => label.ClassId == dislikeButtonClassId);

                if (siblingDislikeButton != null)
                {
                    siblingDislikeButton.TextColor = Microsoft.Maui.Graphics.Color.FromRgba("#2D2D2D");
                }
                await notifyLikeDislike(Int32.Parse(classIdValues[1]), "like");
            }
            else
            {
                // Tapping an already colored label only resets it locally, and no request is sent.
                selectedLikeButton.TextColor = Microsoft.Maui.Graphics.Color.FromRgba("#2D2D2D");
            }

        }
    }
    /// <summary>
    /// Same logic as the like handler with the roles swapped: the active color is #E53833 and the
    /// like sibling is reset.
    /// </summary>
    private async Task Button_DislikeSong_ClickedAsync(object sender, EventArgs e)
    {
        if (sender is Label selectedDislikeButton)
        {
            var color = selectedDislikeButton.TextColor;
            string hexColor = $"#{(int)(color.Red * 255):X2}{(int)(color.Green * 255):X2}{(int)(color.Blue * 255):X2}";

            if (hexColor == "#2D2D2D")
            {
                selectedDislikeButton.TextColor = Microsoft.Maui.Graphics.Color.FromRgba("#E53833");

                var classIdValues = selectedDislikeButton.ClassId.Split('-');
                var likeButtonClassId = "likeButton-" + classIdValues[1];

                var siblingLikeButton = ((StackLayout)selectedDislikeButton.Parent).Children
                           .OfType<Label>()
                           .FirstOrDefault(label => label.ClassId == likeButtonClassId);

                if (siblingLikeButton != null)
                {
                    siblingLikeButton.TextColor = Microsoft.Maui.Graphics.Color.FromRgba("#2D2D2D");
                }
                // The color has already changed before this call, and a failed request does not
                // revert it.
                await notifyLikeDislike(Int32.Parse(classIdValues[1]), "dislike");
            }
            else
            {
                selectedDislikeButton.TextColor = Microsoft.Maui.Graphics.Color.FromRgba("#2D2D2D");
            }
        }
            
    }
    /// <summary>
    /// Posts one rating as form fields, with the song title taken from lastSongsGeneral at the
    /// given row index plus device details. It shows the server's message as a toast only when both
    /// the HTTP status and the JSON status report success.
    /// </summary>
    private async Task notifyLikeDislike(int item, string rating)
    {
        try
        {

            string apiUrl = App._apiUrl + "/mobile/notifyLikeDislike";

            // The title lookup throws if item is outside lastSongsGeneral. The catch below logs
            // that, and nothing is sent.
            var requestBody = new Dictionary<string, string>
        {
            {"radio", App._radioId },
            {"title", lastSongsGeneral[item]["title"].ToString()},
            {"rating", rating},
            { "platform", Microsoft.Maui.Devices.DeviceInfo.Current.Platform.ToString() },
            { "os", Microsoft.Maui.Devices.DeviceInfo.Current.VersionString },
            { "devicename", Microsoft.Maui.Devices.DeviceInfo.Current.Name },
            { "manufacturer", Microsoft.Maui.Devices.DeviceInfo.Manufacturer }
        };

            using (var httpClient = new HttpClient())
            {
                // Configurar la cabecera X-API-KEY
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);
                // Definir el cuerpo de la solicitud
                var content = new FormUrlEncodedContent(requestBody);
                var response = await httpClient.PostAsync(apiUrl, content);
                var jsonResponse = await response.Content.ReadAsStringAsync();

                // Parsear la cadena JSON en un objeto
                var jsonObject = JObject.Parse(jsonResponse);
                var status = (bool)jsonObject["status"];
                var message = (string)jsonObject["message"];

                // Comprobar el código de estado y el estado de la respuesta
                if (response.IsSuccessStatusCode && status)
                {
                    mostrarNotificacion(message);
                }
            }

        }
        catch (Exception ex)
        {

            Console.WriteLine("Error en Metadata: " + ex);

        }
    }
    /// <summary>
    /// Toasts must be shown on the UI thread, and the HTTP continuation that calls this may not be
    /// on it, so the work is marshalled there.
    /// </summary>
    public void mostrarNotificacion(string mensaje)
    {
        MainThread.BeginInvokeOnMainThread(() => {
            // The token source is never cancelled, so the toast stays for its full short duration.
            var cancellationTokenSource = new CancellationTokenSource();
            var toast = Toast.Make(mensaje, CommunityToolkit.Maui.Core.ToastDuration.Short, 14);
            toast.Show(cancellationTokenSource.Token);
        });
    }



}
