/*
 * Picks the icon font when a document list cell appears: folders use the solid font, and documents
 * use the brands font when their TemplateTypeId is 2 and the solid font otherwise.
 */
using Pelrevio.Core.Models;

namespace Pelrevio.App.Controls
{
    public partial class DocumentViewCell : ViewCell
    {
        public DocumentViewCell()
        {
            InitializeComponent();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            var orgItem = ((DocumentFolderView)BindingContext);

            if (orgItem.IsFolder)
            {
                TemplateIcon.FontFamily = "FontAwesomeSolid";
            }
            else
            {
                // DocumentItem is only read for items that are not folders.
                if (orgItem.DocumentItem.TemplateTypeId == 2)
                {
                    TemplateIcon.FontFamily = "FontAwesomeBrands";
                }
                else
                {
                    TemplateIcon.FontFamily = "FontAwesomeSolid";
                }
            }
        }
    }
}
