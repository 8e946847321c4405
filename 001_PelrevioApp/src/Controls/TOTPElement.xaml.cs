/*
 * A MAUI view that shows, adds or marks for removal the TOTP code of one stored credential. The
 * owner calls Init first, which stores the credential id and username, wires both timer elements
 * and tap gestures, and picks one of three panels from the page mode and whether a code exists.
 * Codes come from a TOTPHelper and go to the edit label or the view label by page mode, and each
 * timer's newCodeEvent refreshes them. Saving and deleting happen only when the owner calls
 * SaveTOTP or DeleteCode, each wrapped by the beforeTOTPSave and afterTOTPSave handlers.
 */
using Microsoft.Maui.Controls.Xaml;
using Pelrevio.App.Utilities;
using Pelrevio.Core.Enums;

namespace Pelrevio.App.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TOTPElement : ContentView
{
    /// <summary>
    /// Invoked with no null check by SaveTOTP and DeleteCode, so the owner must assign this and
    /// afterTOTPSave before calling either.
    /// </summary>
    public EventHandler beforeTOTPSave;

    public EventHandler afterTOTPSave;

    /// <summary>
    /// Cleared by the confirmed delete gesture and restored by ResetDeletedCode.
    /// </summary>
    public bool TOTPSet = false;

    private bool isEdit;

    /// <summary>
    /// Set only when the user confirms removal, and read by IsCodeDeleted and HasChanges.
    /// </summary>
    private bool deleteCode = false;

    private string passwordId;

    private string passwordUsername;

    private TOTPHelper totpHelper;

    public TOTPElement()
    {
        InitializeComponent();
        totpHelper = new TOTPHelper();
    }

    /// <summary>
    /// Must run before the other public members, since they read the id, username and isEdit stored
    /// here. On a view page without a code, no panel is switched: Init(false, id, name, false,
    /// true) leaves the panels as the XAML sets them.
    /// </summary>
    public void Init(bool hasTotp, string id, string username, bool isEditPage, bool hasTOTPPermission)
    {
        passwordId = id;
        passwordUsername = username;
        isEdit = isEditPage;
        // HideTOTPTimer on the next line branches on isEdit, so the fields above must already be
        // set.
        InitializeTOTPTimers();
        HideTOTPTimer();
        SetupTapGestures();
        TOTPSet = hasTotp;

        if (isEditPage)
        {
            if (hasTotp)
            {
                DisplayEdit();
            }
            else
            {
                DisplayAdd();
            }

            if (hasTOTPPermission)
            {
                lblDeleteTOTP.IsVisible = true;
            }
        }
        else if (hasTotp)
        {
            DisplayShow();
        }
    }

    private void InitializeTOTPTimers()
    {
        timerEdit.Init(isEdit);
        timerView.Init(isEdit);

        // Both timers share one handler, so a new code from either rewrites the label for the
        // current mode.
        timerEdit.newCodeEvent += NewCodeEvent;
        timerView.newCodeEvent += NewCodeEvent;
    }

    private void NewCodeEvent(object sender, EventArgs e)
    {
        SetTOTPCode();
    }

    private void SetupTapGestures()
    {
        var tapGestureAdd = new TapGestureRecognizer();
        tapGestureAdd.Tapped += (s, e) =>
        {
            // Swaps the add label for the entry and focuses it so the user can type a setup code.
            lblAddTOTP.IsVisible = false;
            entryAddTOTP.IsVisible = true;
            entryAddTOTP.Focus();
        };
        lblAddTOTP.GestureRecognizers.Add(tapGestureAdd);

        var tapGestureDelete = new TapGestureRecognizer();
        tapGestureDelete.Tapped += async (s, e) =>
        {
            if (!await Application.Current.MainPage.DisplayAlert("Confirm", "Are you Sure? \nWarning: TOTP needs to be disabled from the service it's attached to before being removed here. Failing to do so could lead to loss of access to the account that requires it.", "Remove TOTP", "Cancel"))
            {
                return;
            }

            // Confirming only marks the code for removal and switches to the add view. Nothing is
            // removed from storage until the owner calls DeleteCode, and ResetDeletedCode can still
            // undo it.
            TOTPSet = false;
            deleteCode = true;
            DisplayAdd();
        };
        lblDeleteTOTP.GestureRecognizers.Add(tapGestureDelete);
    }

    public bool IsCodeDeleted()
    {
        return deleteCode;
    }

