/*
 * Realm-stored logo with Id as its primary key, holding a URL and image bytes; the two-argument
 * constructor leaves Id at 0.
 */
using Realms;
namespace Pelrevio.Core.Models.Legacy;

[Realms.PreserveAttribute(AllMembers = true)]
public class Logo : RealmObject
{
	[Realms.PrimaryKey]
	public long Id { get; set; }
	public string URL { get; set; }
	public byte[] LogoByteArray { get; set; }

	public Logo() { }

	public Logo(string url, byte[] logoByteArray)

	{
		URL = url;
		LogoByteArray = logoByteArray;
	}
}
