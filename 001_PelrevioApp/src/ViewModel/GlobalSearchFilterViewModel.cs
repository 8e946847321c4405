/*
 * Holds a page title, taken from the search text, and a list of search-history detail view models
 * for a bound view. Only the title raises change notifications; SearchDetails is a plain
 * auto-property.
 */
using Pelrevio.Core.Models;
using System.Collections.Generic;
using System.ComponentModel;

namespace Pelrevio.App.ViewModel
{
    public class GlobalSearchFilterViewModel : INotifyPropertyChanged
    {
        private string _pageTitle;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string PageTitle
        {
            get => _pageTitle;
            set
            {
                // Skipping equal values avoids notifying bindings when nothing changed.
                if (_pageTitle != value)
                {
                    _pageTitle = value;
                    OnPropertyChanged(nameof(PageTitle));
                }
            }
        }

        /// <summary>
        /// Replacing this list or changing its items notifies no one.
        /// </summary>
        public List<SearchHistoryDetailViewModel> SearchDetails { get; set; }

        public GlobalSearchFilterViewModel(List<SearchHistoryDetailViewModel> searchDetails, string searchText)
        {
            // Assigning through the property runs the notification path, though no handler is
            // attached yet during construction.
            PageTitle = searchText;

            SearchDetails = searchDetails;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
