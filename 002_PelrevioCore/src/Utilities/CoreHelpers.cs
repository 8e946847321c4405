namespace Pelrevio.Core.Utilities;

public static class CoreHelpers
{
    /// <summary>
    /// The URL's host, or null when it is not an absolute URL.
    /// </summary>
    public static string GetDomain(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : null;
    }
}
