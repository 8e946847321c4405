/*
 * Performs page actions on one credential: opening its URL, showing or copying its password,
 * username or URL, and checking which kind of vault owns it. Data services come from the
 * ServiceContainer at construction, and each action reports its result in an alert on the given
 * page.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Services.DataService;

namespace Pelrevio.Core.Utilities.Legacy
{
	public class CredentialHelper
	{
		private readonly Credential _credential;
		private readonly IClientDataService _clientDataService;
		private readonly ICredentialDataService _credentialDataService;
		
		public CredentialHelper(Credential credential)
		{
			_credential = credential;
			_clientDataService = ServiceContainer.Resolve<IClientDataService>("clientDataService", false);
			_credentialDataService = ServiceContainer.Resolve<ICredentialDataService>("credentialDataService", false);
		}
		
		public async Task LaunchWebsite(ContentPage page)
		{
			if (string.IsNullOrEmpty(_credential.URL))
			{
				await page.DisplayAlert("No URL", "Credential does not contain a URL.", "OK");
				return;
			}

			// A URL with no scheme, such as "example.com", makes new Uri throw UriFormatException;
			// other failures of the first launch are not caught here.
			try
			{
				await Launcher.OpenAsync(new Uri(_credential.URL));
			}
			catch (UriFormatException)
			{
				// The URL is malformed, so we try it again with 'http://' at the start, and store that
				// only once it opens.
				var url = "http://" + _credential.URL;
				try
				{
					await Launcher.OpenAsync(new Uri(url));
					// The change is made inside the data service's write callback, and if that
					// save fails it also ends in the alert below.
					await _credentialDataService.WriteAsync(() =>
					{
						_credential.URL = url;
						_credential.Realm?.Add(_credential, true);
						_credential.Realm?.Refresh();
					});
				}
				catch (Exception e)
				{
					await page.DisplayAlert("Could Not launch website", e.Message, "OK");
				}
			}
		}
		
		/// <summary>
		/// DisplayAlert is not awaited, so this returns before the user closes the alert; a null
		/// password shows nothing.
		/// </summary>
		public void ShowPassword(ContentPage page)
		{
			var password = GetPasswordNonAsync();

			if (password != null)
			{
				page.DisplayAlert("Your Password", $"The password is: {password}", "OK");
			}
		}
		
		/// <summary>
		/// Returns true only when a password was found and placed on the clipboard.
		/// </summary>
		public async Task<bool> CopyPassword(ContentPage page)
		{
			var password = await GetPassword();
			
			if (password != null)
			{
				await Clipboard.Default.SetTextAsync(password);
				await page.DisplayAlert("Password Copied", "Password copied to clipboard", "OK");
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Neither the clipboard write nor the alert is awaited, so this returns before either one
		/// finishes.
		/// </summary>
		public void CopyUsername(ContentPage page)
		{
			Clipboard.Default.SetTextAsync(_credential.Username);
			page.DisplayAlert("Username Copied", "Username copied to clipboard", "OK");
		}
		
		public void CopyURL(ContentPage page)
		{
			Clipboard.Default.SetTextAsync(_credential.URL);
			page.DisplayAlert("URL Copied", "URL copied to clipboard", "OK");
		}
		
		public async Task<string> GetPassword() => await _credentialDataService.GetPasswordAsync(_credential);
		
		public string GetPasswordNonAsync() => _credentialDataService.GetPasswordNonAsync(_credential);
		
		/// <summary>
		/// True only for a vault that is not a company vault; a client flagged as both or neither,
		/// or a missing client, gives false both here and in IsCompanyVault.
		/// </summary>
		public bool IsMyVault()
		{
			var client = _clientDataService.Find(_credential.Client_Id);
			return client != null && client.IsVault && !client.Is_Company_Vault;
		}
		
		public bool IsCompanyVault()
		{
			var client = _clientDataService.Find(_credential.Client_Id);
			return client != null && !client.IsVault && client.Is_Company_Vault;
		}
		
		public string FormatUrl(string url)
		{
			if (string.IsNullOrEmpty(url))
			{
				return string.Empty;
			}

			const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Compiled;
			var regex = new Regex("http(s)?:\\/\\/", options);

			if (string.IsNullOrEmpty(url) == false && regex.IsMatch(url) == false)
			{
				url = "http://" + url;
			}

			return url;
		}
	}
}
