// Stand-in for the CommunityToolkit.Maui package, which no registry here serves: the toast, the
// popup and the file saver type that the app calls. A toast is printed as one line, "[toast] <text>";
// a popup is shown over its page as a modal page. The media element is in MediaElement.cs.
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public interface IToast
    {
        string Text { get; }
        ToastDuration Duration { get; }
        Task Show(CancellationToken token = default);
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public class Toast : IToast
    {
        public string Text { get; private init; } = "";
        public ToastDuration Duration { get; private init; }
        public double TextSize { get; private init; }

        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) =>
            new Toast { Text = message, Duration = duration, TextSize = textSize };

        public Task Show(CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            Console.WriteLine("[toast] " + Text);
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui.Storage
{
    public interface IFileSaver
    {
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        ContentPage? host;

        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

        internal async Task Open(Page page)
        {
            host = new ContentPage { Content = this };
            await page.Navigation.PushModalAsync(host);
        }

        public void Close()
        {
            if (host != null)
            {
                var page = host;
                host = null;
                page.Navigation.PopModalAsync();
            }
        }
    }

    public static class PopupExtensions
    {
        public static void ShowPopup(this Page page, Popup popup) => _ = popup.Open(page);
    }
}
