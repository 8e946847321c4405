/*
 * Holds storage choices whose location and two flags are nullable, so each of them can be left
 * unset.
 */
using Pelrevio.Core.Enums;

namespace Pelrevio.Core.Models.Domain;
public class StorageOptions
{
	public StorageLocation? StorageLocation { get; set; }

	public bool? UseSecureStorage { get; set; }

	public string UserId { get; set; }

	public string Email { get; set; }

	public bool? SkipTokenStorage { get; set; }
}
