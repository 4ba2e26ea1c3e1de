/*
 * One podcast episode, tied to its podcast through the integer Podcast id; its date and duration
 * are kept as plain strings.
 */
namespace RadioOnline.Models;

public class Episodios
{
    public int Id { get; set; }
    public int Podcast { get; set; }
    public string Titulo { get; set; }
    public string Descripcion { get; set; }
    public string Imagen { get; set; }
    public string Url { get; set; }
    public string Categoria { get; set; }
    public string Fecha { get; set; }
    // "HH:MM:SS"
    public string Duracion { get; set; }
}
