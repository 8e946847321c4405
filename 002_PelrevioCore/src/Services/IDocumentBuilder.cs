using Microsoft.Maui.Controls;
using Pelrevio.Core.Models;

namespace Pelrevio.Core.Services;

/// <summary>
/// Builds the MAUI layouts for one document attribute, one for editing and one for read-only
/// detail.
/// </summary>
public interface IDocumentBuilder
{
    // Documents are read-only in the app, so a builder's edit layout is its detail layout.
    StackLayout GetAddEditLayout(DocumentAttribute documentAttribute) => GetDetailLayout(documentAttribute);
    StackLayout GetDetailLayout(DocumentAttribute documentAttribute);
}
