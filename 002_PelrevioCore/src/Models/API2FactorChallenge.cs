/*
 * Response wrapper whose Results hold the details of a two-factor challenge.
 */
namespace Pelrevio.Core.Models;

public class API2FactorChallenge : APIBase
{
    public API2FactorChallengeDetail? Results { get; set; }
}
