/*
 * Header control whose image shows the shared logo from App._logo.
 */
namespace RadioOnline.Views;

public partial class HeaderView : ContentView
{
	public HeaderView()
	{
		InitializeComponent();
		// Must follow InitializeComponent, which creates headerImage.
		headerImage.Source = App._logo;
	}
}
