/*
 * Sets a list cell's icon font and colour each time it appears. The font depends on the bound
 * template type: Id 2 gets the brands font and any other Id the solid font.
 */
using Microsoft.Maui.Graphics.Text;
using Pelrevio.Core.Models;

namespace Pelrevio.App.Controls
{
    public partial class DocumentTypeViewCell : ViewCell
    {
        const string ActionIcon = "\uF054";

        public DocumentTypeViewCell()
        {
            InitializeComponent();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The cast assumes BindingContext is a TemplateType, so any other type throws
            // InvalidCastException.
            if (((TemplateType)BindingContext).Id == 2)
            {
                TemplateIcon.FontFamily = "FontAwesomeBrands";
            }
            else
            {
                TemplateIcon.FontFamily = "FontAwesomeSolid";
            }

            // If no ColorPrimary resource exists, the icon keeps this default-constructed Color.
            var outColor = new Color();


            if (Application.Current.Resources.TryGetValue("ColorPrimary", out var color))
            {
                outColor = (Color)color;
            }

            TemplateIcon.TextColor = outColor;

            ImgAction.Text = ActionIcon;
        }
    }
}
