/*
 * Requires only a readable and writable long Id from implementing types.
 */
namespace Pelrevio.Core.Models
{
    public interface ISearchable
    {
        long Id { get; set; }
    }
}
