using CommunityToolkit.Maui.Storage;
using Plugin.Maui.Audio;
using RadioOnline.Models;
using System.Linq;
using System.Net.Http;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Views;


namespace RadioOnline.Views;

public partial class PodcastDetailPage : ContentPage
{
    private bool isProgrammaticChange;
    private bool isDragging;
    private IDispatcherTimer timer;
    private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
    private IFileSaver fileSaver;
	private Episodios episodio;
	public PodcastDetailPage(IFileSaver fileSaver, Episodios episodio, string podcastTitle)
	{
		InitializeComponent();
		this.fileSaver = fileSaver;
		this.episodio = episodio;
		this.sliderControl.MinimumTrackColor = Color.FromRgba(App._color_primario);
		this.sliderControl.ThumbColor = Color.FromRgba(App._color_primario);
		this.controlButton.BackgroundColor = Color.FromRgba(App._color_primario);

		this.titulo.Text = episodio.Titulo;
		this.tituloPodcast.Text = podcastTitle;
		imagen.Source = episodio.Imagen;
		descripcion.Text = episodio.Descripcion;
		categoria.Text = episodio.Categoria;
		fecha.Text = episodio.Fecha;
		this.totalTime.Text = episodio.Duracion;
		// Throws FormatException unless Duracion is "HH:MM:SS". For example, "01:02:03" gives 3723
		// seconds.
		this.sliderControl.Maximum = ConvertToSeconds(episodio.Duracion);

		// The podcast player is one shared App-wide element, so it may still hold an episode from
		// an earlier visit. Sources are compared by their ToString() text.
		if (App.mediaElementPodcast.Source != null)
		{
			var currentSource = App.mediaElementPodcast.Source;
			var newSource = MediaSource.FromUri(episodio.Url);

			Console.WriteLine(currentSource.ToString());
			Console.WriteLine(newSource.ToString());

			// A different episode stops the old one, loads the new URL and resets speed to 1,
			// which matches the "1X" default label in the XAML.
			if (currentSource.ToString() != newSource.ToString())
			{
				App.mediaElementPodcast.Stop();
				App.mediaElementPodcast.Source = MediaSource.FromUri(episodio.Url);
				App.mediaElementPodcast.Speed = 1d;
			} else
			{
				// The same episode is kept as it is. The play and speed labels are restored from the
				// element's state so they match it.
				controlButton.Text = App.mediaElementPodcast.CurrentState == MediaElementState.Playing ? "⏸" : "▶";
				speedButton.Text = App.mediaElementPodcast.Speed.ToString(System.Globalization.CultureInfo.InvariantCulture) + "X";
			}
		} else
		{
			// On first use the element is created paused and sized 0×0. It is then added to the
			// layout so it is part of the visual tree without taking space.
			App.mediaElementPodcast.Source = MediaSource.FromUri(episodio.Url);
			App.mediaElementPodcast.ShouldAutoPlay = false;
			App.mediaElementPodcast.HeightRequest = 0;
			App.mediaElementPodcast.WidthRequest = 0;

			player.Children.Add(App.mediaElementPodcast);
		}

		// Timer to update progress

		timer = Dispatcher.CreateTimer();
		timer.Interval = TimeSpan.FromSeconds(1);
		// The timer polls the position once a second while the page is shown. The tick routes
		// through UpdateSliderInfo.
		timer.Tick += (s, e) => UpdateSliderInfo();
		timer.Start();

	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		timer.Start();
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		timer.Stop();
	}

	private async void UpdateSliderInfo()
	{
		MainThread.BeginInvokeOnMainThread(() =>
		{
			// While the listener drags the thumb, the position is left to the drag.
			if (isDragging)
				return;
			// The flag marks this slider update as code-driven, so OnSliderValueChanged does not
			// seek back to the position it just read.
			isProgrammaticChange = true;
			sliderControl.Value = App.mediaElementPodcast.Position.TotalSeconds;
			currentTime.Text = ConvertToTimeString(App.mediaElementPodcast.Position.TotalSeconds);
			isProgrammaticChange = false;
		});
	}
    private void btnReproductor_Clicked(object sender, EventArgs e)
    {
		// Play is offered only from Paused or Stopped. Other states, such as buffering, leave the
		// button unchanged.
		if (App.mediaElementPodcast.CurrentState == MediaElementState.Paused || App.mediaElementPodcast.CurrentState == MediaElementState.Stopped)
		{

			//Si hay un radio en vivo reproduciendose, lo paro.
			if (App.mediaElementStreaming.CurrentState == MediaElementState.Playing)
			{
				// Any playing live stream is paused first, so two streams never play at once.
				App.mediaElementStreaming.Pause();
			}


			App.mediaElementPodcast.Play();
            controlButton.Text = "⏸";

        } else if(App.mediaElementPodcast.CurrentState == MediaElementState.Playing)
		{
			App.mediaElementPodcast.Pause();
            controlButton.Text = "▶";
        }
    }


