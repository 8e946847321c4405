/*
 * Backs a MAUI resource dictionary whose entries come from XAML.
 */
using Microsoft.Maui.Controls;

namespace Pelrevio.App.Resources.Styles {
    public partial class iOS : ResourceDictionary {
        public iOS() {
            // Loads the XAML-declared resources into this dictionary.
            InitializeComponent();
        }
    }
}
