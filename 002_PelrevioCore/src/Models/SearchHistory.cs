/*
 * Realm-stored search entry with a Guid key, term, date and favorite flag.
 */
using System;
using System.Collections.Generic;
using Realms;

namespace Pelrevio.Core.Models;

[Preserve(AllMembers = true)]
public class SearchHistory : RealmObject
{
    [PrimaryKey]
    public Guid Id { get; set; }
    public string SearchTerm { get; set; }
    public DateTimeOffset SearchDate { get; set; }
    public bool IsFavorite { get; set; }
    /// <summary>
    /// Getter-only, so Realm supplies the list and callers add to it rather than replace it.
    /// </summary>
    public IList<SearchHistoryDetail> Details { get; }
}
