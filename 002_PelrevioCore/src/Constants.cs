/*
 * Shared constants: storage key names, the access-token header name, a security idle limit of 10
 * minutes and an unlock delay of 50 ms.
 */
namespace Pelrevio.Core;

public static class Constants
{
    public const string StateKey = "state";
    
    public const string AppIdKey = "appId";
    public const string RegionEnvironment = "regionEnvironment";
    public const string PreAuthEnvironmentUrlsKey = "preAuthEnvironmentUrls";
    
    public const string XAccessTokenHeaderKey = "x-access-token";
    
    public const int SecurityMaxIdleMinutes = 10;
    public const int UnlockDelayMs = 50;
}
