/*
 * A menu entry whose fields, the page, icon and order included, are all held as strings.
 */
namespace RadioOnline.Models;

public class Menus
{
    public string Id { get; set; }
    public string Menu { get; set; }
    public string Pagina { get; set; }
    public string Icono { get; set; }
    public string Label { get; set; }
    public string Orden { get; set; }
}
