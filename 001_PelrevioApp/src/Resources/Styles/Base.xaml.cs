/*
 * Defines a resource dictionary whose entries come from its paired markup, loaded at construction.
 */
using Microsoft.Maui.Controls;
using Pelrevio.App.Controls;

namespace Pelrevio.App.Resources.Styles
{
    public partial class Base : ResourceDictionary
    {
        public Base()
        {
            // Without this call the dictionary holds none of its markup-defined resources.
            InitializeComponent();
        }
    }
}
