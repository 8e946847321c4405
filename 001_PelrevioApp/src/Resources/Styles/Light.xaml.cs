/*
 * Backs a XAML resource dictionary whose constructor loads its markup-defined entries.
 */
using Microsoft.Maui.Controls;

namespace Pelrevio.App.Resources.Styles;

public partial class Light : global::Microsoft.Maui.Controls.ResourceDictionary {
  public Light() {
    // Without this call, the dictionary holds none of its XAML resources.
    InitializeComponent();
  }
}
