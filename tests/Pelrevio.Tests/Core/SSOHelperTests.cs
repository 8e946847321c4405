/*
 * Checks how SSOHelper reads the redirect address from a sign-in URL and the one-time code from a
 * callback URL.
 */
using Pelrevio.Core.Helpers;
using Xunit;

namespace Pelrevio.Tests.Core;

public class SSOHelperTests
{
    [Fact]
    public void ReadsTheRedirectAndTheCodeFromTheirUrls()
    {
        // redirect_uri is percent-encoded here, so the first assertion also checks that the value
        // comes back decoded.
        var login = "http://127.0.0.1:8082/sso/login?org=1&redirect_uri=http%3A%2F%2F127.0.0.1%3A8082%2Fsso%2Fcallback";

        Assert.Equal("http://127.0.0.1:8082/sso/callback", SSOHelper.GetRedirectURL(login));
        Assert.Equal("a1b2", SSOHelper.GetSSOCode("http://127.0.0.1:8082/sso/callback?code=a1b2"));
        // A missing parameter is null; a string that is no URL is empty.
        Assert.Null(SSOHelper.GetSSOCode("http://127.0.0.1:8082/sso/callback?state=x"));
        Assert.Equal("", SSOHelper.GetRedirectURL("not a url"));
    }
}
