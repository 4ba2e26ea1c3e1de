/*
 * Shows one Programas on a detail page: its name as the title and in upper case, its image,
 * Spanish day, 12-hour time range and long description.
 */
using RadioOnline.Models;

namespace RadioOnline.Views;

public partial class ProgramsDetailPage : ContentPage
{
    public ProgramsDetailPage(Programas programa)
    {
        InitializeComponent();

        Title = programa.Nombre;
        imagen.Source = programa.Imagen;
        nombre.Text = programa.Nombre.ToUpper();
        dia.Text = programa.DiaEnEspanol;
        horario.Text = programa.formatearHora;
        descripcionLarga.Text = programa.DescripcionLarga;
    }
}
