// Stand-in for the phone's screen: reads what the top page shows (only visible elements) into a list of items, each
// a line of text and the element it stands for, so that what is printed is what can be touched. Plain: no layout.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Android.StandIn;

namespace Pelrevio.Device
{
    /// <summary>One line of the screen and what it stands for.</summary>
    public sealed class ScreenItem
    {
        public string Kind { get; init; }
        /// <summary>The element's x:Name (or AutomationId), when it has one.</summary>
        public string Name { get; init; }
        public string Text { get; init; }
        public int Depth { get; init; }
        public string Line { get; init; }
        /// <summary>The element (a View, Page, ToolbarItem, Cell) or, for a row, the row's item.</summary>
        public object Target { get; init; }
        /// <summary>For a row: the list it is in and its place there.</summary>
        public RowInfo Row { get; init; }
        /// <summary>The row this item is inside of, when it is part of a list row.</summary>
        public ScreenItem Owner { get; init; }
        internal IEnumerable<string> Keys { get; init; }
    }

    public sealed class RowInfo
    {
        public Element List { get; init; }
        public object Item { get; init; }
        public int Group { get; init; } = -1;
        public int Index { get; init; }
        /// <summary>The ListView's cell, or the CollectionView's realized template view.</summary>
        public Element View { get; init; }
    }

    public static class ScreenReader
    {
        private static readonly Assembly ControlsAssembly = typeof(Element).Assembly;
        private static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> Realized = new();

        /// <summary>The page in front: the top modal, else the window's page; through a NavigationPage to its
        /// current page, a TabbedPage to its current tab, a FlyoutPage to its detail (or flyout when presented).</summary>
        public static Page TopPage(Window window)
        {
            if (window == null) return null;
            var page = window.Navigation.ModalStack.LastOrDefault() ?? window.Page;
            return Leaf(page);
        }

        private static Page Leaf(Page page)
        {
            while (true)
            {
                switch (page)
                {
                    case NavigationPage nav when nav.CurrentPage != null: page = nav.CurrentPage; continue;
                    case TabbedPage tabs when tabs.CurrentPage != null: page = tabs.CurrentPage; continue;
                    case FlyoutPage flyout: page = flyout.IsPresented ? flyout.Flyout : flyout.Detail; continue;
                    default: return page;
                }
            }
        }

        /// <summary>The items of the window's front page, in screen order.</summary>
        public static List<ScreenItem> Read(Window window)
        {
            var items = new List<ScreenItem>();
            if (window == null) return items;
            var root = window.Navigation.ModalStack.LastOrDefault() ?? window.Page;
            var names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
            var chain = new List<Page>();
            for (var page = root; page != null;)
            {
                chain.Add(page);
                CollectNames(page, names);
                if (page is TabbedPage tabs)
                {
                    foreach (var child in tabs.Children)
                        items.Add(new ScreenItem
                        {
                            Kind = "tab", Text = child.Title, Target = child, Keys = new[] { child.Title },
                            Line = $"tab: {(child == tabs.CurrentPage ? "[" + child.Title + "]" : child.Title)}",
                        });
                }
                var next = page switch
                {
                    NavigationPage nav => nav.CurrentPage,
                    TabbedPage tabbed => tabbed.CurrentPage,
                    FlyoutPage flyout => flyout.IsPresented ? flyout.Flyout : flyout.Detail,
                    _ => null,
                };
                if (next == null || next == page) break;
                page = next;
            }

            var leaf = chain.Last();
            var modal = window.Navigation.ModalStack.Count;
            items.Insert(0, new ScreenItem
            {
                Kind = "page", Text = leaf.Title, Target = leaf, Keys = Array.Empty<string>(),
                Line = $"== {leaf.GetType().Name}{(string.IsNullOrEmpty(leaf.Title) ? "" : ": " + leaf.Title)} =="
                    + (modal > 0 ? $" (modal {modal})" : "")
                    + (leaf.Navigation.NavigationStack.Count > 1 ? $" (depth {leaf.Navigation.NavigationStack.Count})" : ""),
            });

            foreach (var page in chain.AsEnumerable().Reverse())
                foreach (var tool in page.ToolbarItems)
                {
                    if (!tool.IsEnabled && tool.Command == null && string.IsNullOrEmpty(tool.Text)) continue;
                    var name = names.GetValueOrDefault(tool);
                    items.Add(new ScreenItem
                    {
                        Kind = "toolbar", Name = name, Text = tool.Text, Target = tool, Keys = new[] { name, tool.Text, tool.AutomationId, SourceName(tool.IconImageSource) },
                        Line = $"toolbar{N(name)}: {(string.IsNullOrEmpty(tool.Text) ? "(icon " + SourceName(tool.IconImageSource) + ")" : Show(tool.Text))}{(tool.IsEnabled ? "" : " [disabled]")}",
                    });
                }

            // The navigation bar's own view (NavigationPage.TitleView), shown while the page is in a NavigationPage.
            if (leaf.Parent is NavigationPage && NavigationPage.GetTitleView(leaf) is { } titleView)
                Walk(titleView, 0, names, items, null);

            if (leaf is ContentPage content && content.Content != null)
                Walk(content.Content, 0, names, items, null);
            return items;
        }

