/*
 * Builds the credential form in code: entries bound to Description, Username, URL and Notes, a
 * password row with tap-to-randomize and show icons, and toolbar and in-form save buttons sharing
 * btnSave_Clicked.
 */
using Pelrevio.App.Controls;

namespace Pelrevio.App.Pages;

public partial class AddEditCredential : BasePage {
    private ToolbarItem BtnSave;
    private RxButton btnSave;
    private Entry tbxDescription, tbxUsername, tbxPassword, tbxURL;
    private Picker cmbClient, cmbFolder;
    private PasswordPicker cmbCredentialType;
    /// <summary>
    /// btnRandomize and toglButton are labels that act as buttons through tap gesture recognizers.
    /// </summary>
    private Label lblAddFolderOnTheFly, lblAddCredentialTypeOnTheFly, btnRandomize, toglButton, lblStatus;
    private ActivityIndicator credentialToglInd;
    private TOTPElement totpElement;
    private StackLayout stckTOTP;
    private Editor tbxNotes;
    private Switch cbxIsVault;
    private Button LoadingImg;
    private Frame lblLoading;
    private Grid grdNewCredentialForm;

    /// <summary>
    /// The local style helper checks the page's Resources first, then application resources.
    /// </summary>
    private void InitializeComponent() {
        Style style(string key) =>
            (Style)(Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key]);

        Label formLabel(string text) => new Label {
            Text = text,
            Style = style("formEditLabelStyle")
        };

        StackLayout formSection(params View[] children) {
            var section = new StackLayout { Style = style("formEditBackground") };
            foreach (var child in children) {
                section.Children.Add(child);
            }
            return section;
        }

