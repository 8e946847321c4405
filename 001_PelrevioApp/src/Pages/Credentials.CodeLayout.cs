/*
 * Builds the password list page, with its item templates and empty-state view, in code.
 */
using Pelrevio.App.Controls;

namespace Pelrevio.App.Pages;

public partial class Credentials : BasePage {
    /// <summary>
    /// Both templates must be in Resources before the selector reads them back.
    /// </summary>
    private void InitializeComponent() {
        BtnSearch = new ToolbarItem();
        BtnAdd = new ToolbarItem();
        FrameIntContainer = new Grid();
        srbPasswords = new MySearchBar();
        NetworkOfflineBanner = new Grid();
        lblNetworkUnavailable = new Label();
        CredentialsContainer = new RefreshView();
        CredentialView = new CollectionView();
        lblHelpText = new Label();
        BtnAddCredential = new RxButton();
        BtnAddFolder = new RxButton();
        BtnRefreshList = new RxButton();
        IsNoAccess = new VerticalStackLayout();
        lblNoAccessText = new Label();

        Title = "Passwords";
        this.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");

        var folderTemplate = new DataTemplate();
        var folderTemplateLoader = new FolderTemplateLoader();
        folderTemplateLoader.parentValues = new object[] { folderTemplate, this };
        folderTemplateLoader.root = this;
        folderTemplate.LoadTemplate = folderTemplateLoader.LoadDataTemplate;
        Resources.Add("FolderTemplate", folderTemplate);

        var credentialTemplate = new DataTemplate();
        var credentialTemplateLoader = new CredentialTemplateLoader();
        credentialTemplateLoader.parentValues = new object[] { credentialTemplate, this };
        credentialTemplateLoader.root = this;
        credentialTemplate.LoadTemplate = credentialTemplateLoader.LoadDataTemplate;
        Resources.Add("CredentialTemplate", credentialTemplate);

        Resources.Add("CredentialFolderSelector", new CredentialFolderTemplateSelector {
            Credential = (DataTemplate)this.Resources["CredentialTemplate"],
            Folder = (DataTemplate)this.Resources["FolderTemplate"]
        });

        BtnSearch.AutomationId = "btnSearch";
        BtnSearch.IconImageSource = ImageSource.FromFile("search.png");
        BtnSearch.Priority = 0;
        BtnSearch.Order = ToolbarItemOrder.Primary;
        BtnSearch.Clicked += ToolbarItem_Clicked_Search;
        ToolbarItems.Add(BtnSearch);

        BtnAdd.AutomationId = "BtnAdd";
        BtnAdd.Text = "Add Password";
        BtnAdd.IconImageSource = ImageSource.FromFile("add.png");
        BtnAdd.Priority = 1;
        BtnAdd.Order = ToolbarItemOrder.Primary;
        BtnAdd.Clicked += ToolbarItem_Clicked_Add;
        BtnAdd.SetBinding(MenuItem.IsEnabledProperty, "IsNetworkAvailable");
        ToolbarItems.Add(BtnAdd);

        FrameIntContainer.HorizontalOptions = LayoutOptions.Fill;
        FrameIntContainer.VerticalOptions = LayoutOptions.Fill;
        FrameIntContainer.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");
        FrameIntContainer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        FrameIntContainer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        FrameIntContainer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

        srbPasswords.Placeholder = "Search Passwords";
        Grid.SetRow(srbPasswords, 0);
        srbPasswords.VerticalOptions = LayoutOptions.Start;
        srbPasswords.IsVisible = false;
        srbPasswords.SearchButtonPressed += srbPasswords_SearchButtonPressed;
        srbPasswords.SetDynamicResource(VisualElement.StyleProperty, "searchBar");
        srbPasswords.TextChanged += srbPasswords_TextChanged;
        FrameIntContainer.Children.Add(srbPasswords);

        Grid.SetRow(NetworkOfflineBanner, 1);
        NetworkOfflineBanner.SetDynamicResource(VisualElement.BackgroundColorProperty, "Gray400");
        NetworkOfflineBanner.Padding = new Thickness(10);
        NetworkOfflineBanner.SetBinding(VisualElement.IsVisibleProperty, "IsNetworkUnavailable");

        lblNetworkUnavailable.Text = "Network unavailable.";
        lblNetworkUnavailable.SetDynamicResource(Label.TextColorProperty, "White");
        lblNetworkUnavailable.HorizontalOptions = LayoutOptions.Center;
        lblNetworkUnavailable.VerticalOptions = LayoutOptions.Center;
        NetworkOfflineBanner.Children.Add(lblNetworkUnavailable);
        FrameIntContainer.Children.Add(NetworkOfflineBanner);

        Grid.SetRow(CredentialsContainer, 2);
        CredentialsContainer.SetBinding(RefreshView.IsRefreshingProperty, "IsRefreshing");
        CredentialsContainer.SetBinding(RefreshView.CommandProperty, "RefreshCommand");

        CredentialView.ItemTemplate = (DataTemplate)this.Resources["CredentialFolderSelector"];
        CredentialView.SelectionMode = SelectionMode.Single;
        CredentialView.SelectionChanged += CredentialView_ItemSelected;

        var emptyGrid = new Grid {
            RowSpacing = 20,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center
        };
        emptyGrid.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");
        emptyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10, GridUnitType.Star) });
        emptyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75, GridUnitType.Star) });
        emptyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10, GridUnitType.Star) });
        for (int row = 0; row < 6; row++) {
            emptyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        }

        var emptyIcon = new Label {
            Text = "\uF01C",
            FontFamily = "FontAwesomeSolid",
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 80,
            Opacity = 0.5
        };
        Grid.SetColumn(emptyIcon, 1);
        Grid.SetRow(emptyIcon, 1);
        emptyIcon.SetDynamicResource(Label.TextColorProperty, "Black");
        emptyGrid.Children.Add(emptyIcon);

        Grid.SetColumn(lblHelpText, 1);
        Grid.SetRow(lblHelpText, 2);
        lblHelpText.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
        lblHelpText.HorizontalTextAlignment = TextAlignment.Center;
        lblHelpText.SetDynamicResource(Label.TextColorProperty, "Gray400");
        emptyGrid.Children.Add(lblHelpText);

        var secondaryButtonStyle = (Style)Application.Current!.Resources["BtnRxSecondary"];

        Grid.SetColumn(BtnAddCredential, 1);
        Grid.SetRow(BtnAddCredential, 3);
        BtnAddCredential.Text = "Add Credential";
        BtnAddCredential.Style = secondaryButtonStyle;
        BtnAddCredential.Clicked += AddCredential_Clicked_Add;
        emptyGrid.Children.Add(BtnAddCredential);

        Grid.SetColumn(BtnAddFolder, 1);
        Grid.SetRow(BtnAddFolder, 4);
        BtnAddFolder.Text = "Add Folder";
        BtnAddFolder.Style = secondaryButtonStyle;
        BtnAddFolder.Clicked += AddFolder_Clicked_Add;
        emptyGrid.Children.Add(BtnAddFolder);

        Grid.SetColumn(BtnRefreshList, 1);
        Grid.SetRow(BtnRefreshList, 5);
        BtnRefreshList.Text = "Refresh";
        BtnRefreshList.Style = secondaryButtonStyle;
        BtnRefreshList.Clicked += BtnRefreshList_Clicked;
        emptyGrid.Children.Add(BtnRefreshList);

        CredentialView.EmptyView = new ContentView { Content = emptyGrid };
        CredentialsContainer.Content = CredentialView;
        FrameIntContainer.Children.Add(CredentialsContainer);

        Grid.SetRow(IsNoAccess, 2);
        IsNoAccess.HorizontalOptions = LayoutOptions.Center;
        IsNoAccess.VerticalOptions = LayoutOptions.Center;
        IsNoAccess.IsVisible = false;

        var noAccessGrid = new Grid {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        noAccessGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20, GridUnitType.Star) });
        noAccessGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60, GridUnitType.Star) });
        noAccessGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20, GridUnitType.Star) });
        noAccessGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        noAccessGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

        var noAccessIcon = new Label {
            Text = "\uF01C",
            FontSize = 80,
            FontFamily = "FontAwesomeSolid",
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Opacity = 0.5,
            TextColor = Colors.Black
        };
        Grid.SetRow(noAccessIcon, 0);
        Grid.SetColumn(noAccessIcon, 1);
        noAccessGrid.Children.Add(noAccessIcon);

        lblNoAccessText.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
        lblNoAccessText.VerticalTextAlignment = TextAlignment.Center;
        lblNoAccessText.HorizontalTextAlignment = TextAlignment.Center;
        Grid.SetRow(lblNoAccessText, 1);
        Grid.SetColumn(lblNoAccessText, 1);
        lblNoAccessText.SetDynamicResource(Label.TextColorProperty, "Gray400");
        noAccessGrid.Children.Add(lblNoAccessText);

        IsNoAccess.Children.Add(noAccessGrid);
        FrameIntContainer.Children.Add(IsNoAccess);

        Content = FrameIntContainer;
    }
}
