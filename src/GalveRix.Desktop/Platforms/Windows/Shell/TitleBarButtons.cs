using System;
using System.Collections.Generic;
using GalveRix.Desktop.Bridge;
using Microsoft.UI.Xaml;
using UIColors = Microsoft.UI.Colors;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MauiPrefs = Microsoft.Maui.Storage.Preferences;
using WinColor = Windows.UI.Color;
// MAUI's global usings name these too; here they are WinUI's.
using Brush = Microsoft.UI.Xaml.Media.Brush;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using MenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;
using Setter = Microsoft.UI.Xaml.Setter;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using Style = Microsoft.UI.Xaml.Style;
using Thickness = Microsoft.UI.Xaml.Thickness;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace GalveRix.Desktop.Shell;

/// <summary>The host-drawn title-bar buttons: update, theme, language and account.</summary>
/// <remarks>
/// Native buttons take ~36 x 28 px of hit area and every pixel they draw is visible; the
/// flyout is a native WinUI MenuFlyout, so it can never hide behind or repaint above content.
/// </remarks>
public sealed class TitleBarButtons
{
    /// <summary>
    /// The app language setting: a culture tag ("en", "ko") or empty for system.
    /// </summary>
    public const string LocaleSettingKey = "ui.locale";

    // Segoe MDL2 glyphs.
    private const string ThemeGlyph = "\uE706";     // Sun
    private const string LanguageGlyph = "\uF2B7";  // Locale
    private const string AccountGlyph = "\uE77B";   // Contact
    private const string UpdateGlyph = "\uE896";    // Download

    private static readonly (string Tag, string Name)[] Languages =
    {
        ("en", "English"),
        ("ko", "한국어"),
    };

    private readonly WindowsShell _shell;
    private readonly HostEvents _events;

    // null = leave the windows' own colour.
    private WinColor? _foreground;
    private readonly Microsoft.Maui.Controls.Button _update;
    private string? _updateVersion;
    private readonly GalveRix.Desktop.Licensing.AuthService _auth;
    private readonly List<FontIcon> _icons = new();

    public TitleBarButtons(WindowsShell shell, HostEvents events, GalveRix.Desktop.Licensing.AuthService auth)
    {
        _shell = shell;
        _events = events;
        _auth = auth;

        // The update button stays hidden until check-for-update finds something.
        _update = Make(UpdateGlyph,
            () => S("Update to " + _updateVersion, _updateVersion + "(으)로 업데이트"),
            null, () => _events.Publish("updateRequested", new { version = _updateVersion }), dot: true);
        _update.IsVisible = false;

        var stack = new Microsoft.Maui.Controls.HorizontalStackLayout
        {
            Spacing = 2,
            Margin = new Microsoft.Maui.Thickness(0, 0, 4, 0),
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center
        };
        // LTR: update first, then theme, language, account.
        stack.Children.Add(_update);
        stack.Children.Add(Make(ThemeGlyph, () => S("Theme", "테마"), ThemeMenu));
        stack.Children.Add(Make(LanguageGlyph, () => S("Language", "언어"), LanguageMenu));
        stack.Children.Add(Make(AccountGlyph, () => S("Account", "계정"), AccountMenu));
        View = stack;
    }

    /// <summary>The buttons' view, which App puts in the title bar's trailing content.</summary>
    public Microsoft.Maui.IView View { get; }

