using System.Net;
using System.Text.Json;

namespace Pelrevio.Core.Models.Response;

/// <summary>
/// A failed server reply: the status code and the message the server sent, if any.
/// </summary>
public class ErrorResponse
{
    public ErrorResponse()
    {
    }

    public ErrorResponse(JsonDocument response, HttpStatusCode status, bool identityResponse = false)
    {
        StatusCode = status;
        if (response?.RootElement.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        foreach (var property in response.RootElement.EnumerateObject())
        {
            // The identity endpoint (refresh) names the text "error_description"; the API names it "message".
            var name = property.Name.ToLowerInvariant();
            if (property.Value.ValueKind == JsonValueKind.String &&
                (name == "message" || (identityResponse && name == "error_description")))
            {
                Message = property.Value.GetString();
            }
        }
    }

    public HttpStatusCode StatusCode { get; set; }
    public string Message { get; set; }

    public string GetFullMessage()
    {
        return string.IsNullOrWhiteSpace(Message) ? $"Request failed ({(int)StatusCode})." : Message;
    }
}
