/*
 * Builds four fixed settings entries in the constructor and binds them to the SettingsView
 * control; two handlers then navigate, one popping the current page and one pushing a new Settings
 * page.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Pelrevio.Core.Models;

namespace Pelrevio.App.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SettingsFuture : ContentPage 
{
    private ObservableCollection<Pelrevio.Core.Models.SettingsView> SettingsOptions = new ObservableCollection<Pelrevio.Core.Models.SettingsView>();
    public SettingsFuture()
    {
        // Runs first so the SettingsView control exists before its ItemsSource is assigned.
        InitializeComponent();
        
        SettingsOptions = new ObservableCollection<Pelrevio.Core.Models.SettingsView>();
        SettingsOptions.Add(new Pelrevio.Core.Models.SettingsView() { TitleIcon = '\uf3f0', Title = "Advanced Options", ActionIcon = '\uf054' });
        SettingsOptions.Add(new Pelrevio.Core.Models.SettingsView() { TitleIcon = '\uf30d', Title = "Security Settings", ActionIcon = '\uf054' });
        SettingsOptions.Add(new Pelrevio.Core.Models.SettingsView() { TitleIcon = '\uf0ad', Title = "Application Behavior", ActionIcon = '\uf054' });
        SettingsOptions.Add(new Pelrevio.Core.Models.SettingsView() { TitleIcon = '\uf05a', Title = "Account Information", ActionIcon = '\uf054' });
        // Because the source is an ObservableCollection, later changes to SettingsOptions show up
        // without assigning ItemsSource again.
        SettingsView.ItemsSource = SettingsOptions;
    }

    private void HandleBackTapped(object sender)
    {
        // PopAsync is not awaited, so this handler returns before navigation finishes.
        Navigation.PopAsync();
    }

    private void btnLogout_Clicked(object sender, EventArgs e)
    {
        Navigation.PushAsync(new Settings());
    }
}
