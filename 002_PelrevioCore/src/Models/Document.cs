/*
 * Plain models for a document attribute: a name and description, with a value holding a type, text
 * and numeric id.
 */
using Pelrevio.Core.Models.ApiV2;
using System.Text.Json.Serialization;

namespace Pelrevio.Core.Models;

public class DocumentAttribute
{
    public string Name { get; set; }

    public string Description { get; set; }

    public DocumentValue Value { get; set; }
}

public class DocumentValue
{
    public string Type { get; set; }

    public string Text { get; set; }
    public long Id { get; set; }
}
