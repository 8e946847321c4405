/*
 * Shows the detail page for one folder document. The constructor resolves the document data
 * service, then builds rows from the attributes the service already holds for the document. When
 * there are none, it asks the service for them instead. Each attribute arrives as JSON and is
 * deserialized. A builder is then chosen by the attribute's value type, and the layout it returns
 * is appended to DetailContent.
 */
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Legacy;
using Pelrevio.Core.Services;
using Pelrevio.Core.Utilities;
using Pelrevio.Core.Utilities.Converters;
using System.Text.Json;

namespace Pelrevio.App.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class DocumentDetail : Controls.BasePage
{
    APIFolderDocument DocumentItem;    
    readonly IDocumentDataService _documentDataService;

    /// <summary>
    /// Both load paths deserialize every attribute with these options, so the two custom converters
    /// and case-insensitive names apply to each one.
    /// </summary>
    JsonSerializerOptions _jsonSerializationOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new CustomBooleanConverter(), new AutoNumberToStringConverter() },
        MaxDepth = 64,
        IncludeFields = true,
    };

    public DocumentDetail(
        APIFolderDocument documentItem
        )
    {
        _documentDataService = ServiceContainer.Resolve<IDocumentDataService>("documentDataService");
        DocumentItem = documentItem;
        InitializeComponent();
        // InitializePage reads DocumentItem and adds children to DetailContent, so it runs only
        // after the assignment and InitializeComponent.
        InitializePage();
        Title = DocumentItem.Label;
    }

    void InitializePage()
    {

        var entries = _documentDataService.GetClientDocumentAttributes(DocumentItem.Id, DocumentItem.Type);
        
        // The fallback is started without being awaited, so the constructor returns before the
        // remote attributes arrive.
        if (entries == null || entries.Count == 0)
        {
            GetDocumentDetailsApi();
            return;
        }

        foreach (var item in entries)
        {

            foreach (var p in item.Value)
            {
                // For any type other than "article", DetailContent is placed in a new ScrollView
                // that becomes the page Content.
                if(DocumentItem.Type != "article")
                {
                    var scrollView = new ScrollView();
                    scrollView.Content = DetailContent;
                    Content = scrollView;
                }

                try
                {
                    

                    // Name, tags, empty keys and null values never produce a row.
                    if (p.Key.ToString() == "name" || p.Key.ToString() == "" || p.Key.ToString() == "tags" || p.Value == null)
                        continue;

                    var docAttribute = JsonSerializer.Deserialize<DocumentAttribute>(p.Value, _jsonSerializationOptions);
                    var detailBuilder = DocumentBuilderFactory.GetDocumentBuilder(docAttribute.Value.Type);
                    var value = detailBuilder.GetDetailLayout(docAttribute);

                    DetailContent.Children.Add(value);
                }
                catch (Exception)
                {

                }
            }
        }
    }

    public async void GetDocumentDetailsApi()
    {

        var docAttributes = await _documentDataService.GetDocumentAttributes(DocumentItem.Id, DocumentItem.Type);
        // On a null result the page keeps only its title.
        if (docAttributes == null) return;
        foreach(var item in docAttributes.Details)
        {
            if (DocumentItem.Type != "article")
            {
                var scrollView = new ScrollView();
                scrollView.Content = DetailContent;
                Content = scrollView;
            }

            try
            {

                if (item.Key == "name" || item.Key == "" || item.Key == "tags" ||item.Value == null)
                    continue;

                // Here the value is converted to a string before deserializing, while the stored
                // path passes p.Value directly.
                var docAttribute = JsonSerializer.Deserialize<DocumentAttribute>(item.Value.ToString(), _jsonSerializationOptions);
                var detailBuilder = DocumentBuilderFactory.GetDocumentBuilder(docAttribute.Value.Type);
                var value = detailBuilder.GetDetailLayout(docAttribute);

                DetailContent.Children.Add(value);
            }
            catch (Exception)
            {

            }
        }
    }
}
