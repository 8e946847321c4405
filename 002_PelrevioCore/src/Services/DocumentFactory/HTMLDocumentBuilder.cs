/*
 * Renders a document attribute as HTML: the value text is wrapped in a minimal page and shown in a
 * WebView that fills a vertical StackLayout.
 */
using Pelrevio.Core.Models;

namespace Pelrevio.Core.Services.DocumentFactory;

public class HTMLDocumentBuilder : IDocumentBuilder
{
    public Microsoft.Maui.Controls.StackLayout GetDetailLayout(DocumentAttribute documentAttribute)
    {
        var content = new Microsoft.Maui.Controls.StackLayout
        {
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand
        };

        // Markup in the value text is rendered by the web view, not shown as literal text.
        var value = new Microsoft.Maui.Controls.HtmlWebViewSource
        {
            Html = "<html><body>" + documentAttribute.Value.Text + "</body></html> "
        };

        // FillAndExpand on both the layout and the view lets the page take the remaining height.
        var webView = new Microsoft.Maui.Controls.WebView
        {
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand,
            Source = value
        };

        content.Children.Add(webView);

        return content;
    }
}
