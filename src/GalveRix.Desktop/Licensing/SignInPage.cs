/*
 * Builds a fixed dark page with a heading, instructions, a hidden status line and a row of
 * buttons. Sign in asks AuthService for a pending sign-in, opens its browser URL and awaits
 * WaitForSignInAsync; success calls the signedIn callback, and failure shows a message chosen from
 * the returned code. Show switches the buttons between the idle state (Sign in) and the waiting
 * state (Reopen, Cancel). _pending and _waiting hold the current attempt so Reopen and Cancel act
 * on it, while Close quits the application.
 */
namespace GalveRix.Desktop.Licensing;

using GalveRix.HostServices;

/// <summary>The sign-in flow, for when sign-in is mandatory: the page offers no
/// way past it, so dismissing it closes the program rather than leaving it
/// half open.</summary>
public sealed class SignInPage : ContentPage
{
    private readonly AuthService _auth;
    private readonly Action _signedIn;
    private readonly Label _status;
    private readonly Button _signIn;
    private readonly Button _reopen;
    private readonly Button _cancel;
    /// <summary>
    /// Replaced on every Sign in click; Reopen does nothing until the first attempt has set it.
    /// </summary>
    private PendingSignIn? _pending;
    /// <summary>
    /// Cancel cancels this source, and the wait's OperationCanceledException then returns the page
    /// to idle.
    /// </summary>
    private CancellationTokenSource? _waiting;

    public SignInPage(AuthService auth, string? reason, Action signedIn)
    {
        _auth = auth;
        _signedIn = signedIn;
        BackgroundColor = Color.FromArgb("#1F2430");
        var muted = Color.FromArgb("#C7CDD9");
        var heading = new Label
        {
            Text = HostText.S($"Sign in to {ProductInfo.Name}", $"{ProductInfo.Name} 로그인"),
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            TextColor = Microsoft.Maui.Graphics.Colors.White,
            HorizontalOptions = LayoutOptions.Center,
        };
        // A non-null reason puts AuthService.Explain's text first, followed by a blank line and
        // then the instructions; a null reason adds nothing.
        var body = new Label
        {
            Text = $"{(reason is null ? "" : AuthService.Explain(reason) + "\n\n")}{HostText.S("Your browser opens: enter the email address you were invited with, then click the link we email you. No password is needed. This window continues by itself.", "브라우저가 열리면 초대받은 이메일 주소를 입력한 뒤, 이메일로 받은 링크를 클릭하십시오. 비밀번호는 필요 없습니다. 이 창은 자동으로 계속됩니다.")}",
            FontSize = 14,
            TextColor = muted,
            HorizontalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 480,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        // Stays hidden until Show is given a non-null status.
        _status = new Label
        {
            FontSize = 13,
            TextColor = muted,
            HorizontalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 480,
            HorizontalTextAlignment = TextAlignment.Center,
            IsVisible = false,
        };
        _signIn = new Button { Text = HostText.S("Sign in", "로그인"), WidthRequest = 200, HorizontalOptions = LayoutOptions.Center };
        _signIn.Clicked += async (_, _) => await SignInAsync();
        _reopen = new Button { Text = HostText.S("Open the sign-in page again", "로그인 페이지 다시 열기"), IsVisible = false, HorizontalOptions = LayoutOptions.Center };
        // Reopens the same pending URL without starting a new sign-in, so the wait already running
        // still applies.
        _reopen.Clicked += async (_, _) => { if (_pending is not null) await Launcher.Default.OpenAsync(_pending.BrowserUrl); };
        _cancel = new Button { Text = HostText.S("Cancel", "취소"), IsVisible = false, HorizontalOptions = LayoutOptions.Center };
        _cancel.Clicked += (_, _) => _waiting?.Cancel();

        // Giving up here closes the program: the page cannot dismiss itself.
        var close = new Button { Text = HostText.S("Close", "닫기"), WidthRequest = 120, HorizontalOptions = LayoutOptions.Center };
        close.Clicked += (_, _) => Microsoft.Maui.Controls.Application.Current?.Quit();

        Content = new VerticalStackLayout
        {
            Spacing = 16,
            Padding = 40,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Children =
            {
                heading,
                body,
                _status,
                new HorizontalStackLayout
                {
                    Spacing = 12,
                    HorizontalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, 12, 0, 0),
                    Children = { _signIn, _reopen, _cancel, close },
                },
            },
        };
    }

    private async Task SignInAsync()
    {
        // The language code is "ko" when HostText.Korean is set and "en" otherwise.
        _pending = _auth.StartSignIn(HostText.Korean ? "ko" : "en");
        _waiting = new CancellationTokenSource();
        // Switching to waiting before the browser opens hides Sign in, so the user cannot start a
        // second attempt while this one is pending.
        Show(true, HostText.S("Finish signing in in your browser. This window continues by itself.", "브라우저에서 로그인을 완료하십시오. 완료되면 이 창이 자동으로 계속됩니다."));
        try
        {
            await Launcher.Default.OpenAsync(_pending.BrowserUrl);
            var (success, message) = await _auth.WaitForSignInAsync(_pending, _waiting.Token);
            if (success)
            {
                Show(false, HostText.S("Signed in.", "로그인되었습니다."));
                // The page does not navigate anywhere itself; leaving it is left to the callback,
                // which runs only on success.
                _signedIn();
                return;
            }
            // Each known failure code gets its own advice. Any other message, including null,
            // falls to the generic try-again text.
            var text = message switch
            {
                "no_licence" => HostText.S($"This account has no {ProductInfo.Name} licence. Ask your administrator.", $"이 계정에는 {ProductInfo.Name} 라이선스가 없습니다. 관리자에게 문의하십시오."),
                "expired_token" => HostText.S("The sign-in took too long. Try again.", "로그인 시간이 초과되었습니다. 다시 시도하십시오."),
                "invalid_licence" => HostText.S("The sign-in service sent a licence this copy cannot check. Install the latest version.", "로그인 서비스가 보낸 라이선스를 확인할 수 없습니다. 최신 버전을 설치하십시오."),
                _ => HostText.S("The sign-in did not finish. Try again.", "로그인이 완료되지 않았습니다. 다시 시도하십시오."),
            };
            Show(false, text);
        }
        catch (OperationCanceledException)
        {
            // A cancelled wait goes back to idle with no status line, so Sign in can start a fresh
            // attempt.
            Show(false, null);
        }
    }

    /// <summary>
    /// With waiting set to true, Reopen and Cancel show and Sign in hides; false reverses this. A
    /// null status hides the label and clears its text.
    /// </summary>
    private void Show(bool waiting, string? status)
    {
        _signIn.IsVisible = !waiting;
        _reopen.IsVisible = waiting;
        _cancel.IsVisible = waiting;
        _status.IsVisible = status is not null;
        _status.Text = status ?? "";
    }
}
