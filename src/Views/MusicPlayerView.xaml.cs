using Microsoft.Maui.Controls;
using RadioOnline.ViewModel;
using RadioOnline.Model;
using static Android.Icu.Text.Transliterator;
using Android.Media;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core;
using System.Net.Http;
using The49.Maui.BottomSheet;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.Maui.Graphics.Platform;
using static Android.Content.ClipData;
using Plugin.Maui.Audio;
using static Plugin.Maui.Audio.AudioPlayer;
using Android.Graphics;
using Microsoft.Extensions.DependencyInjection;
using RadioOnline.Config;
using System.Net.Http.Json;


namespace RadioOnline.Views;

public partial class MusicPlayerView : ContentPage
{
    public MusicPlayerView()
    {
        // Builds the title and centred label declared in MusicPlayerView.xaml; without this call
        // the page appears blank and untitled.
        InitializeComponent();
    }
}
