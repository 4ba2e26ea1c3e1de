/*
 * A received notification; FechaFormateada shows Fecha as "dd/MM/yyyy hh:mm tt", or as the raw
 * text when the current culture cannot parse it.
 */
namespace RadioOnline.Models;

public class Notificaciones
{
    public int Id { get; set; }
    public string Titulo { get; set; }
    public string Descripcion { get; set; }
    public string Imagen { get; set; }
    public string Url { get; set; }
    public string Fecha { get; set; }

    public string FechaFormateada => DateTime.TryParse(Fecha, out var fecha) ? fecha.ToString("dd/MM/yyyy hh:mm tt") : Fecha;
}
