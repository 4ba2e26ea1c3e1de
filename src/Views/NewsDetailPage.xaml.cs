/*
 * Shows one news item in a web view, titled with its Title and loading its Link. A progress bar is
 * visible only between navigation start and finish. Back steps through web history before leaving
 * the page.
 */
using RadioOnline.Models;

namespace RadioOnline.Views;

public partial class NewsDetailPage : ContentPage
{
    News newsItem;

    public NewsDetailPage(News newsItem)
    {
        InitializeComponent();

        this.newsItem = newsItem;


        Title = newsItem.Title;
        webView.Source = newsItem.Link;
    }
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // ProgressTo animates from the bar's current value to 0.9 over 900 ms, so a later
        // appearance starts from there.
        await progress.ProgressTo(0.9, 900, Easing.SpringIn);
    }
    private void webView_OnNavigating(object? sender, WebNavigatingEventArgs e)
    {
        progress.IsVisible = true;
    }

    private void webView_OnNavigated(object? sender, WebNavigatedEventArgs e)
    {
        progress.IsVisible = false;
    }

    private async void OnBackButtonClicked(object? sender, EventArgs e)
    {
        Console.WriteLine("Casa");
            if (webView.CanGoBack)
            {
                webView.GoBack();
            }
            else
            {
                await Navigation.PopAsync();
            }
    }

    private void OnForwardButtonClicked(object? sender, EventArgs e)
    {
        if (webView.CanGoForward)
        {
            webView.GoForward();
        }
    }
}
