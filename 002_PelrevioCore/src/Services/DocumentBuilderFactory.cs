/*
 * Picks a document builder by type name: "string" and "html" get their own builders, and any other
 * value, null included, gets the linked-item builder.
 */
namespace Pelrevio.Core.Services
{
    public static class DocumentBuilderFactory
    {
        public static IDocumentBuilder GetDocumentBuilder(string type)
        {
            switch (type)
            {
                case "string":
                    return new DocumentFactory.StringDocumentBuilder();
                case "html":
                    return new DocumentFactory.HTMLDocumentBuilder();
                default:
                    return new DocumentFactory.LinkedItemDocumentBuilder();
            }
        }
    }
}
