/*
 * A vault page that reports itself as a company vault, not a personal one, and sets its title when
 * constructed.
 */
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;

namespace Pelrevio.App.Pages;
[XamlCompilation(XamlCompilationOptions.Compile)]
public class CompanyVault : VaultBase
{
    public override bool IsPersonalVault
    {
        get { return false; }
    }
    public override bool IsCompanyVault
    {
        get { return true; }
    }
    
    public CompanyVault()
	{
		InitializeComponent();
	}
    
	private void InitializeComponent()
	{
		var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
		NameScope.SetNameScope(this, nameScope);
		SetValue(TitleProperty, "Company Vault");
	}
}
