/*
 * Pulls single query parameters out of SSO URLs: redirect_uri from the sign-in URL and code from
 * the redirect. A missing parameter gives null. A null, relative or malformed URL throws inside
 * Uri and yields an empty string instead.
 */
using System;
using System.Collections.Specialized;
using System.Web;

namespace Pelrevio.Core.Helpers
{
    public static class SSOHelper
    {
        public static string GetRedirectURL(string ssoURL)
        {
            try
            {
                var uri = new Uri(ssoURL);

                // ParseQueryString URL-decodes the values, so percent-escapes come back decoded.
                NameValueCollection qscoll = System.Web.HttpUtility.ParseQueryString(uri.Query);
                return qscoll["redirect_uri"];
            }
            catch (Exception)
            {
                // Handle exceptions (invalid URL, etc.)
                return "";
            }
        }

        public static string GetSSOCode(string ssoRedirect)
        {
            try
            {
                var uri = new Uri(ssoRedirect);

                NameValueCollection qscoll = System.Web.HttpUtility.ParseQueryString(uri.Query);
                return qscoll["code"];
            }
            catch (Exception)
            {
                // Handle exceptions (invalid URL, etc.)
                return "";
            }
        }
    }
}