    /// <summary>
    /// HostBridge.CheckForUpdate calls this with the newer version it found. null hides it —
    /// "no update" or "offline" both mean nothing to show.
    /// </summary>
    public void ShowUpdate(string? version) => Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
    {
        _updateVersion = version;
        _update.IsVisible = version != null;
    });

    /// <summary>Re-tint every glyph; null puts them back on the window's own colour.</summary>
    public void SetForeground(WinColor? color)
    {
        _foreground = color;
        foreach (var icon in _icons)
        {
            // null must CLEAR back to inherited, not set a colour.
            if (color.HasValue) icon.Foreground = new SolidColorBrush(color.Value);
            else icon.ClearValue(IconElement.ForegroundProperty);
        }
    }

    private Microsoft.Maui.Controls.Button Make(string glyph, Func<string> label, Action<MenuFlyout>? fill,
        Action? click = null, bool dot = false)
    {
        var button = new Microsoft.Maui.Controls.Button
        {
            WidthRequest = 36,
            HeightRequest = 28,
            Padding = 0,
            BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
            BorderWidth = 0,
            CornerRadius = 4,
        };

        button.HandlerChanged += (_, _) =>
        {
            if (button.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.Button native)
                return;

            // Take Button's chrome off the theme so pointerover is a subtle fill
            // instead of WinUI's accent-tinted hover.
            object? Res(string key) => Microsoft.UI.Xaml.Application.Current.Resources[key];
            var transparent = new SolidColorBrush(UIColors.Transparent);
            native.Resources["ButtonBackground"] = transparent;
            native.Resources["ButtonBackgroundPointerOver"] = Res("SubtleFillColorSecondaryBrush")!;
            native.Resources["ButtonBackgroundPressed"] = Res("SubtleFillColorTertiaryBrush")!;
            native.Resources["ButtonBorderBrush"] = transparent;
            native.Resources["ButtonBorderBrushPointerOver"] = transparent;
            native.Resources["ButtonBorderBrushPressed"] = transparent;
            native.Background = transparent;
            native.BorderThickness = new Thickness(0);

            // The glyphs are Segoe MDL2 natively — no icon font file needed here.
            var icon = new FontIcon
            {
                Glyph = glyph,
                FontSize = 14,
                FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SymbolThemeFontFamily"]
            };
            if (_foreground is { } fg) icon.Foreground = new SolidColorBrush(fg);
            _icons.Add(icon);

            if (dot)
            {
                // Accent dot at the icon's top-right. A Grid overlays the dot without
                // re-flowing the glyph.
                var dotMark = new Microsoft.UI.Xaml.Shapes.Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Fill = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"],
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, -2, -4, 0)
                };
                native.Content = new Grid { Children = { icon, dotMark } };
            }
            else
            {
                native.Content = icon;
            }

            var tip = new ToolTip();
            ToolTipService.SetToolTip(native, tip);
            // Tooltip text and screen-reader name both carry the label; there is no text
            // label on the button itself.
            void SetLabel()
            {
                tip.Content = label();
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(native, label());
            }
            SetLabel();
            // Re-read on hover and focus rather than by subscribing to a language-changed event.
            native.PointerEntered += (_, _) => SetLabel();
            native.GotFocus += (_, _) => SetLabel();

            if (fill != null)
            {
                // The flyout's items are rebuilt on every open, so a theme or
                // language change made elsewhere is always reflected the next time a
                // flyout opens — no stale radio state to reconcile.
                var flyout = new MenuFlyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight };
                flyout.Opening += (_, _) =>
                {
                    flyout.Items.Clear();
                    fill(flyout);

                    // The flyout's presenter does NOT inherit the button's theme, so it is
                    // given the theme the button actually renders as.
                    flyout.MenuFlyoutPresenterStyle = new Style(typeof(MenuFlyoutPresenter))
                    {
                        Setters = { new Setter(FrameworkElement.RequestedThemeProperty, ThemeOf(native)) }
                    };
                };
                native.Flyout = flyout;
            }
        };

        if (click != null) button.Clicked += (_, _) => click();
        return button;
    }

    /// <summary>What an element actually renders as: dark stays dark, anything else
    /// is treated as light.</summary>
    private static ElementTheme ThemeOf(FrameworkElement element) =>
        element.ActualTheme == ElementTheme.Dark ? ElementTheme.Dark : ElementTheme.Light;

    private void ThemeMenu(MenuFlyout menu)
    {
        var current = MauiPrefs.Default.Get<string>(WindowsShell.ThemeSettingKey, "system");
        void Add(string value, string text)
        {
            var item = new RadioMenuFlyoutItem { Text = text, GroupName = "theme", IsChecked = current == value };
            item.Click += (_, _) => Set(WindowsShell.ThemeSettingKey, value);
            menu.Items.Add(item);
        }
        Add("system", S("Use system setting", "시스템 설정 사용"));
        Add("light", S("Light", "밝게"));
        Add("dark", S("Dark", "어둡게"));

        // The named palettes follow a separator.
        menu.Items.Add(new MenuFlyoutSeparator());
        Add("daylight", S("Daylight", "데이라이트"));
        Add("harbor", S("Harbor", "하버"));
        Add("blueprint", S("Blueprint (dark)", "블루프린트 (어둡게)"));
        Add("graphite", S("Graphite (dark)", "그래파이트 (어둡게)"));
        Add("dusk", S("Dusk (dark)", "더스크 (어둡게)"));
    }

    private void LanguageMenu(MenuFlyout menu)
    {
        var current = MauiPrefs.Default.Get(LocaleSettingKey, "");

        var system = new RadioMenuFlyoutItem
            { Text = S("Use system setting", "시스템 설정 사용"), GroupName = "language", IsChecked = current == "" };
        system.Click += (_, _) => Set(LocaleSettingKey, "");
        menu.Items.Add(system);
        menu.Items.Add(new MenuFlyoutSeparator());

        foreach (var (tag, name) in Languages)
        {
            var item = new RadioMenuFlyoutItem
                { Text = name, GroupName = "language", IsChecked = current == tag };
            item.Click += (_, _) => Set(LocaleSettingKey, tag);
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// The account dropdown reads the CACHED account, never the network, so it opens
    /// instantly and honestly offline.
    /// </summary>
    private void AccountMenu(MenuFlyout menu)
    {
        if (_auth.Required)
        {
            var account = _auth.Account;
            if (account is null)
            {
                menu.Items.Add(new MenuFlyoutItem { Text = S("Not signed in", "로그인하지 않음"), IsEnabled = false });
                return;
            }

            menu.Items.Add(new MenuFlyoutItem
            {
                Text = string.IsNullOrEmpty(account.Name) ? account.Email : $"{account.Name} ({account.Email})",
                IsEnabled = false,
            });
            var end = account.LicenceEnds is { } ms
                ? S($"Licence until {DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime():d}",
                    $"라이선스 만료일 {DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime():d}")
                : S("Licence with no end date", "만료일 없는 라이선스");
            menu.Items.Add(new MenuFlyoutItem { Text = end, IsEnabled = false });
            menu.Items.Add(new MenuFlyoutSeparator());

            var signOut = new MenuFlyoutItem { Text = S("Sign out", "로그아웃"), Icon = new FontIcon { Glyph = "\uF3B1" } };
            signOut.Click += async (_, _) => await _auth.SignOutAsync();
            menu.Items.Add(signOut);
            return;
        }
        PlaceholderAccountMenu(menu);
    }

    /// <summary>
    /// The account menu for when sign-in is not required.
    /// </summary>
    private static void PlaceholderAccountMenu(MenuFlyout menu)
    {
        menu.Items.Add(new MenuFlyoutItem { Text = S("Not signed in", "로그인하지 않음"), IsEnabled = false });
        menu.Items.Add(new MenuFlyoutSeparator());
        // A disabled item that is obviously not wired yet.
        menu.Items.Add(new MenuFlyoutItem
        {
            Text = S("Sign in (coming soon)", "로그인 (준비 중)"),
            Icon = new FontIcon { Glyph = "\uE8FA" },
            IsEnabled = false,
        });
    }

    private void Set(string key, string value)
    {
        var preferences = MauiPrefs.Default;
        if (preferences.Get(key, key == WindowsShell.ThemeSettingKey ? "system" : "") == value) return;
        preferences.Set(key, value);

        if (key == WindowsShell.ThemeSettingKey) _shell.ThemeSettingChanged();
        _events.Publish("settingChanged", new { key, value });
    }

    /// <summary>
    /// The app language preference, else the OS.
    /// </summary>
    private static bool Korean
    {
        get
        {
            var preference = MauiPrefs.Default.Get(LocaleSettingKey, "");
            var tag = preference != "" ? preference : System.Globalization.CultureInfo.CurrentUICulture.Name;
            return tag.StartsWith("ko", StringComparison.OrdinalIgnoreCase);
        }
    }

    private static string S(string english, string korean) => Korean ? korean : english;
}
