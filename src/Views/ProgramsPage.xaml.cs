/*
 * Loads a radio station's schedule from a web API and shows the current program, the next program
 * and a list of programs for one weekday. The constructor binds the list to a shared observable
 * collection and selects today in the day picker. infoPrograms (called on appearing) fills the
 * current and next program frames, and fills the list only while the picker shows today. Changing
 * the picker fetches that day's programs and replaces the list. Day names go between the API's
 * English names and the picker's Spanish labels through two switch-based converters, and tapping a
 * frame or list item opens a detail page.
 */
using Newtonsoft.Json.Linq;
using RadioOnline.Controls;
using RadioOnline.Models;
using System.Collections.ObjectModel;

namespace RadioOnline.Views;

public partial class ProgramsPage : ContentPage
{
    /// <summary>
    /// Bound once as the list's ItemsSource in the constructor and never replaced, so every load
    /// clears and refills this same instance.
    /// </summary>
    private ObservableCollection<Programas> programasDelDia = new ObservableCollection<Programas>();
    /// <summary>
    /// Holds the last "programas_hoy" token received from either endpoint.
    /// </summary>
    private JToken programasHoy;


    /// <summary>
    /// Sets up bindings, colours and picker entries before any data is loaded.
    /// </summary>
    public ProgramsPage()
	{
		InitializeComponent();
        ProgramasListView.ItemsSource = programasDelDia;
        // Color.FromArgb parses the app-wide colour string, so App._color_primario must be a valid
        // colour string when this page is created.
        fondoTituloProgramaSiguiente.BackgroundColor = Color.FromArgb(App._color_primario);
        colorTituloProgramaSiguiente.BackgroundColor = Color.FromArgb(App._color_primario);
        fondoTituloProgramacionSemanal.BackgroundColor = Color.FromArgb(App._color_primario);

        // Entries run Monday to Sunday, unlike DayOfWeek where Sunday is 0, so today is selected
        // by name below, not by index.
        dayPicker.Items.Add("Lunes");
        dayPicker.Items.Add("Martes");
        dayPicker.Items.Add("Miércoles");
        dayPicker.Items.Add("Jueves");
        dayPicker.Items.Add("Viernes");
        dayPicker.Items.Add("Sábado");
        dayPicker.Items.Add("Domingo");
        // Example: on a Wednesday, DayOfWeek.ToString() gives "Wednesday", ConvertDayToSpanish
        // turns it into "Miércoles", and that string selects the matching picker entry.
        DayOfWeek currentDayOfWeek = DateTime.Now.DayOfWeek;
        string dayInSpanish = ConvertDayToSpanish(currentDayOfWeek.ToString());
        dayPicker.SelectedItem = dayInSpanish;
    }

    protected override void OnAppearing()
    {
        // Both this method and the picker handler fill the same collection; each load replaces
        // it, and this one only while the picker shows today, so a picked day stays on screen.
        infoPrograms();
    }

