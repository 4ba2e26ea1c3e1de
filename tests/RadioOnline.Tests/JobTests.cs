/*
 * Drives the app with text commands sent to the phone object and checks what comes back: the
 * screen text (read with Value and Rows), the lines printed since a mark, the states of App's
 * static media elements, Preferences, and what the server recorded. Every test shares one
 * AppFixture, so one App with static players and settings, and ByName runs them in name order. A
 * test therefore meets whatever state the earlier ones left, which is why many begin with Go or by
 * forcing a player state. Helpers that change shared settings put them back when they finish.
 */
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Plugin.Firebase.CloudMessaging;
using Plugin.LocalNotification;

namespace RadioOnline.Tests;

// One test a job of ../shared/JOBS.md, walked through the phone stand-in as a person walks it.
[TestCaseOrderer("RadioOnline.Tests.ByName", "RadioOnline.Tests")]
public partial class AppTests : IClassFixture<AppFixture>
{
    /// <summary>
    /// Created once by xUnit for the class and handed to every test, so the server's counters and
    /// the app's state carry over from test to test.
    /// </summary>
    readonly AppFixture app;

    public AppTests(AppFixture app) => this.app = app;

    /// <summary>
    /// The returned text is what the tests parse as the current screen with ScreenText.Value and
    /// ScreenText.Rows.
    /// </summary>
    string Do(string command) => app.Phone.Do(command);

    /// <summary>
    /// Used for each read or write of app-side objects in these tests: Application resources,
    /// Preferences, player sources, the top page and CultureInfo.
    /// </summary>
    T Ui<T>(Func<T> work) => app.Phone.Run(work);

    // Opens a flyout item from wherever the app is.
    string Go(string item)
    {
        // The loop body is empty because the condition itself sends each back; five presses at
        // most keeps a stack that never reports empty from looping forever.
        for (int i = 0; i < 5 && Do("back") != "nothing to go back to"; i++)
        {
        }
        // Returns the screen of the opened item, which most tests parse straight away.
        return Do("go " + item);
    }

    /// <summary>
    /// Read anew at each use, so each assert sees the streaming player's state after the command
    /// just run.
    /// </summary>
    static MediaElementState Stream => App.mediaElementStreaming.CurrentState;

    // Runs a command while the portal does not answer as one: its address gives a bare 404.
    string Unreachable(string command)
    {
        // Kept in a local so the finally block can restore it even if the command throws; every
        // later request needs the real address.
        string api = App._apiUrl;
        // The host still answers, so the command gets an HTTP error response rather than a failed
        // connection.
        App._apiUrl = app.Base + "/caido";
        try
        {
            return Do(command);
        }
        finally
        {
            App._apiUrl = api;
        }
    }

    /// <summary>
    /// Preferences.Set has typed overloads: a bool goes to the bool overload and any other value is
    /// cast to string, so it must be a string.
    /// </summary>
    void Pref(string key, object value) => Ui(() =>
    {
        if (value is bool on)
            Preferences.Set(key, on);
        else
            Preferences.Set(key, (string)value);
        // Ui needs a result type, so the lambda returns a dummy 0.
        return 0;
    });

    [Fact]
    public void J01_Start_ShowsServerMenusLogoSocialButtonsAndColour()
    {
        var menu = Do("menu");

        Assert.Contains("1. {f015} Inicio <", menu);
        Assert.Contains("8. {f001} Reproductor", menu);
        Assert.Contains($"header image: {app.Base}/img/logo.png", menu);
        // Counts the lines that begin with "footer [", so exactly four footer buttons must be
        // shown.
        Assert.Equal(4, menu.Split('\n').Count(l => l.StartsWith("footer [")));
        // The fixture wrote #1E88E5 into info_app.color_primario, so this checks that the server's
        // colour reached the app's Primary resource.
        Assert.Equal(Color.FromArgb("#1E88E5"), Ui(() => Application.Current!.Resources["Primary"]));
    }

