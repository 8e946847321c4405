namespace Pelrevio.App;

/// <summary>
/// Marks the pages that show a vault's contents.
/// </summary>
public interface IPage
{
}
