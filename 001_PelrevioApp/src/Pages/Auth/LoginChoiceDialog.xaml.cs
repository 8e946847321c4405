/*
 * Shows a login-choice page whose two buttons only broadcast a "LOGIN" or "SSO_DATACENTER" message
 * rather than navigating themselves. The back button is blocked, and tapping a label five times
 * throws an exception.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Utilities;
using System;

namespace Pelrevio.App.Pages.Auth;
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LoginChoiceDialog : ContentPage
{
	private int _labelTapCount;
	private readonly IBroadcasterService _broadcasterService;
	private readonly IAuthenticationService _authenticationService;
	private readonly ILogger _loggerService;
	public long LogoId { get { return AppSettings.LogoId; } }

	public string VersionNumber { get { return $"Version {AppSettings.CurrentVersion}"; } }

	public LoginChoiceDialog()
	{
		try
		{
			// The logger is resolved first so that the catch can log a failure in any later
			// resolve or in InitializeComponent; if this resolve fails, the logger stays null,
			// logging is skipped and the exception is still rethrown.
			_loggerService = ServiceContainer.Resolve<ILogger>("loggerService");
			_authenticationService = ServiceContainer.Resolve<IAuthenticationService>("authenticationService");
			_broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");

			InitializeComponent();

			// Binding to the page itself lets the XAML read LogoId and VersionNumber from these
			// properties.
			BindingContext = this;
			versionLabel.Text = VersionNumber;
		}
		catch (Exception e)
		{
			_loggerService?.WriteLog("Pelrevio.App.LoginChoiceDialog()", e); throw;
		}
	}

	// Overriding the OnBackButtonPressed method to disable the back button
	protected override bool OnBackButtonPressed()
	{
		// Disable the back button by returning true
		return true;
	}

	private async void BtnLogin_Clicked(object sender, EventArgs e)
	{
		_broadcasterService.Send("LOGIN");
	}

	private async void BtnSSOLogin_Clicked(object sender, EventArgs e)
	{
		_broadcasterService.Send("SSO_DATACENTER");
	}

	private void Label_OnTapped(object sender, EventArgs e)
	{
		_labelTapCount++;
		// The count never resets, so the fifth tap and every later tap throw.
		if (_labelTapCount >= 5) { throw new Exception("Throwing unhandled test exception from login choice dialog"); }
	}
}
