/*
 * Only loads the page's XAML; the page has no code behaviour of its own.
 */
namespace RadioOnline.Views;

public partial class NoInternetPage : ContentPage
{
    public NoInternetPage()
    {
        InitializeComponent();
    }
}
