// Stand-in for the browser inside a WebView (Android's WebView and MAUI's WebViewClient over it): it loads the page
// that the WebView's Source names, raising the WebView's Navigating before each page and before following each
// redirect (MAUI raises it from onPageStarted and shouldOverrideUrlLoading), stops where a handler cancels, and
// raises Navigated once a page is loaded. The page is parsed as HTML (AngleSharp, no scripts): the phone shows its
// text and its form's fields and buttons, takes typed values and submits the form as a browser builds the request
// (GET or POST). Cookies are kept for every WebView of the phone, as Android's CookieManager does.
using System.Net;
using System.Runtime.CompilerServices;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using Android.StandIn;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using IElement = AngleSharp.Dom.IElement;
using IText = AngleSharp.Dom.IText;
using IWebView = Microsoft.Maui.IWebView;
using WebNavigationEvent = Microsoft.Maui.WebNavigationEvent;
using WebNavigationResult = Microsoft.Maui.WebNavigationResult;

namespace Pelrevio.Device
{
    /// <summary>One thing a loaded page shows: a line of text, a form field or a button.</summary>
    public sealed class WebPart
    {
        public WebBrowser Browser { get; init; }
        public string Kind { get; init; }
        public string Text { get; init; }
        public IElement Element { get; init; }
        internal IEnumerable<string> Keys { get; init; }
        internal string Line { get; init; }
    }

