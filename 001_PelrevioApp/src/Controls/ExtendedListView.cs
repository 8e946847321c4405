using System.Collections;

namespace Pelrevio.App.Controls;

public class PageEventArgs : EventArgs
{
    public PageEventArgs(int pageIndex)
    {
        PageIndex = pageIndex;
    }

    public int PageIndex { get; }
}

/// <summary>
/// A ListView that, with EnablePagination, asks for the next page when its last item appears.
/// Page 1 is the one the page loads itself, so the first request is for page 2; a new or shorter
/// list starts again from page 1.
/// </summary>
public class ExtendedListView : ListView
{
    public static readonly BindableProperty EnablePaginationProperty =
        BindableProperty.Create(nameof(EnablePagination), typeof(bool), typeof(ExtendedListView), false);

    private int _pageIndex = 1;
    private int _countAtLastPage;

    public event EventHandler<PageEventArgs> PageChanged;

    public ExtendedListView()
    {
        ItemAppearing += OnItemAppearing;
    }

    public bool EnablePagination
    {
        get => (bool)GetValue(EnablePaginationProperty);
        set => SetValue(EnablePaginationProperty, value);
    }

    private void OnItemAppearing(object sender, ItemVisibilityEventArgs e)
    {
        if (!EnablePagination || ItemsSource is not IList items || items.Count == 0 || e.Item != items[items.Count - 1])
            return;

        if (items.Count < _countAtLastPage)
            _pageIndex = 1;
        // The last page added nothing, so there is no next one to ask for.
        else if (items.Count == _countAtLastPage)
            return;

        _countAtLastPage = items.Count;
        PageChanged?.Invoke(this, new PageEventArgs(++_pageIndex));
    }
}
