/*
 * Wraps either a folder or a document as one row of a mixed list, so the list binds to the same
 * properties for both. The folder constructor sets FolderItem and the document constructor builds
 * DocumentItem. IsFolder is just whether FolderItem is set. Every display property branches on it,
 * giving folders fixed values and reading the rest from the document. The icon and color getters
 * query the service container and application resources on each read.
 */
using Pelrevio.Core.Enums;
using Pelrevio.Core.Helpers;
using Microsoft.Maui.Graphics;
using Pelrevio.Core.Models.ApiV2;
using Pelrevio.Core.Utilities;
using Pelrevio.Core.Abstractions.DataService;
using System;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Pelrevio.Core.Models;

public class DocumentFolderView
{
    private int pageIndex;

    public Folder FolderItem { get; set; }
    public APIFolderDocument DocumentItem { get; set; }

    #region Constructor 

    public DocumentFolderView(APIDocument document)
    {
        // Copies the listed fields of the document into a new APIFolderDocument, and any field not
        // listed keeps its default.
        DocumentItem =
            new APIFolderDocument()
            {

                Id = document.Id,
                Client_Id = document.Client_Id,
                Label = document.Label,
                Client_Name = document.Client_Name,
                Description = document.Description,
                TemplateId = document.TemplateId,
                Folder_Id = document.Folder_Id,
                Type = document.Type,
                TemplateName = document.TemplateName,
                TemplateTypeId = document.TemplateTypeId,
                Accessible = document.Accessible
            };
    }

    public DocumentFolderView(Folder folder)
    {
        FolderItem = folder;
    }
    #endregion



    #region Public Properties

    public int PageIndex
    {
        get => pageIndex;
        // Folders ignore the value and store 0, so only documents carry a page index.
        set
        {
            if (IsFolder)
                pageIndex = 0;
            else
                pageIndex = value;
        }
    }
    public string ClientName => DocumentItem.Client_Name;

    public bool IsFolder => FolderItem != null;

    /// <summary>
    /// Folders get 0 and documents 1, so an ascending sort on this puts all folders before
    /// documents.
    /// </summary>
    public int SortOrder => !IsFolder ? 1 : 0;

    public char TypeIcon
    {
        get
        {
            if (IsFolder)
                return '\uF07B';

            // Finds the first DocumentTypes entry whose value contains the document's Type and
            // takes its key as the template type id to look up.
            long docTypeId = DocumentConstants.DocumentTypes.FirstOrDefault(x => x.Value.Contains(DocumentItem.Type)).Key;
            // Template types come from the document data service registered under
            // "documentDataService", and the one whose Id equals that key is used.
            TemplateType docType = ServiceContainer.Resolve<IDocumentDataService>("documentDataService", false).GetTemplateTypes().Find((x) => x.Id == docTypeId);
            // A type that is not known, or not cached, shows no icon.
            if (docType == null)
                return ' ';
            // Icon must hold exactly one character, because char.Parse throws otherwise.
            return char.Parse(docType.Icon);
        }
    }

    public Color TypeIconColor
    {
        get
        {
            // Folders use ColorPrimary, accessible documents ColorSecondary and the rest
            // InAccessibleColor. Each branch returns null when its resource key is missing, so
            // callers must accept a null color.
            if (IsFolder)
            {
                if (Application.Current.Resources.TryGetValue("ColorPrimary", out var colorPrimary))
                    return (Color)colorPrimary;
                else
                    return null;
            }

            if (IsAccessible)
            {
                if (Application.Current.Resources.TryGetValue("ColorSecondary", out var colorSecondary))
                    return (Color)colorSecondary;
                else
                    return null;
            }

            if (Application.Current.Resources.TryGetValue("InAccessibleColor", out var inaccessibleColor))
                return (Color)inaccessibleColor;
            else
                return null;
        }
    }
    public char ActionIcon
    {
        get
        {
            if (IsFolder)
                return '\uF054';

            // Inaccessible documents get a blank glyph, so they show no action.
            return IsAccessible ? '\uF142' : ' ';
        }
    }

    public string Title
    {
        get
        {
            // A null or empty document label yields an empty string rather than null.
            if (IsFolder)
                return FolderItem.Name;
            else
                return string.IsNullOrEmpty(DocumentItem.Label) ? "" : DocumentItem.Label;

        }
    }

    public string Description
    {
        get
        {
            if (IsFolder)
            {
                return "";
            }
            else
            {
                return string.IsNullOrEmpty(DocumentItem.Description) ? "" : DocumentItem.Description;
            }
        }
    }

    public long ClientId
    {
        get
        {
            if (IsFolder)
            {
                return FolderItem.Client_Id;
            }
            else
            {
                return DocumentItem.Client_Id;
            }
        }
    }

    public long FolderId
    {
        get
        {
            if (IsFolder)
            {
                return FolderItem.Id;
            }
            else
            {
                // Documents report 0 here, since they hold no folder id.
                return 0;
            }
        }
    }

    public bool IsAccessible
    {
        get
        {
            if (IsFolder)
            {
                // Folders always count as accessible.
                return true;
            }
            else
            {
                return DocumentItem.Accessible;
            }

        }
    }

    #endregion
}