    public sealed class WebBrowser
    {
        private const int MaxRedirects = 20;
        private static readonly ConditionalWeakTable<WebView, WebBrowser> Browsers = new();
        private static readonly CookieContainer Cookies = new();
        private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = Cookies, UseCookies = true });

        private readonly WebView _web;
        private int _navigation;

        private WebBrowser(WebView web)
        {
            _web = web;
            web.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == WebView.SourceProperty.PropertyName) LoadSource();
            };
            LoadSource();
        }

        /// <summary>The address of the page shown (or being loaded); null before the first load.</summary>
        public string Address { get; private set; }
        public IDocument Document { get; private set; }
        /// <summary>"loading", an error, or null once a page is shown.</summary>
        public string Status { get; private set; }

        /// <summary>The WebView's browser, made (and loading its Source) on first use.</summary>
        public static WebBrowser For(WebView web) => Browsers.GetValue(web, w => new WebBrowser(w));

        /// <summary>Gives each WebView put into the application's windows its browser as soon as it is added, so
        /// that the page starts loading when its Source is set, as a platform WebView does.</summary>
        public static void Watch(Microsoft.Maui.Controls.Element root)
        {
            if (root == null) return;
            root.DescendantAdded += (_, e) =>
            {
                if (e.Element is WebView web) For(web);
            };
        }

        /// <summary>The Source changed: a URL is loaded (unless it is the page already shown), HTML shown as given.</summary>
        private void LoadSource()
        {
            switch (_web.Source)
            {
                case UrlWebViewSource { Url: { Length: > 0 } url } when url != Address:
                    if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) Post(() => Navigate(HttpMethod.Get, uri, null));
                    break;
                case HtmlWebViewSource html:
                    Post(() => Show(html.BaseUrl ?? "about:blank", html.Html ?? ""));
                    break;
            }
        }

        private static void Post(Func<Task> navigation) => MainLoop.Current.Post(() => _ = navigation());

        /// <summary>Loads a page: Navigating first (a cancel stops it), the request, each redirect announced with
        /// Navigating again and followed (303, and 301/302 after a POST, as GET), then the page and Navigated.</summary>
        private async Task Navigate(HttpMethod method, Uri url, HttpContent content)
        {
            var navigation = ++_navigation;
            for (var redirects = 0; ; redirects++)
            {
                if (((IWebView)_web).Navigating(WebNavigationEvent.NewPage, url.ToString()))
                {
                    ((IWebView)_web).Navigated(WebNavigationEvent.NewPage, url.ToString(), WebNavigationResult.Cancel);
                    if (Status == "loading") Status = null;
                    return;
                }
                Status = "loading";
                if (AndroidDevice.Network.NetworkAccess != NetworkAccess.Internet)
                {
                    Fail(url, "net::ERR_INTERNET_DISCONNECTED");
                    return;
                }

                HttpResponseMessage response;
                try
                {
                    response = await Http.SendAsync(new HttpRequestMessage(method, url) { Content = content });
                }
                catch (HttpRequestException e)
                {
                    if (navigation == _navigation) Fail(url, e.Message);
                    return;
                }
                if (navigation != _navigation) return;

                var code = (int)response.StatusCode;
                if (code is >= 300 and < 400 && response.Headers.Location != null && redirects < MaxRedirects)
                {
                    if (code == 303 || (code is 301 or 302 && method == HttpMethod.Post)) { method = HttpMethod.Get; content = null; }
                    url = new Uri(url, response.Headers.Location);
                    continue;
                }

                var html = await response.Content.ReadAsStringAsync();
                if (navigation != _navigation) return;
                await Show(url.ToString(), html);
                ((IWebView)_web).Navigated(WebNavigationEvent.NewPage, url.ToString(), WebNavigationResult.Success);
                return;
            }
        }

        private async Task Show(string address, string html)
        {
            Document = await BrowsingContext.New(Configuration.Default).OpenAsync(r => r.Content(html).Address(address));
            Address = address;
            Status = null;
        }

        private void Fail(Uri url, string error)
        {
            Address = url.ToString();
            Document = null;
            Status = "error: " + error;
            ((IWebView)_web).Navigated(WebNavigationEvent.NewPage, url.ToString(), WebNavigationResult.Failure);
        }

        // ---- what the page shows ----

        /// <summary>The page's title, text, fields and buttons, in document order.</summary>
        public List<WebPart> Parts()
        {
            var parts = new List<WebPart>();
            if (Document?.Body == null) return parts;
            if (!string.IsNullOrWhiteSpace(Document.Title))
                parts.Add(new WebPart { Browser = this, Kind = "title", Text = Document.Title, Keys = Array.Empty<string>(), Line = $"page: {Clean(Document.Title)}" });
            Collect(Document.Body, parts);
            return parts;
        }

        private void Collect(INode node, List<WebPart> parts)
        {
            foreach (var child in node.ChildNodes)
            {
                if (child is IText text)
                {
                    var value = Clean(text.Data);
                    if (value.Length > 0 && !IsFieldLabel(text))
                        parts.Add(new WebPart { Browser = this, Kind = "text", Text = value, Keys = Array.Empty<string>(), Line = $"text: {value}" });
                    continue;
                }
                if (child is not IElement element || element.HasAttribute("hidden")) continue;
                switch (element)
                {
                    case IHtmlScriptElement or IHtmlStyleElement or IHtmlTemplateElement:
                        continue;
                    case IHtmlInputElement { Type: "hidden" }:
                        continue;
                    case IHtmlInputElement { Type: "submit" or "button" or "image" or "reset" } input:
                        AddButton(parts, element, input.Value ?? "Submit");
                        continue;
                    case IHtmlButtonElement button:
                        AddButton(parts, element, Clean(button.TextContent));
                        continue;
                    case IHtmlInputElement input:
                        AddField(parts, element, input.Type, input.Type is "checkbox" or "radio" ? (input.IsChecked ? "on" : "off") : input.Value);
                        continue;
                    case IHtmlTextAreaElement area:
                        AddField(parts, element, "textarea", area.Value);
                        continue;
                    case IHtmlSelectElement select:
                        AddField(parts, element, "select", select.SelectedOptions.FirstOrDefault()?.Text);
                        continue;
                }
                Collect(element, parts);
            }
        }

        private void AddButton(List<WebPart> parts, IElement element, string text) =>
            parts.Add(new WebPart
            {
                Browser = this, Kind = "button", Text = text, Element = element,
                Keys = new[] { text, element.GetAttribute("name"), element.Id },
                Line = $"button: {text}" + (IsDisabled(element) ? " [disabled]" : ""),
            });

        private void AddField(List<WebPart> parts, IElement element, string type, string value)
        {
            var name = element.GetAttribute("name");
            var label = LabelOf(element);
            var placeholder = element.GetAttribute("placeholder");
            var shown = type == "password" ? new string('*', value?.Length ?? 0) : value ?? "";
            parts.Add(new WebPart
            {
                Browser = this, Kind = "field", Text = label ?? placeholder ?? name, Element = element,
                Keys = new[] { name, element.Id, label, placeholder },
                Line = $"field{(string.IsNullOrEmpty(name) ? "" : " " + name)}: \"{ScreenReader.Show(shown)}\" ({type})"
                    + (label == null ? "" : $" label \"{label}\"")
                    + (string.IsNullOrEmpty(placeholder) ? "" : $" placeholder \"{Clean(placeholder)}\"")
                    + (IsDisabled(element) || element.HasAttribute("readonly") ? " [disabled]" : ""),
            });
        }

        /// <summary>The label of a field: a label element naming it (for=) or around it, its own text only.</summary>
        private static string LabelOf(IElement field)
        {
            var label = (!string.IsNullOrEmpty(field.Id) ? field.Owner.QuerySelectorAll("label").FirstOrDefault(l => l.GetAttribute("for") == field.Id) : null)
                ?? field.Closest("label");
            if (label == null) return null;
            var text = Clean(string.Concat(label.Descendants<IText>().Where(t => !IsInsideControl(t, label)).Select(t => t.Data)));
            return text.Length > 0 ? text : null;
        }

        /// <summary>Text that belongs to a label of a field is shown with the field.</summary>
        private static bool IsFieldLabel(IText text)
        {
            var label = text.ParentElement?.Closest("label");
            return label != null && (label.QuerySelector("input, textarea, select") != null ||
                (label.GetAttribute("for") is { Length: > 0 } id && label.Owner.GetElementById(id) != null));
        }

        private static bool IsInsideControl(IText text, IElement label)
        {
            for (var e = text.ParentElement; e != null && e != label; e = e.ParentElement)
                if (e is IHtmlSelectElement or IHtmlTextAreaElement or IHtmlButtonElement) return true;
            return false;
        }

        private static bool IsDisabled(IElement element) => element.HasAttribute("disabled") || element.Closest("fieldset[disabled]") != null;

        private static string Clean(string text) => string.Join(" ", (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

        // ---- what the user does ----

        /// <summary>Types into a field (a select takes the text of an option); returns what went wrong, or "".</summary>
        public string Type(WebPart field, string text)
        {
            if (IsDisabled(field.Element) || field.Element.HasAttribute("readonly")) return "that field does not take text";
            switch (field.Element)
            {
                case IHtmlInputElement { Type: "checkbox" or "radio" }:
                    return "that is a check box: tap it";
                case IHtmlInputElement input:
                    input.Value = input.MaxLength >= 0 && text.Length > input.MaxLength ? text[..input.MaxLength] : text;
                    return "";
                case IHtmlTextAreaElement area:
                    area.Value = text;
                    return "";
                case IHtmlSelectElement select:
                    var option = select.Options.FirstOrDefault(o => string.Equals(Clean(o.Text), text, StringComparison.OrdinalIgnoreCase));
                    if (option == null) return $"the list has no \"{text}\" (it has: {string.Join(", ", select.Options.Select(o => Clean(o.Text)))})";
                    option.IsSelected = true;
                    return "";
            }
            return "that does not take text";
        }

        /// <summary>A tap: a button submits its form, a check box flips, a field takes focus.</summary>
        public string Tap(WebPart part)
        {
            if (part.Element == null) return "";
            if (IsDisabled(part.Element)) return "that is disabled";
            switch (part.Element)
            {
                case IHtmlInputElement { Type: "checkbox" } box:
                    box.IsChecked = !box.IsChecked;
                    return "";
                case IHtmlInputElement { Type: "radio" } radio:
                    radio.IsChecked = true;
                    return "";
                case IHtmlInputElement { Type: "submit" or "image" } or IHtmlButtonElement { Type: "submit" }:
                    return Submit(((IHtmlElement)part.Element).Closest("form") as IHtmlFormElement, (IHtmlElement)part.Element);
                case IHtmlInputElement { Type: "reset" } or IHtmlButtonElement { Type: "reset" }:
                    (part.Element.Closest("form") as IHtmlFormElement)?.Reset();
                    return "";
            }
            return "";
        }

        /// <summary>The keyboard's enter key in a field: the form is submitted by its first submit button.</summary>
        public string Enter(WebPart field)
        {
            if (field.Element?.Closest("form") is not IHtmlFormElement form) return "the field is in no form";
            var button = form.Elements.OfType<IHtmlElement>().FirstOrDefault(e =>
                e is IHtmlInputElement { Type: "submit" or "image" } or IHtmlButtonElement { Type: "submit" });
            if (button != null && IsDisabled(button)) return "";
            return Submit(form, button);
        }

        /// <summary>Builds the form's request as a browser does (its method, action and encoding, the submitter's
        /// name and value) and navigates to it.</summary>
        private string Submit(IHtmlFormElement form, IHtmlElement submitter)
        {
            if (form == null) return "the button is in no form";
            var request = form.GetSubmission(submitter);
            if (request == null) return "the form sends nothing";
            var url = new Uri(request.Target.Href);
            HttpContent content = null;
            var method = HttpMethod.Get;
            if (request.Method == AngleSharp.Io.HttpMethod.Post)
            {
                method = HttpMethod.Post;
                using var reader = new MemoryStream();
                request.Body.CopyTo(reader);
                content = new ByteArrayContent(reader.ToArray());
                if (request.Headers.TryGetValue("Content-Type", out var type))
                    content.Headers.TryAddWithoutValidation("Content-Type", type);
            }
            Post(() => Navigate(method, url, content));
            return "";
        }
    }
}
