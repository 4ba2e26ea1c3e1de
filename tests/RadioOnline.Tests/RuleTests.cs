/*
 * Checks the rules and error paths beneath the job tests, on the same shared fixture and helpers;
 * by name order they run after every J test, and Z runs last. Several of them change static App
 * state, such as a player's source, the API key, the API address or the culture, and restore it in
 * a finally block or straight after, because every later test uses the same App.
 */
using System.Globalization;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;
using RadioOnline.Device;
using RadioOnline.Views;

namespace RadioOnline.Tests;

// The rules, branches and error paths that the jobs rest on.
public partial class AppTests
{
    [Fact]
    public void R03_AStreamThatFails_IsRetried()
    {
        Go("Inicio");
        if (Stream == MediaElementState.Playing)
            Do("tap btnReproductor");
        // The original source is kept so it can be put back once the failure has been seen.
        var stream = App.mediaElementStreaming.Source;
        // A path on the test server that serves nothing, so opening it fails.
        string lost = app.Base + "/lost/stream.wav";
        Ui(() => App.mediaElementStreaming.Source = MediaSource.FromUri(lost));

        int mark = app.Mark;
        Do("tap btnReproductor");
        Do("wait 2");
        Ui(() => App.mediaElementStreaming.Source = stream);

        // Two or more openings of the missing address within the 2 s wait show that the player
        // retried.
        Assert.True(app.Printed(mark).Count(l => l == "[player] Opening " + lost) >= 2);
    }

    [Fact]
    public void R06_LikeAndDislike_ToggleAndOnlyARatingIsPosted()
    {
        Go("Inicio");
        Do("tap ÚLTIMAS");
        // Reads the text colour of the label with that ClassId on the top page.
        Color Colour(string id) => Ui(() => ((IVisualTreeElement)Screen.TopPage()!).GetVisualTreeDescendants()
            .OfType<Label>().Single(l => l.ClassId == id).TextColor);
        int mark = app.Mark;

        Do("tap likeButton-1");
        Assert.Equal(Color.FromRgba("#02A75A"), Colour("likeButton-1"));
        Do("tap likeButton-1");
        // A second tap on like removes it and greys the label again.
        Assert.Equal(Color.FromRgba("#2D2D2D"), Colour("likeButton-1"));
        Do("tap likeButton-1");
        Do("tap dislikeButton-1");
        Assert.Equal(Color.FromRgba("#E53833"), Colour("dislikeButton-1"));
        // Dislike replaces an active like, so at most one rating is shown.
        Assert.Equal(Color.FromRgba("#2D2D2D"), Colour("likeButton-1"));

        var toasts = app.Printed(mark).Where(l => l.StartsWith("[toast]")).ToList();
        // Like, like again, dislike: three toasts, because removing a like prints none; the last
        // is the dislike.
        Assert.Equal(3, toasts.Count);
        Assert.StartsWith("[toast] No te gusta «", toasts[2]);
    }

    [Fact]
    public void R11_ComingBackFromAnEpisode_DoesNotRepeatTheList()
    {
        var rows = Go("Podcast").Rows("EpisodiosListView");
        Do("item EpisodiosListView 1");

        // Returning from an episode must not add its rows to the list a second time.
        Assert.Equal(rows, Do("back").Rows("EpisodiosListView"));

        Do("tap Rock");
        Do("item EpisodiosListView 1");
        Do("back");
        // Had the list been doubled after coming back, the next page would not bring it to exactly
        // six rows.
        Assert.Equal(6, Do("tap loadMore").Rows("EpisodiosListView").Count);
    }

    [Fact]
    public void R12_Episode_SpeedCycles_AndTimesConvert()
    {
        Go("Podcast");
        Do("tap Vallenato");
        // Tapping Vallenato first means this tap turns Rock on even if Rock was the active filter,
        // since a tap on the active category clears it.
        Do("tap Rock");
        var episode = Do("item EpisodiosListView 2");
        // 3723 s is 1 h 2 min 3 s, shown as 01:02:03.
        Assert.Equal("01:02:03", episode.Value("totalTime"));
        // The current position is swapped for 0 so the slider reads "0 of 3723" whatever has
        // played.
        Assert.Equal("slider: 0 of 3723", episode.Value("sliderControl").Replace(App.mediaElementPodcast.Position.TotalSeconds.ToString("0.##"), "0"));

        var speeds = new List<(string, double)>();
        for (int i = 0; i < 6; i++)
            speeds.Add((Do("tap speedButton").Value("speedButton").TrimEnd(' ', '*'), App.mediaElementPodcast.Speed));
        // Six taps run 1.25, 1.5, 1.75, 2, 0.5 and back to 1, the label and the player's speed
        // changing together.
        Assert.Equal(new[] { ("1.25X", 1.25), ("1.5X", 1.5), ("1.75X", 1.75), ("2X", 2d), ("0.5X", 0.5), ("1X", 1d) }, speeds);

        // 75.6 s rounds to 00:01:16 rather than being cut to 00:01:15.
        Assert.Equal("00:01:16", Do("slide sliderControl 75.6").Value("currentTime"));
        Do("tap controlButton");

        var culture = Ui(() => CultureInfo.CurrentCulture);
        // es-CO writes decimals with a comma, so this checks that the chosen speed is kept and
        // read back correctly under that culture.
        Ui(() => CultureInfo.CurrentCulture = new CultureInfo("es-CO"));
        try
        {
            Do("tap speedButton");
            Do("back");
            Do("tap Rock");
            Assert.Equal("1.25X", Do("item EpisodiosListView 2").Value("speedButton").TrimEnd(' ', '*'));
            Assert.Equal("1.5X", Do("tap speedButton").Value("speedButton").TrimEnd(' ', '*'));
        }
        finally
        {
            Ui(() => CultureInfo.CurrentCulture = culture);
        }
    }

