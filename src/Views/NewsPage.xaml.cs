/*
 * Loads a radio station's news from the API and shows it in two bound lists: news categories and
 * news items. Each time the page appears, the first request fills both lists with the categories
 * and the latest news and resets the paging state. The Load more button then asks getMoreNews for
 * further pages, using the shared counterPage, selectedCategory and restartPage fields. Tapping a
 * category frame highlights it and starts that category's paging through the same handler. Tapping
 * the highlighted frame again clears the filter and reloads everything.
 */
using RadioOnline.Models;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;

namespace RadioOnline.Views;

public partial class NewsPage : ContentPage
{
    /// <summary>
    /// Holds the last news array read from a response; the Load more handler reuses it for the
    /// moreNews array and clears it before each request.
    /// </summary>
    JToken lastNews;
    JToken categoriesNews;
    public ObservableCollection<CategoriasNews> TheCategories { get; } = new ObservableCollection<CategoriasNews>();
    public ObservableCollection<News> TheNews { get; } = new ObservableCollection<News>();
    /// <summary>
    /// The frame currently drawn in black; null when no category is selected, so the next tap on
    /// any frame counts as a new selection.
    /// </summary>
    private Frame previousSelectedFrame;
	public string selectedCategory;
	/// <summary>
	/// Page number sent to getMoreNews; a full load resets it to 0, so the first unfiltered Load
	/// more click asks for page 1.
	/// </summary>
	public int counterPage = 0;
	/// <summary>
	/// Set by a category tap; the next two Load more clicks then follow a special page sequence
	/// instead of plain increments.
	/// </summary>
	public bool restartPage = false;

	int counterPageNews = 1;
	public NewsPage()
	{
		InitializeComponent();
		// Binding once here means the later Clear and Add calls update both views directly.
		CategoriesView.ItemsSource= TheCategories;
		MainNews.ItemsSource	  = TheNews;
	}

	protected override void OnAppearing()
	{
		// Runs each time the page appears, so coming back from a detail page refetches all
		// categories and news.
		LoadNewsContent();
	}

