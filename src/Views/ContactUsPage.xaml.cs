using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel.Communication;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;

namespace RadioOnline.Views;

public partial class ContactUsPage : ContentPage
{
    public ContactUsPage()
	{
		InitializeComponent();

        // Each button is added only when its channel value is non-empty, so unconfigured channels
        // never appear.
        if (!string.IsNullOrEmpty(App._telefono))
            AddButtonToStack(stackMediosTradicionales, "\uf095", "FontAwesome", "Llamada", (Color)Application.Current.Resources["colorTelefono"], TapLlamada);

        if (!string.IsNullOrEmpty(App._email))
            AddButtonToStack(stackMediosTradicionales, "\uf0e0", "FontAwesome", "Email", (Color)Application.Current.Resources["colorEmail"], TapEmail);
        
        // Social buttons go into the outer stack, below the row of phone and email buttons, in the
        // order added here.

        if (!string.IsNullOrEmpty(App._whatsapp))
            AddButtonToStack(stackRedesSociales, "\uF232", "FontAwesomeBrands", "Whatsapp", (Color)Application.Current.Resources["colorWhatsapp"], TapWhatsapp);

        if (!string.IsNullOrEmpty(App._facebook))
            AddButtonToStack(stackRedesSociales, "\uf39e", "FontAwesomeBrands", "Facebook", (Color)Application.Current.Resources["colorFacebook"], TapFacebook);

        if (!string.IsNullOrEmpty(App._twitter))
            AddButtonToStack(stackRedesSociales, "\uf099", "FontAwesomeBrands", "Twitter", (Color)Application.Current.Resources["colorTwitter"], TapTwitter);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
    }

    /// <summary>
    /// Builds a coloured Frame whose label is an icon glyph in the given font family, then the
    /// caption; tapping it runs tapAction.
    /// </summary>
    private void AddButtonToStack(StackLayout stack, string icon, string familyIcon, string text, Color color, Action tapAction)
    {
        var frame = new Frame
        {
            Padding = 10,
            BackgroundColor = color,
            CornerRadius = 5
        };
        // Crear el ícono y el texto
        var label = new Label
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span { Text = icon, FontFamily = familyIcon, TextColor = Colors.White },
                    new Span { Text = " " + text, TextColor = Colors.White }
                }
            }
        };

        frame.Content = label;

        // Agregar un TapGestureRecognizer para manejar el clic
        var tapGesture = new TapGestureRecognizer
        {
            Command = new Command(tapAction)
        };
        frame.GestureRecognizers.Add(tapGesture);

        // Agregar el Frame al StackLayout
        stack.Children.Add(frame);
    }

    private void TapLlamada()
    {
        // Acción al tocar el botón
        if (PhoneDialer.Default.IsSupported)
            PhoneDialer.Default.Open(App._telefono);
    }

    /// <summary>
    /// Nothing is opened when the device cannot compose mail; the tap just does nothing.
    /// </summary>
    private async void TapEmail()
    {
        // Acción al tocar el botón
        if (Email.Default.IsComposeSupported)
        {
            string subject = "Contacto desde APP " + App._titulo_app;
            string body = "Hola amigos de " + App._titulo_app + "...";
            string[] recipients = new[] { App._email };

            var message = new EmailMessage
            {
                Subject = subject,
                Body = body,
                BodyFormat = EmailBodyFormat.PlainText,
                To = new List<string>(recipients)
            };

            await Email.Default.ComposeAsync(message);
        }
    }

    private async void TapFacebook()
    {
        // Invalid URIs or a missing browser throw inside this async void handler; the empty catch
        // keeps that from ending the app.
        try
        {
            // Only this exact prefix is removed; any other form of page address is passed through
            // whole into the m.me link.
            var pageId = App._facebook.Replace("https://www.facebook.com/", "");
            var uri = new Uri($"https://m.me/{pageId}");
            await Browser.Default.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception)
        {
        }
    }

    private async void TapTwitter()
    {
        try
        {
            var pageId = App._twitter.Replace("https://www.twitter.com/", "");
            var uri = new Uri($"https://twitter.com/intent/tweet?text=@{pageId}%20-%20");
            await Browser.Default.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception)
        {
        }
    }

    private async void TapWhatsapp()
    {
        try
        {
            // Crear un objeto Uri para abrir una conversación en WhatsApp
            var uri = new Uri($"https://api.whatsapp.com/send?phone={App._whatsapp}&text=Hola%20amigos%20de%20{Uri.EscapeDataString(App._titulo_app)}!%20Me%20gustar%C3%ADa%20obtener%20informaci%C3%B3n%20sobre%20...");

            // Abrir la URL generada
            await Browser.Default.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception)
        {
        }
    }

    private async void FormButton_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // Phone (celular) is optional, so it is left out of the required check; its Text may
            // be null and is still sent as a form field.
            if (string.IsNullOrWhiteSpace(nombre.Text) || string.IsNullOrWhiteSpace(email.Text) || string.IsNullOrWhiteSpace(mensaje.Text))
            {
                App.mostrarNotificacionGlobal("Por favor, completa todos los campos.");
                return;
            }

            string emailPattern = @"^[\w\.+-]+@([\w-]+\.)+[\w-]{2,}$";

            // The final label needs at least 2 characters, and the part before '@' may hold '.',
            // '+' and '-' besides letters and digits.
            if (!Regex.IsMatch(email.Text, emailPattern))
            {
                App.mostrarNotificacionGlobal("Por favor, introduce un email válido.");
                return;
            }

            var url = App._apiUrl + "/mobile/contactForm";

            // Datos que deseas enviar en el cuerpo de la solicitud
            var formContent = new Dictionary<string, string>
            {
                { "radio", App._radioId },
                { "nombre", nombre.Text },
                { "email", email.Text },
                { "celular", celular.Text },
                { "mensaje", mensaje.Text },
                { "platform", DeviceInfo.Current.Platform.ToString() },
                { "os", DeviceInfo.Current.VersionString },
                { "devicename", DeviceInfo.Current.Name },
                { "manufacturer", DeviceInfo.Manufacturer }
            };

            using (var httpClient = new HttpClient())
            {
                // Añadir el encabezado "X-API-KEY" con el valor del secreto
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);

                // Crear el contenido de la solicitud como FormUrlEncodedContent
                var content = new FormUrlEncodedContent(formContent);

                // Hacer la solicitud POST con el contenido del cuerpo
                var response = await httpClient.PostAsync(url, content);

                // Leer el contenido de la respuesta
                var jObject = JObject.Parse(await response.Content.ReadAsStringAsync());
                // The hard cast throws when the response JSON has no "status" key; the outer catch
                // then tells the user that the message was not sent.
                var status = (Boolean)jObject["status"];
                var message = (string)jObject["message"];

                // Verificar si la solicitud fue exitosa (código de estado 200-299)
                if (response.IsSuccessStatusCode && status)
                {
                    // Fields are cleared only after a confirmed send, so a failed post never loses
                    // what the listener typed.
                    nombre.Text = "";
                    email.Text = "";
                    celular.Text = "";
                    mensaje.Text = "";
                    App.mostrarNotificacionGlobal(message);
                    return;
                }

                // A refused form keeps what the listener typed and shows the server's reason.
                App.mostrarNotificacionGlobal(message);
            }
        }
        catch (Exception ex)
        {
            // Network, parse and cast failures all end here: the fields are kept and the listener
            // is told that the message was not sent.
            Console.WriteLine("Error en contactForm: " + ex);
            App.mostrarNotificacionGlobal("Se presentó un error al enviar el mensaje.");
        }
    }
}