    [Fact]
    public void R14_ContactForm_RefusesMissingFieldsAndAMalformedEmail()
    {
        Go("Contacto");
        int kept = app.Server.ContactMessages.Count;
        int mark = app.Mark;
        Do("type nombre Ana");
        // With only the name filled in, the form asks for every field.
        Do("tap Enviar");
        Do("type email ana@correo");
        Do("type mensaje Hola");
        var page = Do("tap Enviar");
        // A malformed email is refused and stays in its field as typed.
        Assert.Equal("\"ana@correo\" (Email (*))", page.Value("email"));

        Do("type email ana@correo.com");
        // A wrong key draws the server's refusal toast; it is restored in finally for later tests.
        App._ApiKey = "not-the-key";
        try
        {
            Do("tap Enviar");
        }
        finally
        {
            App._ApiKey = "YOUR_API_KEY";
        }
        page = Unreachable("tap Enviar");

        var toasts = app.Printed(mark).Where(l => l.StartsWith("[toast]")).ToList();
        Assert.Equal(new[] { "[toast] Por favor, completa todos los campos.", "[toast] Por favor, introduce un email válido.",
            "[toast] API key no válida", "[toast] Se presentó un error al enviar el mensaje." }, toasts);
        // None of the four attempts reached the server's contact messages.
        Assert.Equal(kept, app.Server.ContactMessages.Count);
        // After the failed sends the email is kept, not cleared as after a successful one.
        Assert.Equal("\"ana@correo.com\" (Email (*))", page.Value("email"));
    }

    [Fact]
    public void R15_VoiceMessagePopup_RequiresAName()
    {
        Go("Mensaje");
        Do("tap recordButton");
        Do("wait 1");
        Do("tap recordButton");
        Do("tap Enviar");
        int sent = app.Server.RecordedMessages.Count;
        int mark = app.Mark;
        // Sending without a name is refused and the popup stays open.
        var popup = Do("tap Enviar");

        Assert.Contains("[toast] El campo Nombre es obligatorio", app.Printed(mark));
        Assert.Equal(sent, app.Server.RecordedMessages.Count);
        Assert.Contains("inputNombre", popup);

        Do("type inputNombre Ana");
        // With the portal unreachable the send fails with a toast, and the count stays the same.
        Unreachable("tap Enviar");
        Assert.Contains("[toast] Se presentó un error al enviar la grabación.", app.Printed(mark));
        Assert.Equal(sent, app.Server.RecordedMessages.Count);
    }

    [Fact]
    public void R16_AWrongApiKey_IsRefusedAndThePageStaysEmpty()
    {
        App._ApiKey = "not-the-key";
        try
        {
            var page = Go("Notificaciones");
            // A refused key leaves the list empty without showing the empty-list message.
            Assert.Empty(page.Rows("NotificacionesListView"));
            Assert.DoesNotContain("No hay notificaciones", page);
        }
        finally
        {
            App._ApiKey = "YOUR_API_KEY";
        }
    }

    // Last: a second App, as a start with no network makes it.
    [Fact]
    public void Z_Start_OfflineShowsTheNoInternetPage()
    {
        // Constructing App replaces Application.Current, so the shared app is put back as current.
        App Started() => Ui(() =>
        {
            var current = Application.Current;
            var started = new App();
            Application.Current = current;
            return started;
        });
        // Forced off before construction so the new App starts offline, and back on at once so
        // later starts have network.
        DeviceConnectivity.Forced = NetworkAccess.None;
        var page = Started().MainPage;
        DeviceConnectivity.Forced = NetworkAccess.Internet;

        Assert.IsType<NoInternetPage>(page);
        Assert.Contains("Sin conexión a Internet", Ui(() => new Screen().Render(page!)));

        // A start whose request for the station's data is refused ends there too.
        App._ApiKey = "not-the-key";
        var refused = Started();
        // The page switches some time after the refused request, so this polls for up to 5 s.
        bool shown = app.WaitFor(() => Ui(() => refused.MainPage) is NoInternetPage, 5);
        App._ApiKey = "YOUR_API_KEY";
        Assert.True(shown);
    }
}
