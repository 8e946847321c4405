/*
 * A modal PIN page that either checks the entered PIN and unlocks the app, or, when
 * IsAuthenticating is false, sets up PIN security and saves the entered PIN. A successful unlock
 * or setup completes the optional TaskCompletionSource with true and then broadcasts
 * "UNLOCK_SUCCESS". Backing out of setup completes it with false.
 */
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Utilities;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace Pelrevio.App.Pages.Security;
using System.Threading.Tasks;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class UnlockDialog : ContentPage
{
    private readonly IBroadcasterService _broadcasterService;
    private readonly ISecurityService _securityService;
    
    public long LogoId => Pelrevio.Core.AppSettings.LogoId;
    
    private string PIN { get; set; }
    private TaskCompletionSource<bool> _taskSource { get; set; }
    
    bool _isAuthenticating = true;

    public bool IsAuthenticating
    {
        get => _isAuthenticating;
        set
        {
            _isAuthenticating = value;
            // The back button is visible only outside authentication, and OnBackButtonPressed
            // consumes the hardware back press.
            btnBack.IsVisible = !_isAuthenticating;
        }
    }

    /// <summary>
    /// A null PIN gives a null length, so the comparison is false and HasPIN is false.
    /// </summary>
    public bool HasPIN => PIN?.Length > 0;

    public UnlockDialog()
    {
        InitializeComponent();

        BindingContext = this;
        
        _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");
        _securityService = ServiceContainer.Resolve<ISecurityService>("securityService");

        txtPIN.Focused += OnFocusedEdit;
        txtPIN.Unfocused += OnUnfocusedEdit;

    }

    /// <summary>
    /// Without a task source, the broadcast is the only success signal.
    /// </summary>
    public UnlockDialog(TaskCompletionSource<bool> tcs) : this()
    {
        _taskSource = tcs;
    }

    protected override void OnAppearing()
    {
        txtPIN.Focus();
        BindingContext = this;
    }

    private async void BtnOK_Clicked(object sender, EventArgs e)
    {
        if (!string.IsNullOrEmpty(txtPIN.Text))
        {
            await ProcessPIN();
        }
        else
        {
            await DisplayAlert("No PIN Entered", "The PIN can not be empty!", "OK");
        }
    }

    private async Task ProcessPIN()
    {
        // These toggles assume the label starts hidden and the button shown. The matching toggles
        // at the end swap them back.
        lblLoading.IsVisible = !lblLoading.IsVisible;
        btnOK.IsVisible = !btnOK.IsVisible;

        PIN = txtPIN.Text;
        if (IsAuthenticating)
        {
            if (await _securityService.ValidatePIN(PIN))
            {
                await _securityService.Unlock();
                // The caller hears first, then the broadcast closes the remaining modals.
                _taskSource?.TrySetResult(true);
                _broadcasterService.Send("UNLOCK_SUCCESS");
            }
            else
            {
                await DisplayAlert("Incorrect PIN", "You have not entered the correct PIN", "OK");
                // Clearing the field lets the user type again on the same page.
                txtPIN.Text = "";
            }
        }
        else
        {
            // Security is set up for PIN mode before the PIN is stored.
            await _securityService.Setup(SecurityOptions.PIN);
            await _securityService.SetPIN(PIN);
            _taskSource?.TrySetResult(true);
            _broadcasterService.Send("UNLOCK_SUCCESS");
        }
        lblLoading.IsVisible = !lblLoading.IsVisible;
        btnOK.IsVisible = !btnOK.IsVisible;
    }
    
    private async void BtnBack_Clicked(object sender, EventArgs e)
    {
        if (!IsAuthenticating)
        {
            _taskSource?.TrySetResult(false);
        }
        // This only pops when a modal is on the stack.
        if(Navigation.ModalStack.Count > 0)
            await Navigation.PopModalAsync();
    }
    
    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the hardware back press.
        return true;
    }
    
    private async void OnFocusedEdit(object sender, EventArgs e)
    {
        if (DeviceInfo.Current.Platform == DevicePlatform.iOS)
        {
            // On iOS the content slides up 100 units over 50 ms, and unfocusing slides it back to
            // 0.
            await Content.TranslateTo(0, -100, 50);
        }
    }

    private async void OnUnfocusedEdit(object sender, EventArgs e)
    {
        if (DeviceInfo.Current.Platform == DevicePlatform.iOS)
        {
            await Content.TranslateTo(0, 0, 50);
        }
    }
}