	private async void LoadNewsContent() {
		TheCategories.Clear();
		TheNews.Clear();
		// The latest news are the unfiltered list, so paging starts over with no category.
		selectedCategory = null;
		counterPage = 0;
		restartPage = false;
		loadMore.Text = "Cargar más";
		loadMore.BackgroundColor = Color.FromRgba(App._color_primario);
		loadMore.IsEnabled = true;
		mainActivityIndicator.IsRunning = true;
		// The button stays hidden during the request and is shown again at the end, whether or not
		// the request succeeded.
		loadMore.IsVisible = false;
        try {
			string apiUrl = App._apiUrl + "/mobile/getNewsContent?radio=" + App._radioId;
			using (HttpClient httpClient = new HttpClient()) {
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);
				HttpResponseMessage response = await httpClient.GetAsync(apiUrl);
				string responseBody = await response.Content.ReadAsStringAsync();
				// The body is parsed before any status check, so a non-JSON body or a missing
				// status field ends up in the catch block, not the else branch.
				JObject responseJson = JObject.Parse(responseBody);
				var status = (bool)responseJson["status"];
				var message = (string)responseJson["message"];
				
				if (response.IsSuccessStatusCode && status) {
					categoriesNews = responseJson["data"]["categoriesNews"];
					PopulateCategories(categoriesNews);
					lastNews = responseJson["data"]["lastNews"];
					PopulateNews(lastNews);
				} else {
					System.Console.WriteLine("Error");
				}
			}
		} catch (Exception ex) {
			System.Console.WriteLine("Error en Metadata: " + ex);
		}
		mainActivityIndicator.IsRunning = false;
		loadMore.IsVisible = true;
	}

	private void PopulateCategories(JToken categoriesData) {
		// A category without an id or name throws here, and the try block in LoadNewsContent
		// catches it.
		foreach (var category in categoriesData) {
			TheCategories.Add(new CategoriasNews {
				Id 				= category["id"].ToString(),
				Categoria 		= category["name"].ToString(),
				BackgroundColor = Color.FromArgb(App._color_primario),
			});
		}
	}

	private void PopulateNews(JToken newsData) {
		foreach (var lastNews in newsData) {
			var newsImage		= lastNews["image"]["source_url"].ToString();
			// The date is parsed with the current culture and rewritten as the Spanish month name,
			// a two-digit day and the year.
			var newsDate 		= Convert.ToDateTime(lastNews["date"].ToString()).ToString("MMMM dd, yyyy", new System.Globalization.CultureInfo("es-ES"));
			// Category names are joined with " - ", so categories A and B give "A - B", and an
			// empty array gives "".
			var newsCategories	= string.Join(" - ", lastNews["categories"].Select(category => category["name"].ToString()));
			TheNews.Add(new News {
				Id 				= lastNews["id"].ToString(),
				Date 			= newsDate,
				Categories 		= newsCategories,
				Link 			= lastNews["link"].ToString(),
				Title 			= lastNews["title"].ToString(),
				Excerpt 		= lastNews["excerpt"].ToString(),
				Image 			= newsImage,
			});
		}
	}
	
	private async void OnLoadMoreClicked(object sender, EventArgs e) {
		lastNews = null;
		loadMore.IsVisible = false;
		mainActivityIndicator2.IsRunning = true;
		// Trace after a category tap, which sets counterPage to 0 and restartPage to true: the
		// first click sets 999999, the second sets 1 and clears restartPage, and later clicks send
		// 2, 3 and so on.
		if (selectedCategory != null && restartPage) {
			if (counterPage == 999999) {
				counterPage = 1;
				restartPage = false;
			} else {
				counterPage = 999999;
			}
		} else {
			counterPage++;
		}
		try
		{
			// With no category, selectedCategory is null and interpolates as an empty category
			// value.
			var apiUrl = $"{App._apiUrl}/mobile/getMoreNews?radio={App._radioId}&category={selectedCategory}&page={counterPage}";
			using (HttpClient httpClient = new HttpClient()) {
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);
				HttpResponseMessage response = await httpClient.GetAsync(apiUrl);
				string responseBody = await response.Content.ReadAsStringAsync();
				JObject responseJson = JObject.Parse(responseBody);
                var status = (bool)responseJson["status"];
                var message = (string)responseJson["message"];
				if (response.IsSuccessStatusCode && status)
				{
					lastNews = responseJson["data"]["moreNews"];
					// A moreNews value that is not an array, or is an empty array, ends the list:
					// the button is disabled and relabelled until a reload or a category tap
					// restores it.
					if (lastNews.Type == JTokenType.Array && lastNews.HasValues) {
						loadMore.IsVisible = true;
						loadMore.IsEnabled = true;
						PopulateNews(lastNews);
					} else {
						loadMore.IsVisible = true;
						loadMore.IsEnabled = false;
						loadMore.BackgroundColor = Colors.LightGray;
						loadMore.Text = "- Fin del listado -";
					}
				}
				else
				{
					System.Console.WriteLine("Falló algo: " + message);
				}
			}
		}
		catch (Exception ex)
		{
			System.Console.WriteLine("Error en Metadata: " + ex);
		}
		mainActivityIndicator2.IsRunning = false;
		// Made visible on every path, including after an exception.
		loadMore.IsVisible = true;
	}

	private void MainNews_ItemTapped(object sender, ItemTappedEventArgs e) {
        if (e.Item != null) {
			News theNews = e.Item as News;
			if (theNews != null){
				Navigation.PushAsync(new NewsDetailPage(theNews));
			}
		}
		((ListView)sender).SelectedItem = null; // Deselect item
    }

	private void CategoriesOnFrameTapped(object sender, TappedEventArgs e) {
		var frame = sender as Frame;
		var selectedCategoria = frame.BindingContext as CategoriasNews;
		if (selectedCategoria != null) {
			// A second tap on the selected frame removes the filter, because LoadNewsContent
			// resets selectedCategory and the paging fields.
			if (previousSelectedFrame == frame) {
				TheNews.Clear();
				loadMore.IsVisible = false;
				mainActivityIndicator.IsVisible = true;
				categoriasStack.IsVisible = false;
				// LoadNewsContent is not awaited, so the lines after it run as soon as its first
				// await yields.
				LoadNewsContent();
				categoriasStack.IsVisible = true;
				loadMore.BackgroundColor = Color.FromRgba(App._color_primario);
				System.Console.WriteLine("Es la misma categoría");
				frame.BackgroundColor = Color.FromRgba(App._color_primario);
				previousSelectedFrame = null;
			} else {
				if (previousSelectedFrame != null) {
					previousSelectedFrame.BackgroundColor = Color.FromRgba(App._color_primario);
				}
				frame.BackgroundColor = Colors.Black;
				previousSelectedFrame = frame;
				loadMore.Text = "- Cargar más -";
				loadMore.BackgroundColor = Color.FromRgba(App._color_primario);
				restartPage = true;
				counterPage = 0;
				TheNews.Clear();
				// The category Id becomes the query value, and the first page is requested by
				// calling the click handler directly, which never reads its sender.
				selectedCategory = selectedCategoria.Id.ToString();
				OnLoadMoreClicked(null, EventArgs.Empty);
			}
		}
	}
}
