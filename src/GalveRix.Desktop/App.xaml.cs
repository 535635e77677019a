/*
 * Runs the desktop application's single window, choosing at start between an expired notice, a
 * sign-in page and the main page, and later swapping the window's page in place on sign-in and
 * sign-out. A sign-out is first published to the page as a "signedOut" event, and five minutes
 * later the window falls back to the sign-in page; a generation counter drops timers that a later
 * sign-out has overtaken. One shared title bar follows the shell palette and shows the current
 * document name as its subtitle.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using GalveRix.Desktop.Bridge;
using GalveRix.Desktop.Licensing;
using GalveRix.Desktop.Shell;

namespace GalveRix.Desktop;

public partial class App : Microsoft.Maui.Controls.Application
{
    private readonly MainPage _mainPage;
    private readonly WindowsShell _shell;
    private readonly TitleBarButtons _buttons;
    private readonly AuthService _auth;
    private readonly HostEvents _events;
    /// <summary>
    /// True only while the window is showing the main page.
    /// </summary>
    private bool _appShown;
    /// <summary>
    /// Reason of the pending sign-out; while it is set, further sign-outs are ignored until ShowApp
    /// clears it.
    /// </summary>
    private string? _signOutReason;
    /// <summary>
    /// Set once the window has fallen back to sign-in, so that the main page reloads when it
    /// returns.
    /// </summary>
    private bool _reloadOnShow;
    /// <summary>
    /// Generation counter for the five-minute fallback timers.
    /// </summary>
    private int _signOuts;

    private readonly TitleBar _titleBar = new()
    {
        Icon = "titlebaricon.png",
        Title = ProductInfo.Name,
        HeightRequest = 32,
    };

    public App(MainPage mainPage, TitleBarButtons buttons, WindowsShell shell,
               AuthService auth, HostEvents events)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _shell = shell;
        _buttons = buttons;
        _auth = auth;
        _events = events;
        _auth.SignedOut += OnSignedOut;

        _titleBar.TrailingContent = buttons.View;
        // The margins are adjusted only after the bar has loaded, because TightenTitleBar reads
        // the bar's visual children.
        _titleBar.Loaded += (_, _) => TightenTitleBar();
        shell.VisualsChanged += ColorTitleBar;
        // Applies the colours once at construction, since VisualsChanged only covers later
        // changes.
        ColorTitleBar();
    }

    // The bar takes the theme's solid title-bar colour, or falls back to the style's defaults.
    private void ColorTitleBar()
    {
        var palette = _shell.Palette;
        if (palette is not null)
        {
            _titleBar.BackgroundColor = Color.FromRgba(palette.TitleBar.R, palette.TitleBar.G, palette.TitleBar.B, palette.TitleBar.A);
            _titleBar.ForegroundColor = Color.FromRgba(palette.TitleText.R, palette.TitleText.G, palette.TitleText.B, palette.TitleText.A);
            _buttons.SetForeground(palette.TitleText);   // buttons/icons are WinUI content, not title-bar foreground
        }
        else
        {
            _titleBar.ClearValue(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty);
            _titleBar.ClearValue(Microsoft.Maui.Controls.TitleBar.ForegroundColorProperty);
            _buttons.SetForeground(null);
        }
    }

    protected override Microsoft.Maui.Controls.Window CreateWindow(Microsoft.Maui.IActivationState? activationState)
    {
        // The run is recorded before the expiry check, so the current run counts toward it.
        ExpiryGuard.RecordRun();
        if (ExpiryGuard.IsExpired)
        {
            return new Microsoft.Maui.Controls.Window(new ExpiredPage()) { Title = ProductInfo.Name, TitleBar = _titleBar };
        }
        // Sign-in is shown only when authentication is required and there is no current session;
        // otherwise renewal starts along with the main page.
        if (_auth.Required && _auth.Current is null)
        {
            return new Microsoft.Maui.Controls.Window(new SignInPage(_auth, null, signedIn: ShowApp)) { Title = ProductInfo.Name, TitleBar = _titleBar };
        }
        _appShown = true;
        _auth.StartRenewing();
        return new Microsoft.Maui.Controls.Window(_mainPage) { Title = ProductInfo.Name, TitleBar = _titleBar };
    }

    // Bring the app (MainPage) up after a sign-in.
    private void ShowApp()
    {
        var win = Windows.FirstOrDefault();
        if (win is null)
        {
            // With no window there is nothing to swap, and the pending state stays untouched.
            return;
        }
        _signOutReason = null;
        _appShown = true;
        win.Page = _mainPage;
        if (_reloadOnShow)
        {
            _mainPage.Reload();
        }
        _auth.StartRenewing();
    }

    private void OnSignedOut(string reason)
    {
        // All state changes in this handler and in its timer run on the main thread.
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
        {
            // Tell the page about the sign-out, then fall back to the sign-in page after five minutes
            // unless another sign-out has come in meanwhile.
            if (_appShown && _signOutReason is null)
            {
                _signOutReason = reason;
                // The first sign-out sets the counter to 1. If the user signs back in and is
                // signed out again within five minutes, it becomes 2, the first timer's check of 1
                // against 2 fails, and only the latest timer shows sign-in.
                var generation = ++_signOuts;
                _events.Publish("signedOut", new
                {
                    reason,
                    message = AuthService.Explain(reason),
                    sub = HostText.S("Signed out", "로그아웃됨"),
                });
                Task.Delay(TimeSpan.FromMinutes(5)).ContinueWith(_ => Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (generation == _signOuts)
                    {
                        ShowSignIn();
                    }
                }));
            }
        });
    }

    // Collapse to the sign-in page without restarting the process.
    public void ShowSignIn()
    {
        // Acts only while the main page is shown and a sign-out is pending, so a stale or repeated
        // call does nothing.
        if (!_appShown || _signOutReason is null || Windows.FirstOrDefault() is not { } win)
        {
            return;
        }
        _appShown = false;
        _reloadOnShow = true;
        // A "user" sign-out passes no reason, so the sign-in page shows no message.
        win.Page = new SignInPage(_auth, _signOutReason == "user" ? null : _signOutReason, signedIn: ShowApp);
        SetTitle(ProductInfo.Name);
    }

    // Inset the title bar's built-in icon and title label.
    private void TightenTitleBar()
    {
        // Looks only in the first Grid among the bar's visual children; if there is none, no
        // margins change.
        var children = ((Microsoft.Maui.IVisualTreeElement)_titleBar)
            .GetVisualChildren().OfType<Microsoft.Maui.Controls.Grid>().FirstOrDefault()?.Children;
        if (children is null)
        {
            return;
        }
        if (children.OfType<Microsoft.Maui.Controls.Image>().FirstOrDefault() is { } icon)
        {
            icon.Margin = new Thickness(8, 0, 0, 0);
        }
        if (children.OfType<Microsoft.Maui.Controls.Label>().FirstOrDefault() is { } title)
        {
            title.Margin = new Thickness(8, 0, 12, 0);
        }
    }

    // The window gets the full label; the title bar gets the document name as a subtitle.
    public string? DocumentName { get; private set; }

    public void SetTitle(string title)
    {
        if (Windows.FirstOrDefault() is { } window)
        {
            window.Title = title;
        }
        var prefix = ProductInfo.Name + " — ";
        // With Name standing for ProductInfo.Name, "Name — Report ●" gives the subtitle "Report ●"
        // and the DocumentName "Report", "Name" alone gives an empty subtitle and a null
        // DocumentName, and any other title is used whole.
        var document = title.StartsWith(prefix, StringComparison.Ordinal) ? title[prefix.Length..]
            : title == ProductInfo.Name ? null : title;   // just the name: no document, so no subtitle
        _titleBar.Subtitle = document ?? "";
        DocumentName = document?.Trim().TrimStart('●', '•', '*').TrimEnd('●', '•', '*').Trim();
    }
}