    /// <summary>
    /// Removes the code for the id given to Init and returns the helper's result once afterTOTPSave
    /// has run.
    /// </summary>
    public bool DeleteCode()
    {
        beforeTOTPSave(this, new EventArgs());
        var result = totpHelper.DeleteTOTPCode(passwordId);
        afterTOTPSave(this, new EventArgs());

        return result;
    }

    public void ResetDeletedCode()
    {
        TOTPSet = true;
        deleteCode = false;
        DisplayEdit();
    }

    public bool HasTOTPSetupCode
    {
        get
        {
            // Any non-empty text counts; the content is not checked here.
            return !string.IsNullOrEmpty(entryAddTOTP.Text);
        }
    }

    /// <summary>
    /// Unlike DeleteCode, this uses the id and username passed in, not the ones stored by Init.
    /// </summary>
    public bool SaveTOTP(string id, string username)
    {
        beforeTOTPSave(this, new EventArgs());
        var result = totpHelper.AddTOTPCode(id, username, entryAddTOTP.Text);
        afterTOTPSave(this, new EventArgs());

        return result;
    }

    public bool HasChanges()
    {
        // True after typing a setup code or confirming removal, even if nothing has been saved
        // yet.
        return deleteCode || !string.IsNullOrEmpty(entryAddTOTP.Text);
    }


    private void DisplayAdd()
    {
        ShowTOTPCode.IsVisible = false;
        AddTOTPCode.IsVisible = true;
        EditTOTPCode.IsVisible = false;
    }

    private void DisplayEdit()
    {
        ShowTOTPCode.IsVisible = false;
        AddTOTPCode.IsVisible = false;
        EditTOTPCode.IsVisible = true;
    }

    private void DisplayShow()
    {
        ShowTOTPCode.IsVisible = true;
        AddTOTPCode.IsVisible = false;
        EditTOTPCode.IsVisible = false;
    }

    private void ShowTOTPTimer()
    {
        if (isEdit)
        {
            timerEdit.ShowTimer(true);
        }
        else
        {
            timerView.ShowTimer(true);
        }

        SetTOTPCode();
    }

    private void HideTOTPTimer()
    {
        if (isEdit)
        {
            timerEdit.ShowTimer(false);
            // Placeholder that hides the code until ToggleTOTPCode(true) or a view tap reveals it.
            lblTOTPEditCode.Text = "View credential to see code";
        }
        else
        {
            timerView.ShowTimer(false);
            totpCode.Text = "••••••••••••••••";
        }
    }

    public void ToggleTOTPCode(bool showTOTP)
    {
        if (showTOTP)
        {
            ShowTOTPTimer();
        }
        else
        {
            HideTOTPTimer();
        }
    }

    public void CancelTimer()
    {
        if (isEdit)
        {
            timerEdit.CancelTimer();
        }
        else
        {
            timerView.CancelTimer();
        }
    }

    public void SetTOTPCode()
    {
        // Fetched fresh on each call, so every timer tick shows the current code.
        var code = totpHelper.GetTOTPCode(passwordId, passwordUsername);
        if (isEdit)
        {
            lblTOTPEditCode.Text = code;
        }
        else
        {
            totpCode.Text = code;
        }
    }

    private void SetMessage(bool isError, string message)
    {
        lblMessage.Text = message;
        lblMessage.IsVisible = true;

        if (isError)
        {
            lblMessage.TextColor = Colors.Red;
        }
        else
        {
            lblMessage.TextColor = Colors.Green;
        }
    }

    private async void btnCopyTOTP_Clicked(object sender, EventArgs e)
    {
        // Requires a device check first; UserStatus.Nope ends the handler before anything is
        // copied.
        if (await new UnlockHelper().ProcessDeviceStatus() == UserStatus.Nope)
        {
            return;
        }

        await ToggleCopyActivity(true);

        // The spinner stays visible while the copy runs and is hidden again whichever message is
        // set.
        if (totpHelper.CopyTOTPCode(passwordId, passwordUsername))
        {
            SetMessage(false, "Successfully copied TOTP Code");
        }
        else
        {
            SetMessage(true, "Failed to copy TOTP Code");
        }

        await ToggleCopyActivity(false);
    }

    private async Task ToggleCopyActivity(bool isCopying)
    {
        activityCpyTOTPCode.IsVisible = isCopying;
        btnCopyTOTP.IsVisible = !isCopying;
        await Task.Delay(100); // Delay to allow UI to update
    }

    private void btnViewTOTP_Tapped(object sender, EventArgs e)
    {
        SetTOTPCode();
        // ShowTOTPTimer also fetches the code after revealing the timer for the current mode.
        ShowTOTPTimer();
    }

}
