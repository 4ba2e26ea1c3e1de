/*
 * A podcast category with an integer id, its name and a background colour.
 */
namespace RadioOnline.Models;

public class CategoriasPodcast
{
    public int Id { get; set; }
    public string Nombre { get; set; }
    public Color BackgroundColor { get; set; }
}
