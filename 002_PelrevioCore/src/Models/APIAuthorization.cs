/*
 * Response wrapper whose Results hold the authorized APIUser, which may be null.
 */
namespace Pelrevio.Core.Models;

public class APIAuthorization : APIBase
{
    public APIUser? Results { get; set; }
}
