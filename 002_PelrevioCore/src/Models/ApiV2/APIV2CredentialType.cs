/*
 * Adds one CredentialType, held in Data, to the APIV2BaseResponse members.
 */
namespace Pelrevio.Core.Models.ApiV2;

public class APIV2CredentialType : APIV2BaseResponse
{
	public CredentialType Data { get; set; }

}