    [Fact]
    public void J02_FooterButtons_OpenTheSocialPages()
    {
        // Lines printed before this mark are ignored, so earlier tests' output cannot satisfy
        // these asserts.
        int mark = app.Mark;
        Do("tap {f09a}");
        Do("tap {f167}");

        Assert.Contains("[open] https://www.facebook.com/radioonline157", app.Printed(mark));
        Assert.Contains("[open] https://www.youtube.com/@radioonline157", app.Printed(mark));
    }

    [Fact]
    public void J03_Home_ShowsNowPlaying_NotifiesNewSong_AndItsActionPausesTheStream()
    {
        var home = Go("Inicio");
        Assert.DoesNotContain("REPRODUCIENDO AHORA", home);
        string before = home.Value("songName");
        Do("tap btnReproductor");
        // Mark 0 searches every line printed so far; the notification comes after playback starts,
        // so this polls for up to 10 s.
        Assert.True(app.WaitFor(() => app.Printed(0).Any(l => l.StartsWith("[notification 1337]")), 10));
        // A null repeat interval means the notification is shown once, not scheduled to repeat.
        Assert.Null(LocalNotificationCenter.Current.LastShown!.Schedule.NotifyRepeatInterval);

        int mark = app.Mark;
        // The fixture makes each song 8 s long, so waiting 16 s crosses at least one song change.
        string now = Do("wait 16").Value("songName");
        Assert.NotEqual(before, now);
        // The same notification id is updated with the new title, the artist and an action with id
        // 100.
        Assert.True(app.WaitFor(() => app.Printed(mark).Contains($"[notification 1337] {now} — Carlos Vives [100 Pausar]"), 6));

        // Runs the notification's action 100, which must pause the stream and turn the home button
        // back to play.
        var screen = Do("action 100");
        Assert.Equal(MediaElementState.Paused, Stream);
        Assert.Equal("[▶]", screen.Value("btnReproductor"));
    }

    [Fact]
    public void J04_LiveStream_PlayPausesThePodcast_PauseStops_AndAutoplayPreference()
    {
        Go("Podcast");
        Do("item EpisodiosListView 1");
        // Starts the podcast so the next step can show that starting the stream pauses it.
        Do("tap controlButton");
        Assert.Equal(MediaElementState.Playing, App.mediaElementPodcast.CurrentState);

        Go("Inicio");
        Assert.Equal("[⏸]", Do("tap btnReproductor").Value("btnReproductor"));
        Assert.Equal(MediaElementState.Playing, Stream);
        Assert.Equal(MediaElementState.Paused, App.mediaElementPodcast.CurrentState);

        Do("tap btnReproductor");
        Assert.Equal(MediaElementState.Paused, Stream);

        // With autoplay on, opening Inicio again starts the stream without a tap; it is switched
        // back off at the end so later tests start paused.
        Pref("reproduccion_automatica", true);
        Go("Programas");
        Assert.Equal("[⏸]", Go("Inicio").Value("btnReproductor"));
        Assert.Equal(MediaElementState.Playing, Stream);
        Pref("reproduccion_automatica", false);
    }

    [Fact]
    public void J05_Home_SharesTheAppAndRatesItInTheStore()
    {
        Go("Inicio");
        int mark = app.Mark;
        Do("tap shareIcon");
        Do("tap heartIcon");
        // Answering No to the rating alert must open nothing; only the second, answered Si, may
        // open the store page.
        Do("answer No");
        Assert.DoesNotContain(app.Printed(mark), l => l.StartsWith("[open]"));
        Do("tap heartIcon");
        Do("answer Si");

        var printed = app.Printed(mark);
        Assert.Contains("[share] Compartir APP: Escucha Radio Online 157 en vivo desde tu celular: https://www.radioonline157.example/app", printed);
        Assert.Contains("[alert] Calificar APP: ¿Deseas calificar nuestra app y contarnos tu experiencia? [Si/No]", printed);
        Assert.Contains("[open] https://play.google.com/store/apps/details?id=com.radioonline.app157", printed);
    }

