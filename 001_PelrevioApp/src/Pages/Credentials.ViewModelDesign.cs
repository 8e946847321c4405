using System.ComponentModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Pelrevio.Core;
using Pelrevio.Core.Enums;
using Pelrevio.App.Controls;

namespace Pelrevio.App.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class Credentials : BasePage
{
    // Implement INotifyPropertyChanged for commands
    public new event PropertyChangedEventHandler PropertyChanged;

    public Credentials()
    {
        InitializeComponent();
        
        // Subscribe to ViewModel ready event to set binding context
        ViewModelReady += OnViewModelReady;
        
        // Refresh tabs when the page appears
        Appearing += OnPageAppearing;

    }

    private void OnViewModelReady(object sender, EventArgs e)
    {
        if (view != null)
        {
            // The list's Credentials and ListVisible bindings resolve against ViewData, so the
            // list stays empty until this runs.
            BindingContext = view.ViewData;

        }
        else
        {
            System.Diagnostics.Debug.WriteLine("ViewModel is null in Credentials page");
        }
    }
    
    /// <summary>
    /// Refresh the tab indicators when the page appears
    /// </summary>
    private void OnPageAppearing(object sender, EventArgs e)
    {
        // Refresh tab content if ViewModel is already set
        if (view != null)
        {
            // Appearing fires every time the page is shown again, not only the first time, so the
            // indicators are refreshed on each return.
            view.RefreshTabs();
        }
    }

    private void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        try
        {
            // Check if the ViewModel is null and try to initialize it first
            if (view == null)
            {
                var appPage = this as BasePage;
                if (appPage != null && appPage.view != null)
                {
                }
                else
                {
                    // Try to reinitialize ViewModel from service
                    RefreshViewModel();
                    
                    // Check again if it was initialized
                    if (view == null)
                    {
                        // Without a view model the tap is dropped rather than navigating.
                        return;
                    }
                }
            }

            // Get the container that was tapped from the gesture recognizer
            if (sender is TapGestureRecognizer gesture)
            {
                // The XAML binds each row's CommandParameter to that row's item, so the tapped
                // credential is taken from the gesture.
                Models.DisplayObjectCreden creds = MonkeyFinder.GetParameterFromComponent<Models.DisplayObjectCreden, object>(this, gesture);
                if (creds == null)
                {
                    return;
                }

                view?.GoToCredential(creds);
            }
        }
        catch (Exception ex)
        {
            Pelrevio.Core.Utilities.ServiceContainer.Resolve<Pelrevio.Core.Abstractions.ILogger>("loggerService", false)?.WriteLog("Pelrevio.App.Pages.Credentials: opening the tapped credential failed", ex);
        }
    }
}
