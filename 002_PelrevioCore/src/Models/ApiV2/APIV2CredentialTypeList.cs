/*
 * Holds a list of credential types with a success flag and a count.
 */
namespace Pelrevio.Core.Models.ApiV2;

public class APIV2CredentialTypeList
{
	public bool success { get; set; }
	public IList<CredentialType> credential_types { get; set; }
	public int count { get; set; }
}
