using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalveRix.HostServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Security = System.Security.Principal.WindowsIdentity;

namespace GalveRix.Desktop.Licensing;

/// <summary>
/// Who is using this computer, and what is proved.
///
/// The sign-in is one browser session; this remembers it, keeps it alive, and decides when the
/// user must sign in again. It never keeps the password, only the refresh token, encrypted with
/// this Windows account.
///
/// "Up to 24 hours" of use without the internet is measured from the furthest date this has seen,
/// so turning the clock back buys nothing. A server refusal ends the session here and now.
/// </summary>
public sealed class AuthService
{
	/// <summary>Explains why the session ended, for the sign-in page.</summary>
	public static string Explain(string reason) => reason switch
	{
		"superseded" => HostText.S(
			"Your account was signed in on another computer. " + ProductInfo.Name +
			" can be used on one computer at a time, so it was signed out here.",
			"다른 컴퓨터에서 이 계정으로 로그인했습니다. " + ProductInfo.Name +
			"은(는) 한 번에 한 대의 컴퓨터에서만 사용할 수 있으므로 이 컴퓨터에서는 로그아웃되었습니다."),
		"revoked" => HostText.S(
			"Your administrator ended your access.",
			"관리자가 사용 권한을 해제했습니다."),
		"no_licence" => HostText.S(
			"Your " + ProductInfo.Name + " licence has ended. Ask your administrator to renew it.",
			ProductInfo.Name + " 라이선스가 만료되었습니다. 관리자에게 갱신을 요청하십시오."),
		"offline" => HostText.S(
			ProductInfo.Name + " could not reach the sign-in service for 24 hours. Connect to the internet and sign in again.",
			ProductInfo.Name + "이(가) 24시간 동안 로그인 서비스에 연결하지 못했습니다. 인터넷에 연결한 뒤 다시 로그인하십시오."),
		"user" => HostText.S("You signed out.", "로그아웃했습니다."),
		_ => HostText.S(
			"Your sign-in is no longer valid. Sign in again.",
			"로그인이 더 이상 유효하지 않습니다. 다시 로그인하십시오.")
	};

	/// <summary>
	/// Web defaults give camelCase, case-insensitive names; Save and Load share these options, or a
	/// saved session stops reading back.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	// Extra safety beyond DPAPI, so another process running as this user still needs this value.
	private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GalveRix.Auth.v1");

	// How far the clock may lag behind the furthest date seen before the licence stops counting.
	private static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(10);

	private readonly ILogger<AuthService> _logger;
	private readonly SignInClient? _client;
	private readonly string _path;

	private sealed record Saved(string Licence, string RefreshToken, AccountInfo? Account, DateTimeOffset FurthestSeen);

	private Saved? _saved;
	private CancellationTokenSource? _renewing;
	private int _signingOut;                // 1 once this computer has let go; any task left over then stays out of the way too

	public AuthService(ILogger<AuthService> logger)
	{
		_logger = logger;
		_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"GalveRix", ProductInfo.Id, "auth", "session.dat");