        Label passwordIcon(string text, string description, int column) {
            var icon = new Label {
                Text = text,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontFamily = "FontAwesomeSolid",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            icon.SetDynamicResource(Label.TextColorProperty, "Gray400");
            SemanticProperties.SetDescription(icon, description);
            Grid.SetColumn(icon, column);
            Grid.SetRow(icon, 0);
            return icon;
        }

        Title = "New Password";

        BtnSave = new ToolbarItem {
            Text = "Save",
            Priority = 1,
            Order = ToolbarItemOrder.Primary
        };
        BtnSave.Clicked += btnSave_Clicked;
        ToolbarItems.Add(BtnSave);

        // Description
        tbxDescription = new Entry { Style = style("formEditEntryStyle") };
        SemanticProperties.SetDescription(tbxDescription, "Description Entry");
        tbxDescription.SetBinding(Entry.TextProperty, "Description");

        // Client
        cmbClient = new Picker { Style = style("formPasswordPickerStyle") };
        SemanticProperties.SetDescription(cmbClient, "Client Picker");

        // Folder
        var folderLabel = formLabel("Folder");
        Grid.SetColumn(folderLabel, 0);
        Grid.SetRow(folderLabel, 0);

        lblAddFolderOnTheFly = new Label {
            Text = "+ Create Folder",
            Style = style("formEditLabelStyle"),
            HorizontalOptions = LayoutOptions.EndAndExpand,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        SemanticProperties.SetDescription(lblAddFolderOnTheFly, "Create Folder Button");
        lblAddFolderOnTheFly.SetDynamicResource(Label.TextColorProperty, "ColorPrimary");
        Grid.SetColumn(lblAddFolderOnTheFly, 1);
        Grid.SetRow(lblAddFolderOnTheFly, 0);

        cmbFolder = new Picker {
            Style = style("formPasswordPickerStyle"),
            VerticalOptions = LayoutOptions.CenterAndExpand
        };
        SemanticProperties.SetDescription(cmbFolder, "Folder Picker");
        Grid.SetRow(cmbFolder, 1);
        Grid.SetColumn(cmbFolder, 0);
        Grid.SetColumnSpan(cmbFolder, 2);

        var folderGrid = new Grid {
            ColumnDefinitions = {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            RowDefinitions = {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        folderGrid.Children.Add(folderLabel);
        folderGrid.Children.Add(lblAddFolderOnTheFly);
        folderGrid.Children.Add(cmbFolder);

        // Username
        tbxUsername = new Entry {
            Keyboard = Keyboard.Email,
            Style = style("formEditEntryStyle")
        };
        SemanticProperties.SetHint(tbxUsername, "Username Entry");
        tbxUsername.SetBinding(Entry.TextProperty, "Username");

        // Password
        tbxPassword = new Entry {
            IsPassword = true,
            Style = style("formEditEntryStyle")
        };
        SemanticProperties.SetDescription(tbxPassword, "Password Entry");
        tbxPassword.SetDynamicResource(Entry.PlaceholderColorProperty, "InputForeground");
        Grid.SetColumn(tbxPassword, 0);
        Grid.SetRow(tbxPassword, 0);
        tbxPassword.TextChanged += tbxPassword_TextChanged;

        btnRandomize = passwordIcon("\uf2f1", "Randomize Button", 1);
        btnRandomize.IsVisible = true;
        var randomizeTap = new TapGestureRecognizer();
        randomizeTap.Tapped += RandomizePassword_Tapped;
        btnRandomize.GestureRecognizers.Add(randomizeTap);

        credentialToglInd = new ActivityIndicator {
            IsRunning = false,
            HeightRequest = 0
        };
        Grid.SetColumn(credentialToglInd, 2);
        Grid.SetRow(credentialToglInd, 0);

        toglButton = passwordIcon(EyeIcon, "Show Password Button", 2);
        toglButton.HeightRequest = -1;
        var showPasswordTap = new TapGestureRecognizer();
        showPasswordTap.Tapped += ShowPassword_Tapped;
        toglButton.GestureRecognizers.Add(showPasswordTap);

        var passwordGrid = new Grid {
            Padding = new Thickness(0),
            ColumnSpacing = 0,
            RowSpacing = 0,
            Margin = new Thickness(0, 0, 5, 0),
            ColumnDefinitions = {
                new ColumnDefinition(new GridLength(70, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(15, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(15, GridUnitType.Star))
            },
            RowDefinitions = {
                new RowDefinition(GridLength.Star)
            }
        };
        passwordGrid.Children.Add(tbxPassword);
        passwordGrid.Children.Add(btnRandomize);
        passwordGrid.Children.Add(credentialToglInd);
        passwordGrid.Children.Add(toglButton);

        // TOTP
        totpElement = new TOTPElement {
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(0, 0, 0, 10)
        };

        stckTOTP = new StackLayout { Style = style("formEditBackground") };
        stckTOTP.Children.Add(totpElement);

        // Credential type
        var credentialTypeLabel = formLabel("Credential Type:*");
        Grid.SetColumn(credentialTypeLabel, 0);
        Grid.SetRow(credentialTypeLabel, 0);

        lblAddCredentialTypeOnTheFly = new Label {
            Text = "+ Create Type",
            Style = style("formEditLabelStyle"),
            HorizontalOptions = LayoutOptions.EndAndExpand,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        SemanticProperties.SetDescription(lblAddCredentialTypeOnTheFly, "Create Credential Type Button");
        lblAddCredentialTypeOnTheFly.SetDynamicResource(Label.TextColorProperty, "ColorPrimary");
        Grid.SetColumn(lblAddCredentialTypeOnTheFly, 1);
        Grid.SetRow(lblAddCredentialTypeOnTheFly, 0);

        cmbCredentialType = new PasswordPicker {
            Style = style("formPasswordPickerStyle"),
            VerticalOptions = LayoutOptions.CenterAndExpand
        };
        SemanticProperties.SetDescription(cmbCredentialType, "Credential Type Picker");
        cmbCredentialType.SetValue(PasswordPicker.ImageProperty, "ic_arrow_drop_down");
        Grid.SetRow(cmbCredentialType, 1);
        Grid.SetColumn(cmbCredentialType, 0);
        Grid.SetColumnSpan(cmbCredentialType, 2);

        var credentialTypeGrid = new Grid {
            ColumnDefinitions = {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            RowDefinitions = {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        credentialTypeGrid.Children.Add(credentialTypeLabel);
        credentialTypeGrid.Children.Add(lblAddCredentialTypeOnTheFly);
        credentialTypeGrid.Children.Add(cmbCredentialType);

        // URL
        tbxURL = new Entry {
            Keyboard = Keyboard.Url,
            Style = style("formEditEntryStyle")
        };
        tbxURL.SetBinding(Entry.TextProperty, "URL");
        SemanticProperties.SetHint(tbxURL, "URL Entry");

        // Notes
        tbxNotes = new Editor { Style = style("formEditorStyle") };
        SemanticProperties.SetDescription(tbxNotes, "Notes Entry");
        tbxNotes.SetBinding(Editor.TextProperty, "Notes");

        // Personal vault
        cbxIsVault = new Switch {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center
        };
        SemanticProperties.SetDescription(cbxIsVault, "IsPersonalVault Switch");
        cbxIsVault.SetDynamicResource(Switch.OnColorProperty, "ColorSecondary");

        var vaultRow = new HorizontalStackLayout { Margin = new Thickness(0, 17, 0, 20) };
        vaultRow.Children.Add(cbxIsVault);
        vaultRow.Children.Add(new Label {
            Text = "Personal Vault:",
            Padding = new Thickness(10, 0, 0, 0),
            Style = style("formSwitchLabelStyle")
        });

        // Status and save
        lblStatus = new Label {
            Text = "",
            IsVisible = false,
            Style = style("formErrorStyle")
        };

        btnSave = new RxButton {
            Text = "Save",
            Margin = new Thickness(0, 0, 0, 10),
            Style = style("BtnRxSecondary")
        };
        SemanticProperties.SetDescription(btnSave, "Save Button");
        btnSave.Clicked += btnSave_Clicked;

        // Saving indicator
        LoadingImg = new Button {
            Text = "\uf1ce",
            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
            FontFamily = "FontAwesomeSolid",
            BackgroundColor = Colors.Transparent
        };
        LoadingImg.SetDynamicResource(Button.TextColorProperty, "NavigationTextColor");

        var savingLabel = new Label {
            Text = "Saving",
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
        };
        savingLabel.SetDynamicResource(Label.TextColorProperty, "NavigationTextColor");

        var loadingStack = new StackLayout {
            Spacing = 0,
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Center
        };
        loadingStack.Children.Add(LoadingImg);
        loadingStack.Children.Add(savingLabel);

        lblLoading = new Frame {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            IsVisible = false,
            HasShadow = false,
            Padding = new Thickness(0),
            CornerRadius = 0,
            Content = loadingStack
        };
        lblLoading.SetDynamicResource(VisualElement.BackgroundColorProperty, "NavigationBackgroundColor");

        // Form
        var formStack = new StackLayout {
            Orientation = StackOrientation.Vertical,
            Spacing = 0
        };
        Grid.SetColumn(formStack, 1);
        Grid.SetRow(formStack, 0);

        formStack.Children.Add(formSection(formLabel("Description:*"), tbxDescription));
        formStack.Children.Add(formSection(formLabel("Client:"), cmbClient));
        formStack.Children.Add(formSection(folderGrid));
        formStack.Children.Add(formSection(formLabel("Username:*"), tbxUsername));
        formStack.Children.Add(formSection(formLabel("Password:*"), passwordGrid));
        formStack.Children.Add(stckTOTP);
        formStack.Children.Add(formSection(credentialTypeGrid));
        formStack.Children.Add(formSection(formLabel("URL:"), tbxURL));
        formStack.Children.Add(formSection(formLabel("Notes:"), tbxNotes));
        formStack.Children.Add(vaultRow);
        formStack.Children.Add(lblStatus);
        formStack.Children.Add(btnSave);
        formStack.Children.Add(lblLoading);

        grdNewCredentialForm = new Grid {
            ColumnSpacing = 0,
            RowSpacing = 0,
            ColumnDefinitions = {
                new ColumnDefinition(new GridLength(10, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(80, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(10, GridUnitType.Star))
            },
            RowDefinitions = {
                new RowDefinition(GridLength.Star)
            }
        };
        grdNewCredentialForm.Children.Add(formStack);

        var pageStack = new StackLayout {
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Spacing = 0,
            Padding = new Thickness(0, 15)
        };
        pageStack.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundPrimary");
        pageStack.Children.Add(grdNewCredentialForm);

        Content = new ScrollView { Content = pageStack };
    }
}
