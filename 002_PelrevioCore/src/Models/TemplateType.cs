/*
 * Plain description of a template type, whose FolderType is derived from its name.
 */
using Realms;

namespace Pelrevio.Core.Models;

public class TemplateType
{
    public TemplateType(int id, string name, string icon, int categoryId)
    {
        Id = id;
        Name = name;
        Icon = icon;
        CategoryId = categoryId;
        // Computed once here, so setting Name later leaves FolderType unchanged.
        FolderType = GetFolderType(name);
    }

    [PrimaryKey]
    public long Id { get; set; }
    public string Name { get; set; }
    public string Icon { get; set; }
    public long CategoryId { get; set; }
    public string FolderType { get; set; }

    /// <summary>
    /// Only the exact, case-sensitive names "Articles" and "Files" map, to "article" and "file";
    /// any other name, null included, gives null.
    /// </summary>
    private string GetFolderType(string name)
    {
        if (name == "Articles")
            return "article";
        if (name == "Files")
            return "file";

        return null;
    }
}