        private static void Walk(Element element, int depth, Dictionary<object, string> names, List<ScreenItem> items, ScreenItem owner)
        {
            // Only IsVisible hides an element here. A real screen also shows nothing of a view
            // whose Opacity is 0, yet such a view is still read and listed.
            if (element is VisualElement visual && !visual.IsVisible) return;
            CollectNames(element, names);
            var name = names.GetValueOrDefault(element) ?? (element as VisualElement)?.AutomationId;
            var description = element is BindableObject b ? SemanticProperties.GetDescription(b) : null;
            var tap = element is View v && HasTap(v) ? " [tap]" : "";
            var indent = new string(' ', depth * 2);

            void Add(string kind, string text, string line) => items.Add(new ScreenItem
            {
                Kind = kind, Name = name, Text = text, Target = element, Depth = depth, Owner = owner,
                Keys = new[] { name, text, description },
                // With no name or text of its own, the line shows the description, which is what `tap` takes.
                Line = indent + (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(description)
                    ? $"{kind} \"{Show(description)}\"{line[kind.Length..]}" : line),
            });

            switch (element)
            {
                case Label label:
                {
                    var text = LabelText(label);
                    if (string.IsNullOrEmpty(text) && tap == "") return;
                    Add("label", text, $"label{N(name)}: {Show(text)}{tap}");
                    return;
                }
                case Entry or Editor or SearchBar:
                {
                    var input = (InputView)element;
                    var kind = element switch { Entry => "entry", Editor => "editor", _ => "search" };
                    var password = element is Entry { IsPassword: true };
                    var value = password ? new string('*', input.Text?.Length ?? 0) : input.Text ?? "";
                    Add(kind, input.Placeholder, $"{kind}{N(name)}: \"{Show(value)}\""
                        + (string.IsNullOrEmpty(input.Placeholder) ? "" : $" placeholder \"{Show(input.Placeholder)}\"")
                        + (password ? " (password)" : "") + (input.IsEnabled && !input.IsReadOnly ? "" : " [disabled]"));
                    return;
                }
                case Picker picker:
                {
                    var selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? $"\"{Show(picker.Items[picker.SelectedIndex])}\"" : "(none)";
                    Add("picker", picker.Title, $"picker{N(name)}: {selected} of [{string.Join(" | ", picker.Items.Select(Show))}]"
                        + (picker.IsEnabled ? "" : " [disabled]"));
                    return;
                }
                case Switch toggle:
                    Add("switch", null, $"switch{N(name)}: {(toggle.IsToggled ? "on" : "off")}{(toggle.IsEnabled ? "" : " [disabled]")}");
                    return;
                case CheckBox check:
                    Add("checkbox", null, $"checkbox{N(name)}: {(check.IsChecked ? "on" : "off")}{(check.IsEnabled ? "" : " [disabled]")}");
                    return;
                case Button button:
                    Add("button", button.Text, $"button{N(name)}: {Show(button.Text)}{(button.IsEnabled ? "" : " [disabled]")}");
                    return;
                case ImageButton imageButton:
                    Add("imagebutton", SourceName(imageButton.Source), $"imagebutton{N(name)}: {SourceName(imageButton.Source)}{(imageButton.IsEnabled ? "" : " [disabled]")}");
                    return;
                case Image image:
                    // A file image is the app's own art; one made from bytes (a downloaded logo) is shown too.
                    if (tap != "" || image.Source is StreamImageSource) Add("image", SourceName(image.Source), $"image{N(name)}: {SourceName(image.Source)}{tap}");
                    return;
                case ActivityIndicator busy:
                    if (busy.IsRunning) Add("busy", null, $"busy{N(name)}");
                    return;
                case WebView web:
                {
                    var browser = WebBrowser.For(web);
                    Add("webview", null, $"webview{N(name)}: {browser.Address ?? (web.Source as UrlWebViewSource)?.Url ?? (web.Source is HtmlWebViewSource ? "(html)" : "(none)")}"
                        + (browser.Status == null ? "" : $" ({browser.Status})"));
                    foreach (var part in browser.Parts())
                        items.Add(new ScreenItem { Kind = "web" + part.Kind, Name = name, Text = part.Text, Target = part, Depth = depth + 1, Owner = owner, Keys = part.Keys, Line = indent + "  " + part.Line });
                    return;
                }
                case ListView list:
                    ListRows(list, name, depth, names, items);
                    return;
                case ItemsView itemsView:
                    ItemsRows(itemsView, name, depth, names, items);
                    return;
                case RefreshView refresh when refresh.IsRefreshing:
                    Add("refreshing", null, $"refreshing{N(name)}");
                    break;
            }

            if (tap != "")
                Add("area", null, $"area{N(name)}:{tap}");

            if (element is Microsoft.Maui.IVisualTreeElement tree)
                foreach (var child in tree.GetVisualChildren().OfType<Element>())
                    Walk(child, depth + (tap != "" ? 1 : 0), names, items, owner);
        }

