/*
 * A news category with a string id, its name and a background colour.
 */
namespace RadioOnline.Models;

public class CategoriasNews
{
    public string Id { get; set; }
    public string Categoria { get; set; }
    public Color BackgroundColor { get; set; }
}
