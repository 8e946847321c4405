/*
 * Values are implicit: Credential 0, Client 1, APIDocument 2, so reordering changes them.
 */
namespace Pelrevio.Core.Models
{
    public enum ObjectType
    {
        Credential,
        Client, 
        APIDocument,
    }
}
