/*
 * Footer control that shows the running app version, prefixed with "V.".
 */
using Microsoft.Maui.ApplicationModel;

namespace RadioOnline.Views;

public partial class FooterView : ContentView
{
	public FooterView()
	{
		InitializeComponent();
		// Must follow InitializeComponent, which creates versionAPP.
		versionAPP.Text = "V." + VersionTracking.CurrentVersion;
	}
}
