/// <summary>
/// Values kept between visits to the menu scene.
/// </summary>
public static class HubInfo
{
	/// <summary>
	/// The realtime server's lobby URL and app key last used to connect.
	/// </summary>
	public static class Rtm
	{
		public static string Url = string.Empty;
		public static string Appkey = string.Empty;
	}
}