    [Fact]
    public void J06_LastSongs_ShowCoversAndTimes_AndARatingIsPostedWithItsMessage()
    {
        Go("Inicio");
        var sheet = Do("tap ÚLTIMAS");

        // A song with no cover shows the station logo instead of the nocover image.
        Assert.Contains($"image: {app.Base}/img/logo.png", sheet);
        Assert.DoesNotContain("nocover.png", sheet);
        // Times in the sheet use a 12-hour clock with AM or PM.
        Assert.Matches(@"\n\d\d:\d\d (AM|PM)\n", sheet);

        int mark = app.Mark;
        Do("tap likeButton-0");
        string toast = app.Printed(mark).Single(l => l.StartsWith("[toast]"));
        // The title is cut from between « and », so the vote is looked up under the same title the
        // toast names.
        string title = toast.Split('«', '»')[1];
        Assert.Equal($"[toast] ¡Te gusta «{title}»! Gracias por tu voto.", toast);
        // Exactly one like under that title: earlier tests must not have liked this song.
        Assert.Equal(1, app.Server.Votes[title]["like"]);
    }

    [Fact]
    public void J07_CarMode_PlaysShowsTheSongSetsVolumeRefreshes_AndRemembersPlaying()
    {
        string song = Go("Inicio").Value("songName");
        var car = Do("tap {f1b9}");
        Assert.Equal(song, car.Value("songName"));
        Assert.Equal(MediaElementState.Playing, Stream);

        // The slider value goes straight to the streaming player's volume; the compare allows two
        // decimal places.
        Do("slide volumeControl 0.3");
        Assert.Equal(0.3, App.mediaElementStreaming.Volume, 2);

        int mark = app.Mark;
        string now = Do("wait 16").Value("songName");
        Assert.NotEqual(song, now);
        // While this screen is open each song change prints notification 1000 with the song and
        // the artist.
        Assert.Contains($"[notification 1000] Canción actual: {now} — Artista: Carlos Vives", app.Printed(mark));

        // Leaving this screen while the stream plays stores reproduccion_automatica as true.
        Do("back");
        Assert.True(Ui(() => Preferences.Get("reproduccion_automatica", false)));
        Do("tap {f1b9}");
        Do("tap btnReproductor");
        // Leaving after pausing stores it as false.
        Do("back");
        Assert.False(Ui(() => Preferences.Get("reproduccion_automatica", true)));

        mark = app.Mark;
        Do("wait 16");
        // With the stream paused, 16 s of song changes print no notification 1000.
        Assert.DoesNotContain(app.Printed(mark), l => l.StartsWith("[notification 1000]"));
    }

    [Fact]
    public void J08_Home_RegistersThePushTokenWithTheServer()
    {
        // Blocks on the token so the test can look it up among the devices the server has
        // registered.
        string token = CrossFirebaseCloudMessaging.Current.GetTokenAsync().Result;

        // Registration runs apart from the test, so this polls for up to 5 s.
        Assert.True(app.WaitFor(() => app.Server.Devices.ContainsKey(token), 5));
        Assert.Equal(DeviceInfo.Current.Name, app.Server.Devices[token]["devicename"]);
    }

