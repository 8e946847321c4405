/*
 * JSON shape of an item view as itemId, type and viewDate, keeping the date as unparsed text.
 */
using System;
using System.Text.Json.Serialization;

namespace Pelrevio.Core.Models;

public class UserActionViewDto
{
    [JsonPropertyName("itemId")] public long ItemId { get; set; }

    [JsonPropertyName("type")] 
    public string Type { get; set; }

    [JsonPropertyName("viewDate")] public string ViewDate { get; set; }
}
