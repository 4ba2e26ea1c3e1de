/*
 * Loads a podcast's header, latest episodes and categories from the app's API, then pages through
 * more episodes, either unfiltered or for one category. infoPodcast fills the header and the bound
 * episode collection, and binds the categories. OnLoadMoreClicked requests the next page from the
 * shared fields selectedCategory, counterPage and restartPage. A category tap resets those fields
 * and calls OnLoadMoreClicked itself. Tapping an episode opens its detail page with the podcast
 * title.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Alerts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RadioOnline.Models;

namespace RadioOnline.Views;

public partial class PodcastPage : ContentPage
{
    /// <summary>
    /// Holds the latest batch of episodes from either endpoint, and is set to null before each
    /// load-more request.
    /// </summary>
    private JToken lastEpisodies;
    private JToken categories;
    /// <summary>
    /// The highlighted category frame, used to restore its colour when another one is tapped and to
    /// detect a second tap on the same category.
    /// </summary>
    private Frame previousSelectedFrame;

    /// <summary>
    /// Sent as the category query value, and a null value interpolates as an empty string, meaning
    /// all episodes.
    /// </summary>
    public string selectedCategory;

    public int counterPage;

    /// <summary>
    /// When true and a category is set, load more runs the two-step page sequence traced in
    /// OnLoadMoreClicked instead of incrementing.
    /// </summary>
    public bool restartPage;

    /// <summary>
    /// Bound to the list view in the constructor, so each Add or Clear here updates the list on
    /// screen.
    /// </summary>
    ObservableCollection<Episodios> episodios = new ObservableCollection<Episodios>();

    public PodcastPage()
    {
        InitializeComponent();
        EpisodiosListView.ItemsSource = episodios;
        mainActivityIndicator.Color = Color.FromArgb(App._color_primario);
        mainActivityIndicator2.Color = Color.FromArgb(App._color_primario);
        loadMore.BackgroundColor = Color.FromArgb(App._color_primario);
    }

    protected override void OnAppearing()
    {
        // Runs on every appearance, also when returning from the detail page, so the list is
        // cleared before the latest episodes are added again.
        episodios.Clear();
        infoPodcast();
    }

    private async Task infoPodcast()
    {
        mainActivityIndicator.IsRunning = true;
        // The latest episodes are the unfiltered list, so paging starts over with no category.
        selectedCategory = null;
        counterPage = 0;
        restartPage = false;
        loadMore.Text = "- Cargar más -";
        loadMore.BackgroundColor = Color.FromRgba(App._color_primario);
        loadMore.IsEnabled = true;

        try
        {
            string apiUrl = $"{App._apiUrl}/mobile/infoPodcast?radio={App._radioId}";

            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);

            var response = await httpClient.GetAsync(apiUrl);
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());

            bool status = (bool)json["status"];
            string message = (string)json["message"];

            // The header and lists change only when both the HTTP status and the JSON status flag
            // succeed, and the indicators are hidden in every case.
            if (response.IsSuccessStatusCode && status)
            {
                imagen.Source = json["data"]["podcast"]["imagen"].ToString();
                titulo.Text = json["data"]["podcast"]["titulo"].ToString();
                descripcion.Text = json["data"]["podcast"]["descripcion"].ToString();

                lastEpisodies = json["data"]["episodios"];

                AddEpisodiesToGrid(lastEpisodies);

                categories = json["data"]["categorias"];

                AddCategories(categories);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error en Metadata: " + ex?.ToString());
        }

        mainActivityIndicator.IsRunning = false;
        mainActivityIndicator.IsVisible = false;
        loadMore.IsVisible = true;
    }

    private void AddEpisodiesToGrid(JToken episodies)
    {
        // Each JSON object becomes an Episodios, and the items are appended after those already
        // shown.
        var episodioItems = episodies.ToObject<List<Episodios>>();

        foreach (var episodio in episodioItems)
        {
            episodios.Add(episodio);
        }
    }

    private void AddCategories(JToken categories)
    {
        var categoriasItems = categories.ToObject<List<CategoriasPodcast>>();

        foreach (var item in categoriasItems)
        {
            // Each category gets the primary colour before binding, which is the unselected look
            // that a tap later replaces with black.
            item.BackgroundColor = Color.FromArgb(App._color_primario);
        }

        CategoriasCollectionView.ItemsSource = categoriasItems;
        categoriasLabel.IsVisible = true;
    }

    private void EpisodiosListView_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        Episodios selectedEpisode = e.Item as Episodios;

        // Passes null, the tapped episode and the podcast title shown in the header.
        Navigation.PushAsync(new PodcastDetailPage(null, selectedEpisode, titulo.Text.ToString()));
    }

    private async void OnLoadMoreClicked(object sender, EventArgs e)
    {
        lastEpisodies = null;
        loadMore.IsVisible = false;
        mainActivityIndicator2.IsRunning = true;

        // After a category tap, counterPage is 0 and restartPage is true, so the first call sets
        // 999999 and requests page=999999. The next click sees 999999, requests page 1 and clears
        // restartPage, and later clicks request 2, 3 and so on. Without a category, each click
        // simply increments, giving 1, 2 and onward.
        if (selectedCategory != null && restartPage)
        {
            if (counterPage == 999999){
                counterPage = 1;
                restartPage = false;
            }else{
                counterPage = 999999;
            }
        }
        else
        {
            counterPage++;
        }

        try
        {
            // With no category this yields "category=&page=N".
            string apiUrl = $"{App._apiUrl}/mobile/getMorePodcast?radio={App._radioId}&category={selectedCategory}&page={counterPage}";

            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);

            var response = await httpClient.GetAsync(apiUrl);
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());

            bool status = (bool)json["status"];
            string message = (string)json["message"];

            if (response.IsSuccessStatusCode && status)
            {
                lastEpisodies = json["data"]["morePodcast"];

                // An empty array or a non-array value ends paging: the button stays visible but
                // disabled and greyed until a category tap or infoPodcast restores it.
                if (lastEpisodies.Type == JTokenType.Array && lastEpisodies.HasValues)
                {
                    loadMore.IsVisible = true;
                    loadMore.IsEnabled = true;
                    AddEpisodiesToGrid(lastEpisodies);
                }else{
                    loadMore.IsVisible = true;
                    loadMore.IsEnabled = false;
                    loadMore.BackgroundColor = Colors.LightGray;
                    loadMore.Text = "- Fin del listado -";
                }
            }
            else
            {
                // A failed status leaves the list and button text unchanged, and only the message
                // is logged.
                Console.WriteLine("Falló algo: " + message);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error en Metadata: " + ex?.ToString());
        }

        // Reached after success, a failed status or an exception, so the button always reappears.
        mainActivityIndicator2.IsRunning = false;
        loadMore.IsVisible = true;
    }

    public void mostrarNotificacion(string mensaje)
    {
        // The toast is built and shown on the main thread, so this can be called from any thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var cancellationTokenSource = new CancellationTokenSource();
            var toast = Toast.Make(mensaje, CommunityToolkit.Maui.Core.ToastDuration.Short, 14);
            toast.Show(cancellationTokenSource.Token);
        });
    }

    async void CategoriesOnFrameTapped(object sender, TappedEventArgs e)
    {
        var frame = sender as Frame;
        // The tapped frame is turned black at once, and the previous selection is reset further
        // down.
        frame.BackgroundColor = Colors.Black;

        if (frame.BindingContext is CategoriasPodcast tappedItem)
        {
            // Tapping the already selected category reloads the unfiltered show: the list is
            // emptied and infoPodcast refills it with the latest episodes and clears the category,
            // so later load-more calls page through all episodes.
            if (previousSelectedFrame == frame)
            {
                episodios.Clear();
                loadMore.IsVisible = false;
                mainActivityIndicator.IsVisible = true;
                categoriasStack.IsVisible = false;

                infoPodcast();
                categoriasStack.IsVisible = true;
            }else{

            // The previous frame is reset to the primary colour only when a different category is
            // chosen.
            if (previousSelectedFrame != null && previousSelectedFrame != frame)
            {
                previousSelectedFrame.BackgroundColor = Color.FromRgba(App._color_primario);
            }

            previousSelectedFrame = frame;

            loadMore.Text = "- Cargar más -";
            loadMore.BackgroundColor = Color.FromRgba(App._color_primario);
            restartPage = true;
            counterPage = 0;
            episodios.Clear();
            // The category id becomes the filter, and load more is then called directly with a
            // null sender to fetch that category's first page.
            selectedCategory = tappedItem.Id.ToString();
            OnLoadMoreClicked(null, EventArgs.Empty);
        }
            

        }
    }
}
