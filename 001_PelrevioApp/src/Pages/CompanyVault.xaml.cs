namespace Pelrevio.App.Pages;
[global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Pages\\CompanyVault.xaml")]
[global::Microsoft.Maui.Controls.Xaml.XamlCompilationAttribute(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
public class CompanyVault : VaultBase
{
    /// <summary>
    /// Fixed flags make this page always the company vault, never the personal one.
    /// </summary>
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
    
	/// <summary>
	/// Keeps any name scope already attached to the page.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
	private void InitializeComponent()
	{
		global::Microsoft.Maui.Controls.Internals.INameScope nameScope;
		nameScope = global::Microsoft.Maui.Controls.Internals.NameScope.GetNameScope(this) as global::Microsoft.Maui.Controls.Internals.INameScope ?? new global::Microsoft.Maui.Controls.Internals.NameScope();
		global::Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, nameScope);
		SetValue(global::Microsoft.Maui.Controls.Page.TitleProperty, "Company Vault");
	}
}
