/*
 * Read-only shape of a listed item: ids, model, display text, icons, client and folder ownership,
 * vault flags and search matching.
 */
namespace Pelrevio.App.Interfaces;

/// <summary>
/// Because T is out, an item over a derived model can be used as a base-model item.
/// </summary>
public interface IListViewModel<out T>
{
    long Id { get; }
    T Model { get; }
    int SortOrder { get; }
    char TypeIcon { get; }
    char ActionIcon { get; }
    string Title { get; }
    string Description { get; }
    long ClientId { get; }
    bool BelongsToClient { get; }
    string ClientName { get; }
    long? FolderId { get; }
    bool IsVault { get; }
    bool IsCompanyVault { get; }
    bool SearchString(string searchText);
    bool HasTotp { get; }
}
