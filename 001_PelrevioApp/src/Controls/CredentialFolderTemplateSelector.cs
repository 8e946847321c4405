/*
 * Returns the Credential template for CredentialListView items and the Folder template for any
 * other item, including null.
 */
using Pelrevio.App.Models;

namespace Pelrevio.App.Controls;

public class CredentialFolderTemplateSelector : DataTemplateSelector
{
    public DataTemplate Credential { get; set; }
    public DataTemplate Folder { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        if (item is CredentialListView)
        {
            return Credential;
        }

        return Folder;
    }
}
