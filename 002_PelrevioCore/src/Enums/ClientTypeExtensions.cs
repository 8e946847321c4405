/*
 * Maps each ClientType to a lowercase string; DirectoryConnector yields "connector", and any value
 * not listed yields an empty string.
 */
namespace Pelrevio.Core.Enums
{
	public static class ClientTypeExtensions
	{
		public static string GetString(this ClientType me)
		{
			switch (me)
			{
				case ClientType.Web: return "web";
				case ClientType.Browser: return "browser";
				case ClientType.Desktop: return "desktop";
				case ClientType.Mobile: return "mobile";
				case ClientType.Cli: return "cli";
				case ClientType.DirectoryConnector: return "connector";
				default: return "";
			}
		}
	}
}
