/*
 * Builds view items and request parameters for document listings. GetDocumentFolderList merges the
 * folders and documents under one parent into a single list, with folders first. The two parameter
 * builders start from the shared pagination parameters and add type and client filters.
 * GetCloverUri rewrites a service URL depending on the IsLocalBox setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrevio.Core.Models;

namespace Pelrevio.Core.Utilities;

public static class ApiHelper
{
    public static List<DocumentFolderView> GetDocumentFolderList(IList<Folder> foldersForClient, List<APIDocument> documentList, 
        TemplateType template, long parentId)
    {
        var folderList = new List<DocumentFolderView>();
        if (foldersForClient is { Count: > 0 }) {
            // Only folders whose Type matches the template's FolderType are considered. With
            // parentId 0, a folder whose Parent_Id is 0 or null counts as root.
            foreach (var folder in foldersForClient.Where(e => e.Type == template.FolderType))
            {
                // Add folder since its parent is the requested folder
                if (folder.Parent_Id == parentId)
                {
                    var documentFolderItem = new DocumentFolderView(folder);
                    folderList.Add(documentFolderItem);
                }
                else if (parentId == 0 && (folder.Parent_Id == 0 || folder.Parent_Id is null))
                {
                    // Add folder since the root directory
                    var documentFolderItem = new DocumentFolderView(folder);
                    folderList.Add(documentFolderItem);
                }
            }
        }

        // Null or empty inputs add nothing, so with both empty the result is an empty list.
        if (documentList is { Count: > 0 })
        {
            foreach (var document in documentList.ToList())
            {
                // Documents match on Folder_Id alone; unlike folders, there is no null-as-root
                // case.
                if (document.Folder_Id != parentId) 
                    continue;
                var documentFolderItem = new DocumentFolderView(document);
                // Each document item carries the id of the template this listing was built for.
                documentFolderItem.DocumentItem.TemplateTypeId = template.Id;
                folderList.Add(documentFolderItem);
            }
        }

        return folderList;
    }
    
    
    public static List<KeyValuePair<string, string>> GetDocumentParameters(long clientId, long templateId, 
        long parentId = 0, int pageIndex = 1)
    {
        // templateId must be a key in DocumentTypes; its entry is sent as the type parameter.
        string documentType = Pelrevio.Core.Helpers.DocumentConstants.DocumentTypes[templateId];
       
        var parameters = Pelrevio.Core.Helpers.PaginationParamHelper.GetPaginationParams();
        
        parameters.Add(new KeyValuePair<string, string>("pageNum", pageIndex.ToString()));
        parameters.Add(new KeyValuePair<string, string>("type", documentType));
        parameters.Add(new KeyValuePair<string, string>("clientId", clientId.ToString()));
        
        return parameters;
    }
    
    public static List<KeyValuePair<string, string>> GetDocumentFolderParameters(long clientId, string templateType,
        long parentId = 0, bool areFoldersSaved = false)
    {
        var parameters = Pelrevio.Core.Helpers.PaginationParamHelper.GetPaginationParams();
       
        parameters.Add(new KeyValuePair<string, string>("type", templateType));
        parameters.Add(new KeyValuePair<string, string>("clientId", clientId.ToString()));
        // parentFolderId is added only when areFoldersSaved is false.
        if (!areFoldersSaved)
        {
            parameters.Add(new KeyValuePair<string, string>("parentFolderId", parentId.ToString()));
        }

        return parameters;
    }
    
    /// <summary>
    /// Local boxes swap port 82 for 81; all other hosts get "-clover" inserted before
    /// ".pelreviomsp".
    /// </summary>
    public static string GetCloverUri(string url)
    {
             
        if (AppSettings.IsLocalBox)
        {
            // Replace changes every occurrence, so host:82/api becomes host:81/api, and a URL
            // without the pattern comes back unchanged.
            return url.Replace(":82", ":81");
        }
        return url.Replace(".pelreviomsp", "-clover.pelreviomsp");
    }
}
