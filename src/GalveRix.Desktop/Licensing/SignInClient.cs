using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalveRix.Desktop.Licensing;

/// <summary>The account a session belongs to, as the sign-in service describes it.</summary>
/// <param name="LicenceEnds">The end of the licence in Unix milliseconds; null when it has none.</param>
public sealed record AccountInfo(string Email, string? Name, long? LicenceEnds);

/// <summary>What a finished sign-in or a renewal hands over.</summary>
/// <param name="Licence">The signed licence, checked with <see cref="LicenceVerifier.Verify"/>.</param>
/// <param name="RenewIn">Seconds until the next renewal.</param>
public sealed record SessionTokens(string Licence, string RefreshToken, AccountInfo? Account, int RenewIn);

/// <summary>
/// The service's answer to a poll or a renewal: tokens, or the error it gave
/// (authorization_pending, expired_token, no_licence, superseded, revoked, …), or
/// <see cref="Offline"/> when it could not be asked at all.
/// </summary>
public sealed record SignInAnswer(SessionTokens? Tokens, string? Error, bool Offline);

/// <summary>
/// A sign-in under way in the browser. The browser page carries only the hash of
/// <see cref="Verifier"/>; the verifier itself stays here and claims the session.
/// </summary>
public sealed record PendingSignIn(Uri BrowserUrl, string Ticket, string Verifier, DateTimeOffset Started);

/// <summary>
/// The client of the sign-in service named by the build. A sign-in is a ticket this
/// computer makes: the browser opens the service's page with it, the user proves the email
/// address there, and the ticket is polled until the service hands over the session.
/// </summary>
public sealed class SignInClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Uri _server;
    private readonly string _product;
    private readonly string _deviceName;

    public SignInClient(HttpClient http, Uri server, string product, string deviceId, string deviceName)
    {
        _http = http;
        // A relative path resolves under the server's path only when that ends in a slash.
        _server = server.AbsoluteUri.EndsWith('/') ? server : new Uri(server.AbsoluteUri + "/");
        _product = product;
        DeviceId = deviceId;
        _deviceName = deviceName;
    }

    /// <summary>This computer as the licence names it.</summary>
    public string DeviceId { get; }

    /// <summary>Makes a ticket and the address of the page that finishes it. Nothing is sent yet.</summary>
    public PendingSignIn Start(string language)
    {
        var ticket = LicenceVerifier.ToBase64Url(RandomNumberGenerator.GetBytes(16));
        var verifier = LicenceVerifier.ToBase64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = LicenceVerifier.ToBase64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var query = string.Join("&", new[]
        {
            ("ticket", ticket), ("challenge", challenge), ("product", _product),
            ("device", DeviceId), ("name", _deviceName), ("lang", language),
        }.Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2)));
        return new PendingSignIn(new Uri(_server, "signin?" + query), ticket, verifier, DateTimeOffset.UtcNow);
    }

    /// <summary>Asks whether the browser has finished; authorization_pending while it has not.</summary>
    public Task<SignInAnswer> PollAsync(PendingSignIn pending, CancellationToken cancellation) =>
        PostAsync("api/signin/poll", new
        {
            ticket = pending.Ticket,
            verifier = pending.Verifier,
            product = _product,
            deviceId = DeviceId,
        }, cancellation);

    /// <summary>Trades the refresh token for a fresh licence.</summary>
    public Task<SignInAnswer> RenewAsync(string refreshToken, CancellationToken cancellation) =>
        PostAsync("api/session/renew", new { refreshToken, product = _product, deviceId = DeviceId }, cancellation);

    /// <summary>Tells the service this computer lets go. A service out of reach is not asked again.</summary>
    public async Task SignOutAsync(string refreshToken)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_server, "api/session/signout"),
                new { refreshToken, product = _product, deviceId = DeviceId }, Json);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // The session ends here whatever the service heard.
        }
    }

    private async Task<SignInAnswer> PostAsync(string path, object body, CancellationToken cancellation)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(new Uri(_server, path), body, Json, cancellation);
        }
        catch (HttpRequestException)
        {
            return new SignInAnswer(null, null, true);
        }
        catch (TaskCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return new SignInAnswer(null, null, true);     // the client's own time-out
        }

        using (response)
        {
            // A service that is down or behind a failing proxy has not given its word.
            if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout)
                return new SignInAnswer(null, null, true);
            try
            {
                var reply = await response.Content.ReadFromJsonAsync<Reply>(Json, cancellation);
                if (response.IsSuccessStatusCode && reply is { Licence: { } licence, RefreshToken: { } refresh })
                    return new SignInAnswer(new SessionTokens(licence, refresh, reply.Account, reply.RenewIn ?? 3600), null, false);
                return new SignInAnswer(null, reply?.Error ?? "invalid_response", false);
            }
            catch (Exception e) when (e is JsonException or NotSupportedException or HttpRequestException)
            {
                // Not an answer of the service (a proxy's page, a cut-off body): it has not given its word.
                return new SignInAnswer(null, null, true);
            }
        }
    }

    private sealed record Reply(string? Licence, string? RefreshToken, AccountInfo? Account, int? RenewIn, string? Error);
}
