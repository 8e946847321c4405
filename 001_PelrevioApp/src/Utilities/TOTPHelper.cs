/*
 * Wraps the API service's TOTP calls for one credential and, after a successful add or delete,
 * copies the outcome into the local Credential's Totp flag. The API service comes from the
 * container under "apiService" or from the constructor. UpdateTOTP finds the credential by its
 * string ID parsed to a long and sets the flag inside WriteAsync. Reading or copying a code
 * changes no local state.
 */
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Utilities
{
  public class TOTPHelper {
    private readonly IApiService _apiService;

    public TOTPHelper(){
      _apiService = ServiceContainer.Resolve<IApiService>("apiService");
    }
    public TOTPHelper(IApiService apiService){
      this._apiService = apiService;
    }

    /// <summary>
    /// A null or empty API reply becomes an empty string, so callers never get null.
    /// </summary>
    public string GetTOTPCode(string passwordID, string passwordUsername) {

      string? output = _apiService.GetTOTPCode(passwordID, passwordUsername);
      if (!string.IsNullOrEmpty(output)) {
        return output;
      }
      return "";
    }
    /// <summary>
    /// The local flag changes only after the API reports success; on false nothing local is
    /// touched.
    /// </summary>
    public bool AddTOTPCode(string passwordID, string passwordUsername, string setupCode) {
      bool response = _apiService.AddTOTPCode(passwordID, passwordUsername, setupCode);
      if (response) {
        UpdateTOTP(passwordID, true);
        return true;
      }
      return false;
    }
    public bool DeleteTOTPCode(string passwordID) {
      bool response = _apiService.DeleteTOTPCode(passwordID);
      if (response) {
        UpdateTOTP(passwordID, false);
        return true;
      }
      return false;
    }
    private void UpdateTOTP(string passwordId, bool totpSet) {
      var credentialDataService = ServiceContainer.Resolve<IDataService<Credential>>("credentialDataService");
      // Convert.ToInt64 turns "42" into 42 and throws for text such as "abc", before any write
      // starts.
      Credential credential = credentialDataService.Find(Convert.ToInt64(passwordId));
      credentialDataService.WriteAsync(() => {
        credential.Totp = totpSet;
        credential.Realm?.Add(credential, update: true);
        credential.Realm?.Refresh();
      });
    }
    /// <summary>
    /// Returns true once a non-empty code is passed to the clipboard; any exception, including one
    /// from the API call, becomes false.
    /// </summary>
    public bool CopyTOTPCode(string passwordId, String passwordUsername){
      try {
          string? data = _apiService.GetTOTPCode(passwordId, passwordUsername);
          if(!string.IsNullOrEmpty(data)) {
          Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(data);
          return true;
        }
        return false;
      } catch (Exception) {
        return false;
      }
    }
  }
}
