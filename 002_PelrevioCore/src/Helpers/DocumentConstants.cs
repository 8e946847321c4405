/*
 * Holds a fixed table from numeric template ids to document type names, with a case-insensitive
 * reverse lookup by name.
 */
using System;
using System.Collections.Generic;

namespace Pelrevio.Core.Helpers
{
    public static class DocumentConstants
    {
        public const long PageCount = 20;

        /// <summary>
        /// Keys are neither contiguous nor in order, so callers must read ids from this table
        /// rather than compute them; each name appears only once.
        /// </summary>
        public static Dictionary<long, string> DocumentTypes = new()
        {
            { 1, "asset" },
            { 2, "active_directory" },
            { 5, "application" },
            { 6, "backup" },
            { 7, "email" },
            { 8, "file_sharing" },
            { 21, "contact" },
            { 24, "location" },
            { 9, "internet" },
            { 10, "lan" },
            { 11, "printing" },
            { 12, "remote_access" },
            { 13, "vendor" },
            { 14, "virtualization" },
            { 15, "voice" },
            { 16, "wireless" },
            { 17, "licencing" },
            { 18, "custom" },
            { 60, "ssl" },
            { 50, "domain" },
            { 30, "article" },
            { 40, "file" }
        };

        /// <summary>
        /// Scans every entry and compares names ignoring case, so "SSL" yields 60 and true; an
        /// unknown name, or null, yields 0 and false.
        /// </summary>
        public static bool TryGetTemplateId(string documentType, out long templateId)
        {
            foreach (var kvp in DocumentTypes)
            {
                if (kvp.Value.Equals(documentType, StringComparison.OrdinalIgnoreCase))
                {
                    templateId = kvp.Key;
                    return true;
                }
            }
            templateId = 0;
            return false;
        }
    }
}