    /// <summary>
    /// Requests the station's summary, then updates each of the three sections independently based
    /// on which data keys are non-null.
    /// </summary>
    private async Task infoPrograms()
    {
        // The indicator is hidden again at the end of the method after both success and a caught
        // failure.
        mainActivityIndicator.IsVisible = true;
        mainActivityIndicator.IsRunning = true;
        try
        {
            string apiUrl = App._apiUrl + "/mobile/infoPrograms?radio=" + App._radioId;
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);
                var response = await httpClient.GetAsync(apiUrl);
                var content = await response.Content.ReadAsStringAsync();
                // A body that is not JSON throws here and ends in the catch block, so the page
                // keeps whatever it showed before.
                var json = JObject.Parse(content);

                bool status = (bool)json["status"];
                string message = (string)json["message"];

                // Both the HTTP status and the body's own status flag must be true; otherwise none
                // of the sections change.
                if (response.IsSuccessStatusCode && status)
                {
                    // The key must be present, even if only as JSON null: a missing key yields a
                    // null token, and reading its Type throws into the catch.
                    if (json["data"]["programa_actual"].Type != JTokenType.Null)
                    {
                        // id and radio go through int.Parse, so a non-numeric value throws and
                        // skips every later section of this update.
                        var programaActual = new Programas
                        {
                            Id = int.Parse(json["data"]["programa_actual"]["id"].ToString()),
                            Radio = int.Parse(json["data"]["programa_actual"]["radio"].ToString()),
                            Imagen = json["data"]["programa_actual"]["imagen"].ToString(),
                            Nombre = json["data"]["programa_actual"]["nombre"].ToString(),
                            DescripcionCorta = json["data"]["programa_actual"]["descripcion_corta"].ToString(),
                            DescripcionLarga = json["data"]["programa_actual"]["descripcion_larga"].ToString(),
                            Dia = ConvertDayToSpanish(json["data"]["programa_actual"]["dia"].ToString()),
                            HoraInicio = json["data"]["programa_actual"]["hora_inicio"].ToString(),
                            HoraFin = json["data"]["programa_actual"]["hora_fin"].ToString(),
                            EnVivo = json["data"]["programa_actual"]["en_vivo"].ToString(),
                        };
                        ProgramaActualFrame.BindingContext = programaActual;
                        imagenProgramaActual.Source = programaActual.Imagen;
                        nombreProgramaActual.Text = programaActual.Nombre.ToUpper();
                        descripcionCortaProgramaActual.Text = programaActual.DescripcionCorta;
                        // Parsear y formatear la hora de inicio
                        DateTime horaInicio = DateTime.ParseExact(programaActual.HoraInicio, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        horaInicioProgramaActual.Text = horaInicio.ToString("hh:mm tt");
                        // Parsear y formatear la hora de fin
                        DateTime horaFin = DateTime.ParseExact(programaActual.HoraFin, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        horaFinProgramaActual.Text = horaFin.ToString("hh:mm tt");
                        ProgramaActualFrame.IsVisible = true;
                    }
                    else
                    {
                        // Ocultar todo en la medida de lo posible y mostrar un mensaje
                        ProgramaActualFrame.IsVisible = false;
                        Console.WriteLine("No hay programa actual");
                    }
                    // The next-program card shows the day and only the start time, unlike the
                    // current-program card, which shows start and end.
                    if (json["data"]["programa_siguiente"].Type != JTokenType.Null)
                    {
                        var programaSiguiente = new Programas
                        {
                            Id = int.Parse(json["data"]["programa_siguiente"]["id"].ToString()),
                            Radio = int.Parse(json["data"]["programa_siguiente"]["radio"].ToString()),
                            Imagen = json["data"]["programa_siguiente"]["imagen"].ToString(),
                            Nombre = json["data"]["programa_siguiente"]["nombre"].ToString(),
                            DescripcionCorta = json["data"]["programa_siguiente"]["descripcion_corta"].ToString(),
                            DescripcionLarga = json["data"]["programa_siguiente"]["descripcion_larga"].ToString(),
                            Dia = ConvertDayToSpanish(json["data"]["programa_siguiente"]["dia"].ToString()),
                            HoraInicio = json["data"]["programa_siguiente"]["hora_inicio"].ToString(),
                            HoraFin = json["data"]["programa_siguiente"]["hora_fin"].ToString(),
                            EnVivo = json["data"]["programa_siguiente"]["en_vivo"].ToString(),
                        };
                        ProgramaSiguienteFrame.BindingContext = programaSiguiente;
                        imagenProgramaSiguiente.Source = programaSiguiente.Imagen;
                        diaProgramaSiguiente.Text = programaSiguiente.Dia;
                        nombreProgramaSiguiente.Text = programaSiguiente.Nombre.ToUpper();
                        descripcionCortaProgramaSiguiente.Text = programaSiguiente.DescripcionCorta;
                        // Parsear y formatear la hora de inicio
                        DateTime horaInicioSiguiente = DateTime.ParseExact(programaSiguiente.HoraInicio, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        horaInicioProgramaSiguiente.Text = horaInicioSiguiente.ToString("hh:mm tt");                        
                        // The section title is shown and hidden together with its frame, so
                        // neither remains alone on screen.
                        tituloProgramaSiguiente.IsVisible = true;
                        ProgramaSiguienteFrame.IsVisible = true;
                    }
                    else
                    {
                        // Ocultar todo en la medida de lo posible y mostrar un mensaje
                        Console.WriteLine("No hay programa siguiente");
                        tituloProgramaSiguiente.IsVisible = false;
                        ProgramaSiguienteFrame.IsVisible = false;
                    }
                    // "programas_hoy" replaces the weekly list only while the picker shows today.
                    if (json["data"]["programas_hoy"].Type != JTokenType.Null && (string)dayPicker.SelectedItem == ConvertDayToSpanish(DateTime.Now.DayOfWeek.ToString()))
                    {
                        // Kept in the field before the list is rebuilt from it.
                        programasHoy = json["data"]["programas_hoy"];
                        AddProgramsToGrid(programasHoy);
                    }
                    else
                    {
                        Console.WriteLine("NO hay más programas de hoy");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is only logged. Sections updated before the failure keep their new
            // values, and the rest keep their old ones.
            Console.WriteLine("Error en Metadata: " + ex);
        }
        mainActivityIndicator.IsRunning = false;
        mainActivityIndicator.IsVisible = false;
    }

    /// <summary>
    /// The token must be an array whose items deserialize into Programas; a null result from
    /// ToObject would throw in the loop and be caught by the caller. The list is cleared first,
    /// so two loads that overlap never show a day twice.
    /// </summary>
    private void AddProgramsToGrid(JToken programas)
    {
        programasDelDia.Clear(); // Limpiar la colección antes de añadir nuevos elementos
        // The token must deserialize into a list of Programas.
        var programasList = programas.ToObject<List<Programas>>();
        foreach (var programa in programasList)
        {
            programasDelDia.Add(programa);
        }
    }

    /// <summary>
    /// Expects the sender to be a Frame whose BindingContext is a Programas, such as the two
    /// program frames. Otherwise programa is null and null is passed to the detail page.
    /// </summary>
    private void OnProgramTapped(object sender, EventArgs e)
    {
        var frame = sender as Frame;
        var programa = frame?.BindingContext as Programas;
        Navigation.PushAsync(new ProgramsDetailPage(programa));
    }

    /// <summary>
    /// Opens the detail page for the tapped list row, whose item is a Programas from the bound
    /// collection.
    /// </summary>
    private void ProgramasListView_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        var programa = e.Item as Programas;
        Navigation.PushAsync(new ProgramsDetailPage(programa));
    }

    /// <summary>
    /// Fetches one weekday's programs from a separate endpoint and replaces the list with them.
    /// </summary>
    private async void dayPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // The old day's rows are removed before the request, so a slow or failed load never shows
        // another day's programs under the new selection.
        ProgramasListView.IsVisible = false;
        programasDelDia.Clear(); // Limpiar la colección antes de añadir nuevos elementos
        mainActivityIndicator.IsVisible = true;
        mainActivityIndicator.IsRunning = true;
        try
        {
            // The cast sits inside the try, so an unexpected sender is logged rather than thrown
            // from this async void handler.
            var picker = (Picker)sender;
            int selectedIndex = picker.SelectedIndex;

            // SelectedIndex is -1 when nothing is selected. This check keeps the indexer below
            // from reading outside the entries.
            if (picker.Items.Count > 0 && selectedIndex != -1 && selectedIndex < picker.Items.Count)
            {
                string selectedDay = picker.Items[selectedIndex];
                selectedDay = ConvertDayToEnglish(selectedDay);
                // Example: picking "Miércoles" produces the query "&dia=Wednesday".
                string apiUrl = App._apiUrl + "/mobile/infoProgramDay?radio=" + App._radioId + "&dia=" + selectedDay;
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);
                    var response = await httpClient.GetAsync(apiUrl);
                    var content = await response.Content.ReadAsStringAsync();
                    var json = JObject.Parse(content);

                    bool status = (bool)json["status"];
                    string message = (string)json["message"];

                    if (response.IsSuccessStatusCode && status)
                    {
                        // When the day has no programs, the list stays empty because it was
                        // cleared above.
                        if (json["data"]["programas_hoy"].Type != JTokenType.Null)
                        {
                            programasHoy = json["data"]["programas_hoy"];
                            AddProgramsToGrid(programasHoy);
                        }
                        else
                        {
                            Console.WriteLine("No hay más programas de hoy");
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("picker.ItemsSource es null o selectedIndex no es válido.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error en Metadata: " + ex);
        }
        mainActivityIndicator.IsRunning = false;
        mainActivityIndicator.IsVisible = false;
        // The list is shown again even after a failure, in which case it is empty.
        ProgramasListView.IsVisible = true;
    }

    /// <summary>
    /// The inverse of ConvertDayToSpanish for the seven picker labels. Any other string is returned
    /// unchanged and used as is in the request.
    /// </summary>
    private string ConvertDayToEnglish(string dayInSpanish)
    {
        switch (dayInSpanish)
        {
            case "Lunes": return "Monday";
            case "Martes": return "Tuesday";
            case "Miércoles": return "Wednesday";
            case "Jueves": return "Thursday";
            case "Viernes": return "Friday";
            case "Sábado": return "Saturday";
            case "Domingo": return "Sunday";
            default: return dayInSpanish;
        }
    }

    /// <summary>
    /// Used for DayOfWeek names and for the "dia" values from the API, so those must be English day
    /// names. Any other value is returned as is and shown raw.
    /// </summary>
    private string ConvertDayToSpanish(string dayInEnglish)
    {
        switch (dayInEnglish)
        {
            case "Monday": return "Lunes";
            case "Tuesday": return "Martes";
            case "Wednesday": return "Miércoles";
            case "Thursday": return "Jueves";
            case "Friday": return "Viernes";
            case "Saturday": return "Sábado";
            case "Sunday": return "Domingo";
            default: return dayInEnglish;
        }
    }

}
