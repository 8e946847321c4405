/*
 * Backs a global search screen by running a search through the data service, saving the search
 * with its results, and then rebuilding the cached history and the detail rows shown to the user.
 * LoadSearchHistoryAsync fills two private collections from the service. It keeps one detail per
 * object id and type, resolves each row's display type and name, and picks an icon. With
 * isRecentItems it trims both collections to five items and raises change notifications.
 * PerformSearchAsync chains the search, the save and a full reload.
 */
using System.Windows.Input;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Pelrevio.Core.Models;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using SearchHistory = Pelrevio.Core.Models.SearchHistory;

namespace Pelrevio.App.ViewModel
{
    public class GlobalSearchViewModel : INotifyPropertyChanged
    {
        private readonly ISearchDataService _searchDataService;
        private readonly ILogger _logger;
        /// <summary>
        /// Cached history shared between calls; a recent-items call reuses it unless it is null,
        /// which it is before any load, after a failed load or after ClearSearchHistory.
        /// </summary>
        private ObservableCollection<SearchHistory> _searchHistory;
        private ObservableCollection<SearchHistoryDetailViewModel> _searchHistoryDetails;
        public ICommand SearchButtonPressed { get; private set; }
        public ICommand ItemTappedCommand { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        public GlobalSearchViewModel(ISearchDataService searchDataService, ILogger logger)
        {
            _searchDataService = searchDataService;
            _logger = logger;
        }

        /// <summary>
        /// Both setters raise PropertyChanged only when a different collection instance is
        /// assigned.
        /// </summary>
        public ObservableCollection<SearchHistory> SearchHistory
        {
            get => _searchHistory;
            set
            {
                if (_searchHistory != value)
                {
                    _searchHistory = value;
                    OnPropertyChanged(nameof(SearchHistory));
                }
            }
        }

        public ObservableCollection<SearchHistoryDetailViewModel> SearchHistoryDetails
        {
            get => _searchHistoryDetails;
            set
            {
                if (_searchHistoryDetails != value)
                {
                    _searchHistoryDetails = value;
                    OnPropertyChanged(nameof(SearchHistoryDetails));
                }
            }
        }

        /// <summary>
        /// With isRecentItems false it always reloads from the service. The returned list is the
        /// full detail list, or the five newest rows after a recent-items call.
        /// </summary>
        public async Task<List<SearchHistoryDetailViewModel>> LoadSearchHistoryAsync(bool isRecentItems = false)
        {
            try
            {
                if (!isRecentItems || _searchHistory == null)
                {
                    _searchHistory = new ObservableCollection<SearchHistory>();
                    _searchHistoryDetails = new ObservableCollection<SearchHistoryDetailViewModel>();

                    var history = await _searchDataService.GetSearchHistoryAsync();

                    var allDetails = history.SelectMany(h => h.Details).ToList();

                    // For example, two details with the same ObjectId and Type, one older and one
                    // newer, reduce to the newer one, while a detail sharing the id but with
                    // another Type stays.
                    var distinctDetails = allDetails
                        .GroupBy(d => new { d.ObjectId, d.Type })
                        .Select(g => g.OrderByDescending(x => x.SearchDetailDate).First())
                        .OrderByDescending(d => d.SearchDetailDate)
                        .ToList();

                    foreach (var entry in history)
                    {
                        _searchHistory.Add(entry);
                    }

                    foreach (var detail in distinctDetails)
                    {
                        // Documents take their type from a per-id template lookup, so their shown
                        // type and icon follow that result rather than the enum name.
                        var type = detail.Type.ToString() == "APIDocument"
                            ? await _searchDataService.GetTemplateTypeForDocument(detail.ObjectId)
                            : detail.Type.ToString();

                        // One item a call: the names come back keyed by id alone, and a credential, a client
                        // and a document may share an id.
                        var names = await _searchDataService.GetNamesByTypeAndIdsAsync(new List<(ObjectType, long)> { (detail.Type, detail.ObjectId) });

                        _searchHistoryDetails.Add(new SearchHistoryDetailViewModel
                        {
                            ObjectId = detail.ObjectId,
                            Type = type,
                            Name = WebUtility.HtmlDecode(names[detail.ObjectId]),
                            Icon = GetIconForType(type),
                            SearchDetailDate = detail.SearchDetailDate
                        });
                    }
                }
                if (isRecentItems)
                {
                    // Keeps the newest entry per search term, then the five newest terms.
                    // Assigning through the setter replaces the cache, so later recent-items calls
                    // see only these five.
                    SearchHistory = new ObservableCollection<SearchHistory>(
                        _searchHistory
                            .GroupBy(x => x.SearchTerm)
                            .Select(g => g.OrderByDescending(x => x.SearchDate).First())
                            .OrderByDescending(x => x.SearchDate)
                            .Take(5)
                    );

                    // Keeps the five newest detail rows; assigning through the property notifies
                    // any bound view.
                    SearchHistoryDetails = new ObservableCollection<SearchHistoryDetailViewModel>(
                        _searchHistoryDetails
                            .OrderByDescending(x => x.SearchDetailDate)
                            .Distinct()
                            .Take(5)
                    );
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and empties the details so the caller gets an empty list;
                // the history cache is dropped, so the next call loads it afresh.
                _logger?.WriteLog("Error loading search history", ex);
                _searchHistory = null;
                _searchHistoryDetails = new ObservableCollection<SearchHistoryDetailViewModel>();
            }

            return _searchHistoryDetails.ToList();
        }

        public async Task<List<SearchHistoryDetailViewModel>> PerformSearchAsync(string searchText)
        {
            try
            {
                var searchResults = await _searchDataService.SearchAsync(searchText, null);

                await _searchDataService.SaveSearchDataAsync(searchText, searchResults);

                // Reloads without isRecentItems, so the whole history, including this search, is
                // fetched again.
                return await LoadSearchHistoryAsync();
            }
            catch (Exception ex)
            {
                // Reached on a failing search or save; the reload catches its own errors.
                _logger.WriteLog("Error performing search", ex);
                return new List<SearchHistoryDetailViewModel>();
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Any type string not listed gets the fallback glyph.
        /// </summary>
        private string GetIconForType(string type)
        {
            return type switch
            {
                "Credential" => "\uf084",
                "Client" => "\uf3ed",
                "Articles" => "\uf15c",
                "Asset" => "\uf1b2",
                _ => "\uf0e2",
            };
        }

        /// <summary>
        /// Nulling the history makes the next recent-items load fetch from the service again.
        /// </summary>
        public void ClearSearchHistory()
        {
            SearchHistory = null;
            SearchHistoryDetails = null;
        }
    }
}
