/*
 * Holds the Key, Mfa_Key and Method strings of a two-factor challenge; all are nullable.
 */
namespace Pelrevio.Core.Models;

public class API2FactorChallengeDetail
{
    public String? Key {get;set;}
    public String? Mfa_Key {get;set;}
    public String? Method {get;set;}
}
