/*
 * Adds two password slots, data and credential, to the base response members.
 */
namespace Pelrevio.Core.Models.ApiV2;

public class APIV2PasswordReturn : APIV2BaseResponse
{
	public APIV2Password data;
	public APIV2Password credential;
}
