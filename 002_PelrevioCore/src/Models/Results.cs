/*
 * Plain result holder: a success flag, message, payload string, MFAMethod and an Id.
 */
namespace Pelrevio.Core.Models;

public class Results
{
    public bool Success { get; set; }
    public string Data { get; set; }
    public string Message { get; set; }
    public string MFAMethod { get; set; }
    public long Id { get; set; }
}
