/*
 * Reduces a URL to its root domain for host matching, and returns an empty string for empty or
 * unparseable input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrevio.Core.Utilities.Legacy
{
    public static class RootDomain
    {
        public static string Get(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return "";
            }

            // The scheme test looks anywhere in the text and ignores case.
            if (!url.Contains("https://", StringComparison.OrdinalIgnoreCase) && !url.Contains("http://", StringComparison.OrdinalIgnoreCase))
            {
                url = url.Insert(0, "https://");
            }

            // Text that is no address (spaces, invalid host characters) has no domain.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return "";
            }

            var authority = uri.Authority;

            if (authority.Contains("www."))
            {
                var wwwIndex = authority.IndexOf("www.", StringComparison.Ordinal);
                authority = authority.Remove(wwwIndex, 4);
            }

            var authorityParts = authority.Split('.').ToList();

            // Keeps the last two labels, so "mail.example.com" gives "example.com"; a port stays
            // attached, as in "example.com:8080".
            if (authorityParts.Count > 2)
            {
                authority = authorityParts[authorityParts.Count - 2] + "." + authorityParts[authorityParts.Count - 1];
                // Two two-letter labels at the end are treated as a country suffix:
                // "mail.example.co.uk" first gives "co.uk", then "example.co.uk".
                if (authorityParts[authorityParts.Count - 2].Length == 2 && authorityParts[authorityParts.Count - 1].Length == 2)
                {
                    authority = authorityParts[authorityParts.Count - 3] + "." + authority;
                }
            }

            return authority;
        }
    }
}