    [Fact]
    public void J09_SleepTimer_StopsThePlayersResetsAndClosesOnceItsTimeHasPassed()
    {
        Go("Inicio");
        Do("tap btnReproductor");
        Pref("temporizador", true);
        // The due time uses the yyyy-MM-dd HH:mm:ss format; ten minutes ahead is not yet due, so
        // the app must not quit.
        Pref("tiempo_temporizador", DateTime.Now.AddMinutes(10).ToString("yyyy-MM-dd HH:mm:ss"));
        Do("wait 16");
        Assert.False(app.Phone.Quit);

        // A time one minute in the past is due at the next check within the 16 s wait.
        Pref("tiempo_temporizador", DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss"));
        Do("wait 16");

        Assert.True(app.Phone.Quit);
        Assert.Equal(MediaElementState.Stopped, Stream);
        Assert.False(Ui(() => Preferences.Get("temporizador", true)));
        // Once it fires, the timer turns itself off and its time is set to 2000-01-01.
        Assert.Equal("2000-01-01", Ui(() => Preferences.Get("tiempo_temporizador", "")));
    }

    [Fact]
    public void J10_Programmes_CurrentNextDayPickerAndDetail()
    {
        var page = Go("Programas");
        // The fixture's all-day programme is the current one, shown in capitals.
        Assert.Equal("AL AIRE TODO EL DÍA", page.Value("nombreProgramaActual"));
        Assert.Contains("colorTituloProgramaSiguiente: A continuación", page);
        Assert.NotEqual("", page.Value("nombreProgramaSiguiente"));

        // Picks Saturday (6) unless today is Saturday, then Sunday (7), so the picked day always
        // differs from today.
        var (number, day) = DateTime.Now.DayOfWeek == DayOfWeek.Saturday ? (7, "Domingo") : (6, "Sábado");
        var rows = Do($"pick dayPicker {number}").Rows("ProgramasListView");
        Assert.True(rows.Count > 1);
        // Every row ends with "| " and the picked day, so the picker filtered the list to that
        // day.
        Assert.All(rows, r => Assert.EndsWith("| " + day, r));

        var detail = Do("item ProgramasListView 2");
        Assert.Equal(day, detail.Value("dia"));
        // Row text is fields joined by " | " with the name first; the detail of item 2 must name
        // the second row's programme.
        Assert.Equal(rows[1].Split(" | ")[0], detail.Value("nombre"));

        // Coming back from a detail keeps the picked day's list unchanged.
        Assert.Equal(rows, Do("back").Rows("ProgramasListView"));
        Assert.Equal("AL AIRE TODO EL DÍA", Do("tap nombreProgramaActual").Value("nombre"));
    }

    [Fact]
    public void J11_Podcasts_PageOnUntilTheEnd_AndACategoryFiltersUntilTappedAgain()
    {
        var page = Go("Podcast");
        Assert.Equal("Historias de la Radio", page.Value("titulo"));
        Assert.Equal(new[] { "Salsa", "Vallenato", "Rock" }, page.Rows("CategoriasCollectionView"));
        Assert.Equal(3, page.Rows("EpisodiosListView").Count);

        var counts = new List<int>();
        for (int i = 0; i < 6 && !page.Contains("[- Fin del listado -] (disabled)"); i++)
            counts.Add((page = Do("tap loadMore")).Rows("EpisodiosListView").Count);
        // Three rows per page: 3 becomes 6, 9 and 11; the short last page does not end the list,
        // and the next tap adds nothing and shows the disabled end label. The loop stops there or
        // after six taps.
        Assert.Equal(new[] { 6, 9, 11, 11 }, counts);
        var latest = page.Rows("EpisodiosListView");

        page = Do("tap Salsa");
        counts = new List<int> { page.Rows("EpisodiosListView").Count };
        for (int i = 0; i < 6 && !page.Contains("[- Fin del listado -] (disabled)"); i++)
            counts.Add((page = Do("tap loadMore")).Rows("EpisodiosListView").Count);
        // The fixture's four extra salsa episodes make the salsa list page as 3, 6, 7 and then the
        // end.
        Assert.Equal(new[] { 3, 6, 7, 7 }, counts);
        Assert.All(page.Rows("EpisodiosListView"), r => Assert.EndsWith("| Salsa", r));

        // Tapping the active category again clears the filter: three rows again, not all salsa.
        var all = Do("tap Salsa").Rows("EpisodiosListView");
        Assert.Equal(3, all.Count);
        Assert.Contains(all, r => !r.EndsWith("| Salsa"));
        // After clearing, paging starts over from the first page of the whole list.
        Assert.Equal(latest.Take(6), Do("tap loadMore").Rows("EpisodiosListView"));
    }

    [Fact]
    public void J12_Episode_PlaysSeeksSkips_AndDownloadsTellingTheServer()
    {
        Go("Inicio");
        // The stream must be playing so the later assert can show the episode paused it.
        if (Stream != MediaElementState.Playing)
            Do("tap btnReproductor");
        Go("Podcast");
        Do("tap Rock");
        var episode = Do("item EpisodiosListView 2");
        Assert.Equal("El rock en español de los noventa", episode.Value("titulo"));

        Do("tap controlButton");
        Assert.Equal(MediaElementState.Playing, App.mediaElementPodcast.CurrentState);
        Assert.Equal(MediaElementState.Paused, Stream);

        // 75 s is shown as 00:01:15.
        Assert.Equal("00:01:15", Do("slide sliderControl 75").Value("currentTime"));
        Assert.InRange(App.mediaElementPodcast.Position.TotalSeconds, 75, 78);
        Do("tap backwardButton");
        // The backward button moves 10 s back and the forward button 10 s on; each range allows up
        // to 3 s of play between steps.
        Assert.InRange(App.mediaElementPodcast.Position.TotalSeconds, 65, 68);
        Do("tap forwardButton");
        Assert.InRange(App.mediaElementPodcast.Position.TotalSeconds, 75, 78);
        Assert.Equal("[▶]", Do("tap controlButton").Value("controlButton"));

        int mark = app.Mark;
        Do("tap {f019}");
        Do("answer Ok");
        Assert.Contains("[alert] ¡Descarga exitosa!: El Podcast se descargó de manera exitosa en la carpeta de descargas. [Ok]", app.Printed(mark));
        // The file lands in Home's Downloads folder, named after the episode's title.
        Assert.True(File.Exists(Path.Combine(app.Home, "Downloads", "El rock en español de los noventa.wav")));
        Assert.Equal(1, app.Server.Downloads[103]);
    }

    [Fact]
    public void J13_News_PageOnFilterAndOpenAnArticleWithBackAndForward()
    {
        var page = Go("Noticias");
        Assert.Equal(new[] { "Música", "Ciudad", "Deportes" }, page.Rows("CategoriesView"));
        Assert.Equal(3, page.Rows("MainNews").Count);

        var counts = new List<int>();
        for (int i = 0; i < 6 && !page.Contains("[- Fin del listado -] (disabled)"); i++)
            counts.Add((page = Do("tap loadMore")).Rows("MainNews").Count);
        // News pages by three: 3 becomes 6, then 7, then 7 with the disabled end label.
        Assert.Equal(new[] { 6, 7, 7 }, counts);

        var sports = Do("tap Deportes").Rows("MainNews");
        Assert.Equal(2, sports.Count);
        Assert.All(sports, r => Assert.Contains("Deportes", r));
        // A second tap on the active category clears the filter back to the first three rows.
        Assert.Equal(3, Do("tap Deportes").Rows("MainNews").Count);
        Assert.Equal(6, Do("tap loadMore").Rows("MainNews").Count);

        var article = Do("item MainNews 1");
        // The article opens in a web view at its address; the "web: " prefix is removed before
        // comparing.
        Assert.Equal("https://www.radioonline157.example/noticias/501", article.Value("webView").Replace("web: ", ""));
        Assert.Contains("webView", Do("tap Adelante"));
        Assert.Contains("MainNews: list:", Do("tap Atrás"));
        Assert.Equal(6, Do("tap loadMore").Rows("MainNews").Count);
    }

    [Fact]
    public void J14_Contact_ChannelsOpen_AndTheFormIsPostedAndCleared()
    {
        Go("Contacto");
        int mark = app.Mark;
        // Each channel prints one line of its own: a call, an email or an opened address.
        foreach (var channel in new[] { "Llamada", "Email", "Whatsapp", "Facebook", "Twitter" })
            Do("tap " + channel);
        Do("type nombre Ana Pérez");
        Do("type email ana@correo.com");
        Do("type mensaje Saludos a la cabina");
        var page = Do("tap Enviar");

        var printed = app.Printed(mark);
        Assert.Contains("[call] +576015550157", printed);
        Assert.Contains("[email] contacto@radioonline157.example: Contacto desde APP Radio Online 157 — Hola amigos de Radio Online 157...", printed);
        Assert.Contains(printed, l => l.StartsWith("[open] https://api.whatsapp.com/send?phone=573001234567&text=Hola amigos de Radio Online 157!"));
        Assert.Contains("[open] https://m.me/radioonline157", printed);
        Assert.Contains("[open] https://twitter.com/intent/tweet?text=@radioonline157 - ", printed);
        Assert.Contains("[toast] ¡Gracias por escribirnos! Te responderemos pronto.", printed);
        Assert.Equal("Saludos a la cabina", app.Server.ContactMessages.Last()["mensaje"]);
        // After sending, the name field is empty: the quoted text is empty and its placeholder
        // follows in parentheses.
        Assert.Equal("\"\" (Nombre (*))", page.Value("nombre"));
    }

    [Fact]
    public void J15_VoiceMessage_RecordsPlaysCancels_AndSendsWithTheName()
    {
        Go("Mensaje");
        Do("tap recordButton");
        var recording = Do("wait 2");
        // After two seconds of recording the timer label reads between 25 and 28, and the progress
        // bar has moved off 0%.
        Assert.InRange(int.Parse(recording.Value("timerLabel")), 25, 28);
        Assert.NotEqual("progress: 0%", recording.Value("progressBar"));
        Do("tap recordButton");
        // The second tap stopped recording; this third tap plays the recording back and shows the
        // pause glyph.
        Assert.Equal("[⏸]", Do("tap recordButton").Value("recordButton"));
        Assert.Equal(MediaElementState.Playing, App.mediaElementGrabacion.CurrentState);
        Do("tap recordButton");
        Assert.Equal(MediaElementState.Paused, App.mediaElementGrabacion.CurrentState);

        int mark = app.Mark;
        // Cancelling discards the recording, restores the record button's first glyph and prints
        // the cancel toast.
        Assert.Equal("[{f130}]", Do("tap Cancelar").Value("recordButton"));
        Assert.Contains("[toast] La grabación se canceló y no se envió.", app.Printed(mark));

        Do("tap recordButton");
        Do("wait 1");
        Do("tap recordButton");
        Do("tap Enviar");
        Do("type inputNombre Ana");
        Do("type inputEmail ana@correo.com");
        int sent = app.Server.RecordedMessages.Count;
        Do("tap Enviar");
        Assert.Contains("[toast] La grabación se envió con éxito a Radio Online 157", app.Printed(mark));
        Assert.Equal(sent + 1, app.Server.RecordedMessages.Count);
        // A file over 8000 bytes shows that real audio was recorded and uploaded.
        Assert.True(new FileInfo(app.Server.RecordedMessages.Last()).Length > 8000);
    }

    [Fact]
    public void J16_Notifications_ListDetailAndMoreInformation()
    {
        var rows = Go("Notificaciones").Rows("NotificacionesListView");
        Assert.Equal(3, rows.Count);
        // The first of the three rows is the new-episode notification.
        Assert.StartsWith("Nuevo episodio del podcast", rows[0]);

        var detail = Do("item NotificacionesListView 2");
        Assert.Equal("¡Concierto gratis este sábado!", detail.Value("labelTitulo"));
        Assert.Equal($"image: {app.Base}/img/concierto.png", detail.Value("imgImagen"));
        // The in-app browser is titled with the notification's title and opens its link.
        var browser = Do("tap Más Información");
        Assert.Contains("== ¡Concierto gratis este sábado! ==", browser);
        Assert.Equal("web: https://www.radioonline157.example/eventos?id=concierto&ref=app", browser.Value("webView"));
    }

    [Fact]
    public void J17_PushNotificationTapped_OpensItsLinkOrItsDetail()
    {
        Go("Inicio");
        // A push with web_url opens the browser at that address with its query string, & and all,
        // unchanged.
        var browser = Do("notify title=\"Gran oferta\" web_url=https://www.radioonline157.example/promo?a=1&b=2");
        Assert.Contains("== Gran oferta ==", browser);
        Assert.Equal("web: https://www.radioonline157.example/promo?a=1&b=2", browser.Value("webView"));

        Go("Inicio");
        // A push without web_url but with notification_id opens the detail page with its
        // description.
        var detail = Do("notify title=Aviso description=\"Hoy hay concierto\" notification_id=77");
        Assert.Equal("Hoy hay concierto", detail.Value("labelDescripcion"));
    }

    [Fact]
    public void J18_MusicPlayerView_OpensFromItsMenuItem()
    {
        Assert.Contains("Welcome to .NET MAUI!", Go("Reproductor"));
    }
}