        /// <summary>
        /// Every row of the list is read, while a real ListView draws only the rows scrolled into
        /// view. Rows far down a long list therefore appear here without any scrolling.
        /// </summary>
        private static void ListRows(ListView list, string name, int depth, Dictionary<object, string> names, List<ScreenItem> items)
        {
            var indent = new string(' ', depth * 2);
            items.Add(new ScreenItem { Kind = "list", Name = name, Target = list, Depth = depth, Keys = new[] { name }, Line = $"{indent}list{N(name)}:" + (list.IsRefreshing ? " (refreshing)" : "") });
            var templated = list.TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                var getGroup = templated.GetType().GetMethod("GetGroup", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, new[] { typeof(int) });
                for (var g = 0; g < templated.Count; g++)
                {
                    var group = (IList)getGroup.Invoke(templated, new object[] { g });
                    var header = (Cell)group.GetType().GetProperty("HeaderContent")?.GetValue(group);
                    var headerText = header != null ? CellText(header, names) : null;
                    var groupItem = new ScreenItem { Kind = "group", Text = headerText, Target = header, Depth = depth + 1, Keys = new[] { headerText }.Concat(headerText?.Split(" | ") ?? Array.Empty<string>()), Line = $"{indent}  group: {Show(headerText)}" };
                    items.Add(groupItem);
                    // The header's tappable parts, for `tap <group> > <part>`.
                    if (header is ViewCell { View: not null } headerCell) AddRowInner(headerCell.View, groupItem, names, items);
                    for (var i = 0; i < group.Count; i++)
                        AddListRow(list, (Cell)group[i], g, i, depth + 2, names, items);
                }
            }
            else
            {
                for (var i = 0; i < templated.Count; i++)
                    AddListRow(list, templated[i], -1, i, depth + 1, names, items);
            }
            if (templated.Count == 0) items.Add(new ScreenItem { Kind = "empty", Target = list, Depth = depth + 1, Keys = Array.Empty<string>(), Line = $"{indent}  (empty)" });
        }

