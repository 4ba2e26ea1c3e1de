// Stand-in for The49.Maui.BottomSheet, which no registry here serves: a sheet that slides up over
// the current page. Here it is shown over the current page as a modal page.
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("https://schemas.the49.com/dotnet/2023/maui", "The49.Maui.BottomSheet")]

namespace The49.Maui.BottomSheet;

public abstract class Detent
{
}

public class ContentDetent : Detent
{
}

public class BottomSheet : ContentView
{
    ContentPage? host;

    public IList<Detent> Detents { get; } = new List<Detent>();

    public Task ShowAsync(bool animated = true)
    {
        host = new ContentPage { Content = this };
        return Application.Current!.Windows[0].Page!.Navigation.PushModalAsync(host, animated);
    }
}
