/*
 * Builds the detail block for a linked-item attribute as two stacked labels: the attribute's name
 * in the "subTitle" style, followed by its value text in the "labelStyle" style. A top margin of
 * 15 sets the block apart from the one before it.
 */
using Pelrevio.Core.Models;

namespace Pelrevio.Core.Services.DocumentFactory;

public class LinkedItemDocumentBuilder : IDocumentBuilder
{
    public Microsoft.Maui.Controls.StackLayout GetDetailLayout(DocumentAttribute documentAttribute)
    {
        // Thickness takes left, top, right and bottom in that order, so only the top gets space.
        var stack = new Microsoft.Maui.Controls.StackLayout()
        {
            Margin = new Microsoft.Maui.Thickness(0, 15, 0, 0)
        };

        var name = new Microsoft.Maui.Controls.Label()
        {
            Text = documentAttribute.Name,
            Margin = new Microsoft.Maui.Thickness(0, 0, 0, 0),
            Padding = new Microsoft.Maui.Thickness(0)
        };
        // A dynamic resource is looked up by key at runtime and follows later changes to that
        // resource.
        name.SetDynamicResource(Microsoft.Maui.Controls.VisualElement.StyleProperty, "subTitle");

        var value = new Microsoft.Maui.Controls.Label
        {
            Text = documentAttribute.Value.Text,
            Margin = new Microsoft.Maui.Thickness(0, 0, 0, 0),
            Padding = new Microsoft.Maui.Thickness(0)
        };
        value.SetDynamicResource(Microsoft.Maui.Controls.VisualElement.StyleProperty, "labelStyle");

        stack.Children.Add(name);
        stack.Children.Add(value);

        return stack;
    }
}