		if (ProductInfo.AuthServer is { } server && ProductInfo.AuthPublicKey is not null)
		{
			_client = new SignInClient(
				new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
				new Uri(server), ProductInfo.Id, DeviceId(), Environment.MachineName);
			// Without a sign-in server the saved file is never read, so Current stays null.
			_saved = Load();
		}
	}

	/// <summary>True when this build is expected to sign in at all.</summary>
	public bool Required => _client is not null;

	/// <summary>
	/// This computer's licence, verified now; null when signed out or when the clock is behind
	/// the furthest date seen.
	/// </summary>
	public Licence? Current
	{
		get
		{
			if (_client is null || _saved is null) return null;
			var now = DateTimeOffset.UtcNow;
			// With the furthest date at 12:00 and ten minutes of slack, a clock at 11:49 gives
			// null and one at 11:51 still verifies.
			if (now < _saved.FurthestSeen - ClockSlack) return null;
			return LicenceVerifier.Verify(_saved.Licence, ProductInfo.AuthPublicKey!, ProductInfo.Id, _client.DeviceId, now);
		}
	}

	/// <summary>
	/// The account shows only while the licence verifies, so an expired or clock-rejected session
	/// hides it too.
	/// </summary>
	public AccountInfo? Account => Current is null ? null : _saved?.Account;

	/// <summary>Signed out, with the reason.</summary>
	public event Action<string>? SignedOut;

	/// <summary>
	/// Call only when Required is true; otherwise there is no client and this throws.
	/// </summary>
	public PendingSignIn StartSignIn(string language) => _client!.Start(language);

	/// <summary>Waits until the browser finishes, up to the fifteen minutes the ticket allows.</summary>
	public async Task<(bool Ok, string? Error)> WaitForSignInAsync(PendingSignIn pending, CancellationToken cancellation)
	{
		while (DateTimeOffset.UtcNow - pending.Started < TimeSpan.FromMinutes(15))
		{
			await Task.Delay(TimeSpan.FromSeconds(2), cancellation);
			var answer = await _client!.PollAsync(pending, cancellation);
			// An unreachable server or an unfinished browser keeps the wait going; any other error
			// ends it.
			if (answer.Offline) continue;
			if (answer.Error == "authorization_pending") continue;
			if (answer.Tokens is null) return (false, answer.Error);
			if (!Accept(answer.Tokens)) return (false, "invalid_licence");
			// A previous Stop left this at 1; without clearing it, the next sign-out or refusal
			// would be ignored.
			Interlocked.Exchange(ref _signingOut, 0);
			_logger.LogInformation("Signed in as {Email}", answer.Tokens.Account?.Email);
			return (true, null);
		}
		return (false, "expired_token");
	}

	/// <summary>Starts the background loop that keeps the session alive while the app is open.</summary>
	public void StartRenewing()
	{
		// One loop at a time; Stop clears _renewing, so a later call can start a fresh loop.
		if (_client is null || _renewing is not null) return;
		_renewing = new CancellationTokenSource();
		var stop = _renewing.Token;
		_ = Task.Run(async () =>
		{
			// A zero wait makes the first renewal run as soon as the loop starts.
			var wait = TimeSpan.Zero;
			while (!stop.IsCancellationRequested)
			{
				try { await Task.Delay(wait, stop); } catch (TaskCanceledException) { break; }
				wait = await RenewOnceAsync(stop);
			}
		}, stop);
	}

	/// <returns>How long to wait before the next attempt.</returns>
	private async Task<TimeSpan> RenewOnceAsync(CancellationToken stop)
	{
		// Read once, because Stop may clear _saved while the renewal is in flight.
		var saved = _saved;
		if (saved is null) { Stop("signed_out"); return TimeSpan.FromMinutes(5); }

		var answer = await _client!.RenewAsync(saved.RefreshToken, stop);
		// RenewIn is taken in seconds and held between one minute and one hour; 10 becomes 60,
		// 7200 becomes 3600.
		if (answer.Tokens is { } tokens && Accept(tokens))
			return TimeSpan.FromSeconds(Math.Clamp(tokens.RenewIn, 60, 3600));

		// The server's word is final; "the server could not be reached" never is.
		if (answer.Error is { } refused)
		{
			_logger.LogWarning("Licence renewal refused: {Error}", refused);
			Stop(refused);
			return TimeSpan.FromMinutes(5);
		}

		Touch();                            // nothing new, but the furthest-seen date moves
		// Once Current stops verifying, the reason is no_licence when LicenceEnds, in Unix
		// milliseconds, has passed, and offline otherwise.
		if (Current == null)
			Stop(_saved?.Account?.LicenceEnds is { } ends && DateTimeOffset.FromUnixTimeMilliseconds(ends) <= DateTimeOffset.UtcNow ? "no_licence" : "offline");
		return TimeSpan.FromMinutes(1);     // try again soon
	}

	public async Task SignOutAsync()
	{
		var saved = _saved;
		if (saved is not null && _client is not null)
			await _client.SignOutAsync(saved.RefreshToken);
		Stop("user");
	}

	private void Stop(string reason)
	{
		// Only the first caller lets go; any later one must not let go a second time.
		if (Interlocked.Exchange(ref _signingOut, 1) == 1) return;
		_renewing?.Cancel();
		// Cleared so StartRenewing can begin a new loop after the next sign-in.
		_renewing = null;
		_saved = null;
		// A file that cannot be deleted is passed over; the session in memory is already gone.
		try { File.Delete(_path); } catch (IOException) { }
		_logger.LogInformation("Signed out: {Reason}", reason);
		SignedOut?.Invoke(reason);
	}

	private bool Accept(SessionTokens tokens)
	{
		var now = DateTimeOffset.UtcNow;
		if (LicenceVerifier.Verify(tokens.Licence, ProductInfo.AuthPublicKey!, ProductInfo.Id, _client!.DeviceId, now) is null)
		{
			_logger.LogError("The server sent a licence that does not verify (wrong public key in this build?)");
			return false;
		}
		// Keep the furthest date ever seen, so a clock turned back is still noticed.
		var firstSeen = _saved is { } earlier && earlier.FurthestSeen > now ? earlier.FurthestSeen : now;
		// A saved furthest date of 12:00 with the clock now at 11:30 keeps 12:00.
		_saved = new Saved(tokens.Licence, tokens.RefreshToken, tokens.Account, firstSeen);
		Save(_saved);
		return true;
	}

	/// <summary>Records that the clock was seen to move on.</summary>
	private void Touch()
	{
		var saved = _saved;
		if (saved is null) return;
		// The furthest date only moves forward; an earlier clock never pulls it back.
		if (DateTimeOffset.UtcNow <= saved.FurthestSeen) return;
		_saved = saved with { FurthestSeen = DateTimeOffset.UtcNow };
		Save(_saved);
	}

	private Saved? Load()
	{
		try
		{
			if (!File.Exists(_path)) return null;
			// CurrentUser scope opens only under this Windows account, and Entropy must match the
			// value Save used.
			var clear = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(_path),
				Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
			return JsonSerializer.Deserialize<Saved>(clear, Json);
		}
		catch (Exception e) when (e is IOException or System.Security.Cryptography.CryptographicException or JsonException or UnauthorizedAccessException)
		{
			// A sign-in that cannot be read is a sign-in that does not exist; the next start
			// asks for the browser again rather than refusing to start at all.
			_logger.LogWarning(e, "The saved sign-in could not be read; signing in again");
			return null;
		}
	}

	private void Save(Saved saved)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			var sealedBytes = System.Security.Cryptography.ProtectedData.Protect(
				JsonSerializer.SerializeToUtf8Bytes(saved, Json), Entropy,
				System.Security.Cryptography.DataProtectionScope.CurrentUser);
			// Write-then-move: a crash mid-write leaves the previous session, not half of one.
			var temp = _path + ".tmp";
			File.WriteAllBytes(temp, sealedBytes);
			File.Move(temp, _path, overwrite: true);
		}
		catch (Exception e) when (e is IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
		{
			// Worse next start, not wrong now: the user still gets to the app.
			_logger.LogWarning(e, "The sign-in could not be saved; it lasts until the app closes");
		}
	}

	/// <summary>Stable for this computer and this user; never sent as anything but a hash.</summary>
	private static string DeviceId()
	{
		// A missing or non-string MachineGuid falls back to the computer name.
		var machine = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
			?? Environment.MachineName;
		var user = Security.GetCurrent().User?.Value ?? Environment.UserName;
		// The 32-byte hash gives 43 Base64Url characters, cut to 32; changing the prefix or the
		// cut changes the id that licences verify against.
		return LicenceVerifier.ToBase64Url(System.Security.Cryptography.SHA256.HashData(
			Encoding.UTF8.GetBytes("fea-device|" + machine + "|" + user)))[..32];
	}
}