    private void OnSliderValueChanged(object sender, ValueChangedEventArgs e)
    {
        // Only user-made slider changes seek. Timer updates just refresh the label.
        if (!isProgrammaticChange) // Seek when the user moves the slider.
            App.mediaElementPodcast.SeekTo(TimeSpan.FromSeconds(e.NewValue));
		currentTime.Text = ConvertToTimeString(e.NewValue);
    }

    /// <summary>
    /// Rounds to whole seconds and splits into hours, minutes and seconds. For example, 3723.4
    /// gives "01:02:03".
    /// </summary>
    static string ConvertToTimeString(double totalSeconds)
    {
        // Round the total seconds to avoid floating-point issues
        int roundedSeconds = (int)Math.Round(totalSeconds);

        // Calculate hours, minutes, and seconds
        int hours = roundedSeconds / 3600;
        int remainingSeconds = roundedSeconds % 3600;
        int minutes = remainingSeconds / 60;
        int seconds = remainingSeconds % 60;

        // Format the time with leading zeros
        return $"{hours:D2}:{minutes:D2}:{seconds:D2}";
    }

    static int ConvertToSeconds(string timeString)
    {
        // Ensure the input is in the correct format
        string[] parts = timeString.Split(':');

        if (parts.Length != 3)
        {
            throw new FormatException("Invalid time format. Expected HH:MM:SS.");
        }

        // Parse hours, minutes, and seconds
        int hours = int.Parse(parts[0]);
        int minutes = int.Parse(parts[1]);
        int seconds = int.Parse(parts[2]);

        // Convert to total seconds
        return hours * 3600 + minutes * 60 + seconds;
    }

    private void sliderControl_DragStarted(object sender, EventArgs e)
    {
        isDragging = true;
        currentTime.FontSize = 26;
    }

    private void sliderControl_DragCompleted(object sender, EventArgs e)
    {
        isDragging = false;
        currentTime.FontSize = 14;
		// Releasing the slider always resumes playback, even if the episode was paused before the
		// drag.
		App.mediaElementPodcast.Play();
        controlButton.Text = "⏸";
    }

    private async void DownloadFileTapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
		
			var permissionStatus = await RequestStoragePermissionAsync();

