/*
 * Builds the app's navigation shell from settings held in static App fields. The constructor first
 * loads the XAML. It then turns each entry of App._menus_app into a flyout item whose page is
 * created by reflection. Finally it puts a row of round social-link buttons in the flyout footer.
 * Only links whose App string is non-empty get a button, and each button's click handler opens
 * that same string with the system launcher. The App fields must be filled before AppShell is
 * constructed, because they are read only here.
 */
using RadioOnline.Models;
using RadioOnline.Views;
using RadioOnline.Controls;


namespace RadioOnline;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        // Menu items are added after InitializeComponent, so they are appended after any items
        // declared in XAML.
        GenerateMenuItems();
        GenerateSocialButtons();

    }

    private void GenerateMenuItems()
    {
        FlyoutItemIconFont flyoutItemIcon = new FlyoutItemIconFont();
        foreach (var menu in App._menus_app)
        {
            // Page names are resolved inside the RadioOnline.Views namespace; if no type matches,
            // pageType is null and Activator.CreateInstance throws, which aborts the whole shell
            // construction.
            Type pageType = Type.GetType("RadioOnline.Views." + menu.Pagina);
            // Each page is created once here, eagerly, and the DataTemplate below returns this
            // same instance every time the item is shown.
            Page page = Activator.CreateInstance(pageType) as Page;
            // Icono holds a hexadecimal code point: for example "F0A1" parses to 0xF0A1 (61601)
            // and becomes a one-character glyph string for the icon font.
            string iconGlyph = ((char)Convert.ToInt32(menu.Icono, 16)).ToString();
            flyoutItemIcon = new FlyoutItemIconFont
            {
                Title = menu.Label,
                IconGlyph = iconGlyph,
                Items =
                {
                    new ShellContent { Route= menu.Label, ContentTemplate = new DataTemplate(() => page) }
                }
            };

            this.Items.Add(flyoutItemIcon);
        }

    }

    private void GenerateSocialButtons()
    {
        var grid = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Padding = new Thickness(10),
            ColumnSpacing = 10 // Espacio entre botones
        };

        // Counts the buttons added so far; each visible button takes the next column, so a missing
        // link leaves no gap in the row.
        int columnIndex = 0;

        if (!string.IsNullOrEmpty(App._facebook))
        {
            // The background colour is parsed from App._color_primario as a hex colour string, and
            // the same parse is repeated for each button.
            var facebookButton = new Button
            {
                FontFamily = "FontAwesomeBrands",
                Text = "\uF09A", // Facebook
                FontAttributes = FontAttributes.Bold,
                FontSize = 20,
                WidthRequest = 50, // Ancho del botón
                HeightRequest = 50, // Alto del botón
                CornerRadius = 25, // Mitad del ancho/alto para hacer un círculo
                BackgroundColor = Color.FromArgb(App._color_primario), // Color de fondo
                TextColor = Colors.White // Color del ícono
            };
            facebookButton.Clicked += OnFacebookClicked;
            grid.Add(facebookButton);
            Grid.SetColumn(facebookButton, columnIndex);
            columnIndex++;
        }

        if (!string.IsNullOrEmpty(App._twitter))
        {
            var twitterButton = new Button
            {
                FontFamily = "FontAwesomeBrands",
                Text = "\uF099", // Twitter
                FontAttributes = FontAttributes.Bold,
                FontSize = 20,
                WidthRequest = 50,
                HeightRequest = 50,
                CornerRadius = 25,
                BackgroundColor = Color.FromArgb(App._color_primario),
                TextColor = Colors.White
            };
            twitterButton.Clicked += OnTwitterClicked;
            grid.Add(twitterButton);
            Grid.SetColumn(twitterButton, columnIndex);
            columnIndex++;
        }

        if (!string.IsNullOrEmpty(App._instagram))
        {
            var instagramButton = new Button
            {
                FontFamily = "FontAwesomeBrands",
                Text = "\uF16D", // Instagram
                FontAttributes = FontAttributes.Bold,
                FontSize = 20,
                WidthRequest = 50,
                HeightRequest = 50,
                CornerRadius = 25,
                BackgroundColor = Color.FromArgb(App._color_primario),
                TextColor = Colors.White
            };
            instagramButton.Clicked += OnInstagramClickedAsync;
            grid.Add(instagramButton);
            Grid.SetColumn(instagramButton, columnIndex);
            columnIndex++;
        }

        if (!string.IsNullOrEmpty(App._youtube))
        {
            var youtubeButton = new Button
            {
                FontFamily = "FontAwesomeBrands",
                Text = "\uF167", // YouTube
                FontAttributes = FontAttributes.Bold,
                FontSize = 20,
                WidthRequest = 50,
                HeightRequest = 50,
                CornerRadius = 25,
                BackgroundColor = Color.FromArgb(App._color_primario),
                TextColor = Colors.White
            };
            youtubeButton.Clicked += OnYoutubeClickedAsync;
            grid.Add(youtubeButton);
            Grid.SetColumn(youtubeButton, columnIndex);
            columnIndex++;
        }

        // Asegúrate de añadir una columna por cada botón
        for (int i = 0; i < columnIndex; i++)
        {
            // Columns are created only after all buttons are placed, one Auto column per button;
            // with no links at all, the footer is an empty grid.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        // Añade el grid con los íconos de redes sociales en la parte inferior del flyout
        this.FlyoutFooter = grid;
    }


    private async void OnFacebookClicked(object sender, EventArgs e)
    {
        // new Uri throws if App._facebook is not a valid absolute URI; this handler is only wired
        // up when the string is non-empty.
        await Launcher.OpenAsync(new Uri(App._facebook));
    }

    private async void OnTwitterClicked(object sender, EventArgs e)
    {
        await Launcher.OpenAsync(new Uri(App._twitter));
    }

    private async void OnInstagramClickedAsync(object sender, EventArgs e)
    {
        await Launcher.OpenAsync(new Uri(App._instagram));
    }

    private async void OnYoutubeClickedAsync(object sender, EventArgs e)
    {
        await Launcher.OpenAsync(new Uri(App._youtube));
    }
}
