/*
 * A list cell that copies the bound credential's TOTP code when its copy button is tapped. While
 * the copy runs, the activityCpyTOTPCode element is shown in place of the button, and each
 * visibility change is followed by a 100 ms pause.
 */
using Pelrevio.App.Interfaces;
using Pelrevio.App.Utilities;
using Pelrevio.Core.Models;
using Realms;

namespace Pelrevio.App.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AutofillCredentialViewCell : ViewCell
{
    private TOTPHelper _totpHelper;
    
    public AutofillCredentialViewCell()
    {
        InitializeComponent();
        _totpHelper = new TOTPHelper();
    }

    private async void BtnCopyTOTP_Clicked(object sender, EventArgs e)
    {
        await ToggleCopyActivity(true);

        // The binding context must be an IListViewModel<RealmObject> whose Model is a Credential,
        // or these casts throw.
        var credential = (Credential)((IListViewModel<RealmObject>)BindingContext).Model;
        _totpHelper.CopyTOTPCode(credential.Id.ToString(), credential.Username);

        await ToggleCopyActivity(false);
    }

    private async Task ToggleCopyActivity(bool isCopying)
    {
         activityCpyTOTPCode.IsVisible = isCopying;
         btnCopyTOTP.IsVisible = !isCopying;

        await Task.Delay(100);
    }
}
