namespace GalveRix.Desktop.Licensing;

/// <summary>
/// Which language an inline message appears in: the language the user picked, or the system's.
/// </summary>
public static class HostText
{
	public static bool Korean
	{
		get
		{
			var saved = Microsoft.Maui.Storage.Preferences.Default.Get("ui.locale", "");
			var name = saved != "" ? saved : System.Globalization.CultureInfo.CurrentUICulture.Name;
			// Any name starting with "ko", such as ko or ko-KR, shows Korean; every other name
			// shows English.
			return name.StartsWith("ko", StringComparison.OrdinalIgnoreCase);
		}
	}

	public static string S(string english, string korean) => Korean ? korean : english;
}
