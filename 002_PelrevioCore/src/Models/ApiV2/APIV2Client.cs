/*
 * Pairs a client's numeric id with its name, both as public fields.
 */
namespace Pelrevio.Core.Models.ApiV2;

public class APIV2Client
{
	public long id;
	public string name;
}