        private static void AddListRow(ListView list, Cell cell, int group, int index, int depth, Dictionary<object, string> names, List<ScreenItem> items)
        {
            var text = CellText(cell, names);
            var selected = cell.BindingContext != null && Equals(list.SelectedItem, cell.BindingContext);
            var row = new ScreenItem
            {
                Kind = "row", Text = text, Target = cell.BindingContext, Depth = depth,
                Row = new RowInfo { List = list, Item = cell.BindingContext, Group = group, Index = index, View = cell },
                Keys = new[] { text }.Concat(text.Split(" | ")),
                Line = $"{new string(' ', depth * 2)}row: {Show(text)}{(selected ? " [selected]" : "")}",
            };
            items.Add(row);
            if (cell is ViewCell { View: not null } viewCell) AddRowInner(viewCell.View, row, names, items);
        }

        /// <summary>
        /// Every item of ItemsSource becomes a row, not only the ones a real CollectionView would
        /// have scrolled into view.
        /// </summary>
        private static void ItemsRows(ItemsView view, string name, int depth, Dictionary<object, string> names, List<ScreenItem> items)
        {
            var indent = new string(' ', depth * 2);
            items.Add(new ScreenItem { Kind = "list", Name = name, Target = view, Depth = depth, Keys = new[] { name }, Line = $"{indent}list{N(name)}:" });
            var source = view.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            var grouped = view is GroupableItemsView { IsGrouped: true };
            var cache = Realized.GetOrCreateValue(view);
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var index = 0;
            for (var g = 0; g < source.Count; g++)
            {
                if (grouped)
                {
                    var groupObject = source[g];
                    var header = Realize(view, ((GroupableItemsView)view).GroupHeaderTemplate, groupObject, cache, seen);
                    var headerText = header != null ? ViewText(header, names) : Display(groupObject);
                    items.Add(new ScreenItem { Kind = "group", Text = headerText, Target = groupObject, Depth = depth + 1, Keys = new[] { headerText }, Line = $"{indent}  group: {Show(headerText)}" });
                    var inner = (groupObject as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
                    for (var i = 0; i < inner.Count; i++)
                        AddItemsRow(view, inner[i], g, i, depth + 2, cache, seen, names, items);
                    continue;
                }
                AddItemsRow(view, source[g], -1, index++, depth + 1, cache, seen, names, items);
            }
            foreach (var stale in cache.Keys.Where(k => !seen.Contains(k)).ToList()) cache.Remove(stale);

            if (source.Count == 0 && view.EmptyView != null)
            {
                if (view.EmptyView is View empty)
                {
                    if (empty.Parent == null) empty.Parent = view;
                    Walk(empty, depth + 1, names, items, null);
                }
                else items.Add(new ScreenItem { Kind = "empty", Target = view, Depth = depth + 1, Keys = Array.Empty<string>(), Line = $"{indent}  (empty: {Show(view.EmptyView.ToString())})" });
            }
            else if (source.Count == 0) items.Add(new ScreenItem { Kind = "empty", Target = view, Depth = depth + 1, Keys = Array.Empty<string>(), Line = $"{indent}  (empty)" });
        }

        private static void AddItemsRow(ItemsView view, object item, int group, int index, int depth, Dictionary<object, View> cache,
            HashSet<object> seen, Dictionary<object, string> names, List<ScreenItem> items)
        {
            var realized = Realize(view, view.ItemTemplate, item, cache, seen);
            var text = realized != null ? ViewText(realized, names) : Display(item);
            if (string.IsNullOrEmpty(text)) text = Display(item);
            var selectable = view as SelectableItemsView;
            var selected = selectable != null && (Equals(selectable.SelectedItem, item) || selectable.SelectedItems?.Contains(item) == true);
            var row = new ScreenItem
            {
                Kind = "row", Text = text, Target = item, Depth = depth,
                Row = new RowInfo { List = view, Item = item, Group = group, Index = index, View = realized },
                Keys = new[] { text }.Concat(text.Split(" | ")),
                Line = $"{new string(' ', depth * 2)}row: {Show(text)}{(selected ? " [selected]" : "")}",
            };
            items.Add(row);
            if (realized != null) AddRowInner(realized, row, names, items);
        }

        /// <summary>The tappable parts inside a row (buttons, views with a tap gesture), kept for `tap row > part`
        /// but not printed.</summary>
        private static void AddRowInner(View view, ScreenItem row, Dictionary<object, string> names, List<ScreenItem> items)
        {
            var inner = new List<ScreenItem>();
            Walk(view, row.Depth + 1, names, inner, row);
            foreach (var item in inner.Where(i => i.Target is Button or ImageButton || (i.Target is View v && HasTap(v))))
                items.Add(new ScreenItem
                {
                    Kind = item.Kind, Name = item.Name, Text = item.Text, Target = item.Target, Depth = item.Depth,
                    Owner = row, Keys = item.Keys, Line = null,
                });
        }

        /// <summary>The row's view made from the list's template, kept while the item stays in the list (as a
        /// platform list keeps its realized cells), with the item as binding context and the list as parent.</summary>
        private static View Realize(ItemsView view, DataTemplate template, object item, Dictionary<object, View> cache, HashSet<object> seen)
        {
            if (template == null || item == null) return null;
            seen.Add(item);
            if (cache.TryGetValue(item, out var realized)) return realized;
            var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, view) : template;
            realized = chosen?.CreateContent() as View;
            if (realized == null) return null;
            realized.BindingContext = item;
            realized.Parent = view;
            cache[item] = realized;
            return realized;
        }

