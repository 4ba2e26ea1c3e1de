/*
 * Shows one notification's title, description and optional image, plus a button that, when there
 * is a link, opens the browser page through Shell with the title and link as query parameters.
 */
namespace RadioOnline.Views;

public partial class PushNotificationsDetailPage : ContentPage
{
	public string titulo = "";
    public string url = "";
	
	public PushNotificationsDetailPage(Models.Notificaciones notificacion)
	{
		InitializeComponent();
		
		titulo = notificacion.Titulo;
        url	 = notificacion.Url;
		Title = notificacion.Titulo;
		labelTitulo.Text = notificacion.Titulo;
		labelDescripcion.Text = notificacion.Descripcion;

		// Mostrar imagen si hay una URL válida
		if (!string.IsNullOrWhiteSpace(notificacion.Imagen))
		{
			imgImagen.IsVisible = true;
			imgImagen.Source = notificacion.Imagen;
		}
		
		// Mostrar botón si hay una URL válida
		if (!string.IsNullOrWhiteSpace(notificacion.Url))
		{
			btnUrl.IsVisible = true;
			// The handler is attached only when a link exists, so otherwise the button stays
			// hidden and inert.
			btnUrl.Clicked += goToUrl;
		}
	}
    
    private async void goToUrl(object sender, EventArgs e)
    {
	    try
	    {
		    // Any exception here is logged and swallowed, so navigation below is still attempted.
		    Routing.RegisterRoute("PushNotificationsBrowser", typeof(PushNotificationsBrowser));
	    }
	    catch (Exception ex)
	    {
		    Console.WriteLine("Error al registrar la ruta PushNotificationsBrowser: " + ex.Message);
	    }
	    // Escaping stops an & or ? in the title or link from breaking the query.
	    var ruta = $"PushNotificationsBrowser?notificationTitle={Uri.EscapeDataString(titulo ?? "")}&notificationUrl={Uri.EscapeDataString(url ?? "")}";
	    await Shell.Current.GoToAsync(ruta);
    }
}
