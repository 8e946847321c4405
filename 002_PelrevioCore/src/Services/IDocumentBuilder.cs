using Microsoft.Maui.Controls;
using Pelrevio.Core.Models;

namespace Pelrevio.Core.Services;

/// <summary>
/// Builds the MAUI layouts for one document attribute, one for editing and one for read-only
/// detail.
/// </summary>
public interface IDocumentBuilder
{
    StackLayout GetAddEditLayout(DocumentAttribute documentAttribute);
    StackLayout GetDetailLayout(DocumentAttribute documentAttribute);
}
