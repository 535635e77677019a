/*
 * Shows an expired-evaluation page with a message, a status line, an update button and a Close
 * button that quits the app. The update button works in two stages kept in _found: while it is
 * null, a press checks the feed from ProductInfo.UpdateFeed; once a newer manifest is found, the
 * next press downloads and starts its installer. The update service is fetched from the app's
 * services at each press; if none is registered, the press does nothing.
 */
using GalveRix.HostServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using NativeUpdates = GalveRix.HostServices.UpdateService;

namespace GalveRix.Desktop.Licensing;

/// <summary>
/// The window of an expired evaluation.
///
/// Which installation's updates are checked is not this page's decision;
/// <see cref="ProductInfo.UpdateFeed"/> is the only source.
/// </summary>
public sealed class ExpiredPage : ContentPage
{
	private readonly Label _status;
	private readonly Button _updateButton;
	/// <summary>
	/// Set only when a check reports an available update with a manifest; a failed or empty check
	/// leaves it null, so the next press checks again.
	/// </summary>
	private UpdateManifest? _found;

	public ExpiredPage()
	{
		BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#1F2430");

		var title = new Label
		{
			Text = ProductInfo.Name + " evaluation ended",
			FontSize = 22,
			FontAttributes = FontAttributes.Bold,
			TextColor = Microsoft.Maui.Graphics.Colors.White,
			HorizontalOptions = LayoutOptions.Center
		};
		var body = new Label
		{
			Text = ExpiryGuard.Message,
			FontSize = 14,
			TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#C7CDD9"),
			HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
			HorizontalOptions = LayoutOptions.Center,
			MaximumWidthRequest = 460
		};
		_status = new Label
		{
			FontSize = 13,
			TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#C7CDD9"),
			HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
			HorizontalOptions = LayoutOptions.Center,
			MaximumWidthRequest = 460,
			IsVisible = false
		};

		// Hidden when the feed has no URL, which is what lets UpdateAsync pass feedUrl! to
		// CheckAsync.
		_updateButton = new Button
		{
			Text = "Check for updates",
			HorizontalOptions = LayoutOptions.Center,
			IsVisible = ProductInfo.UpdateFeed().FeedUrl is not null
		};
		_updateButton.Clicked += async (_, _) => await UpdateAsync();

		var close = new Button
		{
			Text = "Close",
			WidthRequest = 120,
			HorizontalOptions = LayoutOptions.Center
		};
		close.Clicked += (_, _) => Application.Current?.Quit();

		Content = new VerticalStackLayout
		{
			Spacing = 16,
			Padding = 40,
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Center,
			Children =
			{
				title,
				body,
				_status,
				new HorizontalStackLayout
				{
					Spacing = 12,
					HorizontalOptions = LayoutOptions.Center,
					Margin = new Microsoft.Maui.Thickness(0, 12, 0, 0),
					Children = { _updateButton, close }
				}
			}
		};
	}

	/// <summary>
	/// The first press checks; any later press runs the installer it found.
	/// </summary>
	private async Task UpdateAsync()
	{
		var updates = IPlatformApplication.Current?.Services.GetService<NativeUpdates>();
		if (updates is null) return;

		// Disabled for the whole press so a second click cannot start a parallel check or
		// download; the finally turns it back on.
		_updateButton.IsEnabled = false;
		_status.IsVisible = true;
		try
		{
			if (_found is null)
			{
				_status.Text = "Checking for updates…";
				var (feedUrl, feedKey) = ProductInfo.UpdateFeed();
				var (check, manifest) = await updates.CheckAsync(feedUrl!, feedKey);
				if (check.Error is not null)
				{
					_status.Text = "We couldn't check for updates. " + check.Error;
				}
				else if (!check.Available || manifest is null)
				{
					_status.Text = "No newer version is available yet (you have " + check.CurrentVersion + ").";
				}
				else
				{
					_found = manifest;
					_status.Text = ProductInfo.Name + " " + manifest.Version + " is available." +
						(string.IsNullOrWhiteSpace(manifest.Notes) ? "" : "\n\n" + manifest.Notes);
					_updateButton.Text = "Install " + manifest.Version;
				}
				// Every check outcome returns here, so one press never both checks and downloads.
				return;
			}

			// Reports are fractions, e.g. 0.427 shows as 43 %.
			var progress = new Progress<double>(v => _status.Text = $"Downloading {ProductInfo.Name} {_found.Version}… {Math.Round(v * 100)} %");
			var installer = await updates.DownloadAsync(_found, progress);

			StartInstaller(installer);
			_status.Text = $"Installing {ProductInfo.Name} {_found.Version}…";
			await Task.Delay(500);                  // let the installer elevate before the app closes
			Application.Current?.Quit();
		}
		catch (Exception e)
		{
			// Failures from the check or the download land here with _found unchanged, so the next
			// press repeats whichever step failed.
			_status.Text = "The update could not be installed: " + e.Message;
		}
		finally
		{
			_updateButton.IsEnabled = true;
		}
	}

	/// <summary>Starts a downloaded installer: a setup program as it is, an .msi through msiexec.</summary>
	public static void StartInstaller(string installer)
	{
		// An .exe runs directly with /passive; anything else goes to msiexec, with the path quoted
		// so spaces survive.
		if (installer.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer, "/passive") { UseShellExecute = true });
		else
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("msiexec.exe", "/i \"" + installer + "\" /passive") { UseShellExecute = true });
	}
}
