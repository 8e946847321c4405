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

            if (!url.Contains("https://") && !url.Contains("http://"))
            {
                url = url.Insert(0, "https://");
            }

            var authority = new Uri(url).Authority;

            if (authority.Contains("www."))
            {
                var wwwIndex = authority.IndexOf("www.", StringComparison.Ordinal);
                authority = authority.Remove(wwwIndex, 4);
            }

            var authorityParts = authority.Split('.').ToList();

            if (authorityParts.Count > 2)
            {
                authority = authorityParts[authorityParts.Count - 2] + "." + authorityParts[authorityParts.Count - 1];
                if (authorityParts[authorityParts.Count - 2].Length == 2 && authorityParts[authorityParts.Count - 1].Length == 2)
                {
                    authority = authorityParts[authorityParts.Count - 3] + "." + authority;
                }
            }

            return authority;
        }
    }
}
