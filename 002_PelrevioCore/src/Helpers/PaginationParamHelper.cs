/*
 * Builds the default query parameters for a paged list request: results per page come from
 * DocumentConstants.PageCount, and ordering, search text and direction are left empty. Each call
 * returns a new list, so callers can add to it without affecting other callers.
 */
using System.Collections.Generic;
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Utilities;

namespace Pelrevio.Core.Helpers
{
    public class PaginationParamHelper
    {
        public static List<KeyValuePair<string, string>> GetPaginationParams()
        {
            return new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("resultsPerPage", DocumentConstants.PageCount.ToString()),
                new KeyValuePair<string, string>("orderBy", ""),
                new KeyValuePair<string, string>("searchTxt", ""),
                new KeyValuePair<string, string>("orderDir", "")
            };
        }
    }
}
