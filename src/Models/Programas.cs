/*
 * A radio programme as read with Newtonsoft.Json, where snake_case fields are mapped through
 * JsonProperty, plus display helpers that turn its English day name into Spanish and its 24-hour
 * times into 12-hour ones.
 */
using Newtonsoft.Json;

namespace RadioOnline.Models;

public class Programas
{
    public int Id { get; set; }
    public int Radio { get; set; }
    public string Imagen { get; set; }
    public string Nombre { get; set; }
    [JsonProperty("descripcion_corta")]
    public string DescripcionCorta { get; set; }
    [JsonProperty("descripcion_larga")]
    public string DescripcionLarga { get; set; }
    public string Dia { get; set; }
    [JsonProperty("hora_inicio")]
    public string HoraInicio { get; set; }
    [JsonProperty("hora_fin")]
    public string HoraFin { get; set; }
    [JsonProperty("en_vivo")]
    public string EnVivo { get; set; }

    // "08:00:00" and "10:00:00" give "08:00 AM - 10:00 AM", as ProgramsPage writes its hours.
    public string formatearHora => FormatearHora(HoraInicio) + " - " + FormatearHora(HoraFin);

    /// <summary>
    /// Any other value, null included, is returned unchanged.
    /// </summary>
    public string DiaEnEspanol => Dia switch
    {
        "Monday" => "Lunes",
        "Tuesday" => "Martes",
        "Wednesday" => "Miércoles",
        "Thursday" => "Jueves",
        "Friday" => "Viernes",
        "Saturday" => "Sábado",
        "Sunday" => "Domingo",
        _ => Dia
    };

    /// <summary>
    /// Parsing ignores culture, but the output uses the current culture's AM/PM marks; an hour that
    /// is not in HH:mm:ss form, such as "08:00", throws FormatException.
    /// </summary>
    static string FormatearHora(string hora) =>
        DateTime.ParseExact(hora, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture).ToString("hh:mm tt");
}
