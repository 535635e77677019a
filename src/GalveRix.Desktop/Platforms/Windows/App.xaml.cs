using Microsoft.Maui.Hosting;

namespace GalveRix.Desktop.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
	public App()
	{
		GalveRix.Desktop.Shell.WindowsShell.SetAppUserModelId();
		// A second launch exits here, before XAML loads or the MAUI app is built.
		if (GalveRix.Desktop.Shell.SingleInstance.ForwardToRunningInstance())
			Environment.Exit(0);
		this.InitializeComponent();
	}

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
