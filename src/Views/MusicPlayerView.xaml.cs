/*
 * Code-behind for a MAUI page whose layout and content come entirely from its XAML markup.
 */
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core;
using System.Net.Http;
using The49.Maui.BottomSheet;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.Maui.Graphics.Platform;
using Plugin.Maui.Audio;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Json;


namespace RadioOnline.Views;

public partial class MusicPlayerView : ContentPage
{
    public MusicPlayerView()
    {
        // Must run first, because elements named in the XAML stay null until this call builds
        // them.
        InitializeComponent();
    }
}
