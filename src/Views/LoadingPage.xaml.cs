
/*
 * Shows a loading spinner tinted with the color string in App._color_primario, parsed as ARGB hex.
 */
namespace RadioOnline.Views;

public partial class LoadingPage : ContentPage
{
    public LoadingPage()
    {
        InitializeComponent();
        mainActivityIndicator.Color = Color.FromArgb(App._color_primario);
    }
}
