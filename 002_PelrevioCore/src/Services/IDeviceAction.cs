/*
 * Declares device operations that shared code calls through one contract: autofill setup,
 * authentication and data handling, association sync in blocking and Task-returning forms,
 * branding, quitting and connectivity checks.
 */
using System.Threading.Tasks;
using Pelrevio.Core.Models;

namespace Pelrevio.Core.Services;

public interface IDeviceAction
{
    void Autofill(Credential credential);
    bool CanUseAutofill();
    void SetAutofillSelectionOptions();
    void OpenAutofillSettingsPage();
    bool AutofillEnabled();
    void AuthenticateForAutofill();
    void CopyDB();
    void ClearAutofillData();
    void SyncAutofillAssociations();
    Task SyncAutofillAssociationsAsync();
    void SetCustomBranding();
    void Quit();
    bool IsDeviceConnected();
}