			if (permissionStatus == PermissionStatus.Granted)
			{
            try
            {

				string fileUrl = episodio.Url;
				string fileName = GenerateFileName(episodio.Titulo, fileUrl);
				Console.WriteLine(fileName);

				// Intenta descargar el archivo
				using (HttpClient httpClient = new HttpClient())
				{
					// The player and buttons are hidden while downloading. They are shown again on
					// both the success and the exception paths.
					playerGrid.IsVisible = false;
					buttonsGrid.IsVisible = false;
					downloadGrid.IsVisible = true;
					downloadIndicator.IsVisible = true;
					downloadIndicator.IsRunning = true;
					
					HttpResponseMessage response = await httpClient.GetAsync(fileUrl);
					if (response.IsSuccessStatusCode)
					{
						// The whole file is buffered in memory before it is written.
						byte[] fileBytes = await response.Content.ReadAsByteArrayAsync();

                        // The target is the shared Downloads folder under external storage, which
                        // is Android-specific.
#if ANDROID
                        string fullPath = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, Android.OS.Environment.DirectoryDownloads);
#else
                        string fullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                        Directory.CreateDirectory(fullPath);
#endif
                        string filePath = Path.Combine(fullPath, fileName);

                        // Writing an existing name replaces that file.
                        File.WriteAllBytes(filePath, fileBytes);
                        await notifyDownloadPodcast();

						await DisplayAlert("¡Descarga exitosa!", "El Podcast se descargó de manera exitosa en la carpeta de descargas.", "Ok");

                        Console.WriteLine("Archivo descargado y guardado en: " + filePath);
					}
					else
					{
						await DisplayAlert("Error", "Se ha presentado un error al descargar el archivo. Verifique los permisos e intente de nuevo.", "Ok");

						Console.WriteLine("Error al descargar el archivo.");
					}
				}

				playerGrid.IsVisible = true;
				buttonsGrid.IsVisible = true;
				downloadGrid.IsVisible = false;
				downloadIndicator.IsVisible = false;
				downloadIndicator.IsRunning = false;
			}
			catch (Exception)
			{
				playerGrid.IsVisible = true;
				buttonsGrid.IsVisible = true;
				downloadGrid.IsVisible = false;
				downloadIndicator.IsVisible = false;
				downloadIndicator.IsRunning = false;
				await DisplayAlert("Error", "Se ha presentado un error al descargar el archivo. Verifique los permisos e intente de nuevo.", "Ok");
			}
		}
			else
			{
				await DisplayAlert("Error", "Permiso de almacenamiento no concedido.", "Ok");
			}

    }


	/// <summary>
	/// Removes file-name-invalid characters from the title, keeps at most 120 characters and
	/// appends the URL's extension. For example, title "A/B: C?" with ".../ep.mp3" gives "AB
	/// C.mp3". An empty title leaves only the extension.
	/// </summary>
	private string GenerateFileName(string title, string fileUrl)
	{
		// Define una lista de caracteres inválidos comunes para nombres de archivos
		char[] invalidFileNameBaseChars = Path.GetInvalidFileNameChars();
		char[] invalidFileNameExtraChars = new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
		char[] allInvalidChars = invalidFileNameBaseChars.Union(invalidFileNameExtraChars).ToArray();

		// Limpia el título eliminando cualquier carácter inválido
		string sanitizedTitle = new string(title.Where(ch => !allInvalidChars.Contains(ch)).ToArray());

		// Limitar la longitud del nombre del archivo para evitar problemas en rutas largas
		if (sanitizedTitle.Length > 120)
		{
			sanitizedTitle = sanitizedTitle.Substring(0, 120);
		}

		// Obtén la extensión del archivo desde la URL
		string extension = Path.GetExtension(fileUrl);

		// Combina el nombre sanitizado con la extensión original
		return $"{sanitizedTitle}{extension}";
	}
	public async Task<PermissionStatus> RequestStoragePermissionAsync()
    {
        var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
		// An already granted permission returns at once without prompting.
		if (status == PermissionStatus.Granted)
		{
			return status;
		}

		// On iOS a denial is returned as is, with no new prompt.
		if (status == PermissionStatus.Denied && DeviceInfo.Platform == DevicePlatform.iOS)
		{
			return status;
		}

		if (Permissions.ShouldShowRationale<Permissions.StorageWrite>())
		{
		}

		status = await Permissions.RequestAsync<Permissions.StorageWrite>();
        Console.WriteLine("Permisos: " + status.ToString());
		return status;
	}

    private void backwardButton_Clicked(object sender, EventArgs e)
    {
		double currentSeconds = App.mediaElementPodcast.Position.TotalSeconds;	
		// The position may go below zero near the start. The value is passed to SeekTo as is.
		currentSeconds -= 10;
        App.mediaElementPodcast.SeekTo(TimeSpan.FromSeconds(currentSeconds));
    }

    private void forwardButton_Clicked(object sender, EventArgs e)
    {
		double currentSeconds = App.mediaElementPodcast.Position.TotalSeconds;
		// The position is not capped at the duration, so the value is passed to SeekTo as is.
		currentSeconds += 10;
        App.mediaElementPodcast.SeekTo(TimeSpan.FromSeconds(currentSeconds));
    }

    /// <summary>
    /// The speed cycles 1 → 1.25 → 1.5 → 1.75 → 2 → 0.5 → 1. The current step is read from the
    /// label text, so any other text leaves the speed unchanged.
    /// </summary>
    private void speedButton_TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
		string speed = speedButton.Text;

		if (speed == "1X")
		{
			App.mediaElementPodcast.Speed = 1.25;
			speedButton.Text = "1.25X";
		} else if(speed == "1.25X")
		{
			App.mediaElementPodcast.Speed = 1.5;
            speedButton.Text = "1.5X";
        } 
		else if (speed == "1.5X")
		{
			App.mediaElementPodcast.Speed = 1.75;
            speedButton.Text = "1.75X";
        }
        else if (speed == "1.75X")
        {
            App.mediaElementPodcast.Speed = 2;
            speedButton.Text = "2X";
        }
        else if (speed == "2X")
        {
            App.mediaElementPodcast.Speed = 0.5;
            speedButton.Text = "0.5X";
        }
        else if (speed == "0.5X")
        {
            App.mediaElementPodcast.Speed = 1;
            speedButton.Text = "1X";
        }
    }

	/// <summary>
	/// Posts the radio, podcast and episode ids as form fields, with the API key in the X-API-KEY
	/// header. Any failure, including a non-JSON reply, is only logged.
	/// </summary>
	private async Task notifyDownloadPodcast()
	{
		try
		{
			string apiUrl = App._apiUrl + "/mobile/notifyDownloadPodcast";

			var postData = new Dictionary<string, string>
	{
		{ "radio", App._radioId },
		{ "podcast", episodio.Podcast.ToString() },
		{ "episodio", episodio.Id.ToString() }
	};

			using (var httpClient = new HttpClient())
			{
				httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);
				var formContent = new FormUrlEncodedContent(postData);
				var response = await httpClient.PostAsync(apiUrl, formContent);

				var responseJson = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
				bool status = (bool)responseJson["status"];
				string message = (string)responseJson["message"];

				if (response.IsSuccessStatusCode && status)
				{
				}
				else
				{
				}
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error en Metadata: " + ex);
		}
	} 
	
}