        private static string CellText(Cell cell, Dictionary<object, string> names) => cell switch
        {
            TextCell text => string.Join(" | ", new[] { text.Text, text.Detail }.Where(s => !string.IsNullOrEmpty(s))),
            EntryCell entry => string.Join(" | ", new[] { entry.Label, entry.Text }.Where(s => !string.IsNullOrEmpty(s))),
            SwitchCell toggle => $"{toggle.Text} ({(toggle.On ? "on" : "off")})",
            ViewCell { View: not null } view => ViewText(view.View, names),
            _ => Display(cell.BindingContext),
        };

        /// <summary>The texts shown inside a view, joined with " | ".</summary>
        private static string ViewText(View view, Dictionary<object, string> names)
        {
            var inner = new List<ScreenItem>();
            Walk(view, 0, names, inner, null);
            return string.Join(" | ", inner.Select(i => i.Kind switch
            {
                "label" or "button" => i.Text,
                "entry" or "editor" => (i.Target as InputView)?.Text,
                _ => null,
            }).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()));
        }

        /// <summary>An item as a list shows it without a template: its Description, Title, Name, Label or Text, else ToString.</summary>
        public static string Display(object item)
        {
            if (item == null) return "";
            if (item is string s) return s;
            foreach (var property in new[] { "Description", "Title", "Name", "Label", "Text" })
                if (item.GetType().GetProperty(property)?.GetValue(item) is string value && !string.IsNullOrEmpty(value))
                    return value;
            return item.ToString();
        }

        public static string LabelText(Label label) =>
            label.FormattedText?.Spans.Count > 0 ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

        public static bool HasTap(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        private static string SourceName(ImageSource source) => source switch
        {
            FileImageSource file => file.File,
            UriImageSource uri => uri.Uri?.ToString(),
            null => "(none)",
            _ => "(image)",
        };

        /// <summary>x:Name fields: the XAML-made fields of each app-defined element (the page, its custom controls).</summary>
        private static void CollectNames(object owner, Dictionary<object, string> names)
        {
            for (var type = owner.GetType(); type != null && type.Assembly != ControlsAssembly && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.Name.Contains('<') || !(typeof(Element).IsAssignableFrom(field.FieldType) || typeof(ToolbarItem).IsAssignableFrom(field.FieldType))) continue;
                    if (field.GetValue(owner) is { } value && value != owner && !names.ContainsKey(value)) names[value] = field.Name;
                }
            }
        }

        private static string N(string name) => string.IsNullOrEmpty(name) ? "" : " " + name;

        /// <summary>Text on one line; private-use characters (icon-font glyphs) as \uXXXX.</summary>
        public static string Show(string text)
        {
            if (text == null) return "";
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c == '\n') sb.Append("\\n");
                else if (c == '\r') continue;
                else if (c >= '\uE000' && c <= '\uF8FF') sb.Append($"\\u{(int)c:X4}");
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
