// Part of the phone stand-in: the screen as text. It lists the visible elements of the top page in
// order, with the x:Name that each has, and finds the element that a person means by a name or a
// text. CollectionView items are never made without a platform: their views are made here from
// the item template, once per item, as a platform would.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace RadioOnline.Device;

public class Screen
{
    readonly ConditionalWeakTable<CollectionView, Dictionary<object, View>> itemViews = new();
    readonly Dictionary<Element, string> names = new();

    public static Page? TopPage()
    {
        var root = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (root == null)
            return null;
        var modal = root.Navigation.ModalStack.LastOrDefault();
        if (modal != null)
            return modal;
        if (root is Shell shell)
        {
            // The platform makes the page of the shown flyout item when it first shows it.
            if (shell.CurrentPage == null && shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
                content.GetOrCreateContent();
            return shell.Navigation.NavigationStack.LastOrDefault() ?? shell.CurrentPage;
        }
        return root;
    }

    // Private-use glyphs of the icon fonts are shown as their code, e.g. "{f09a}".
    public static string Show(string? text) =>
        Regex.Replace(Regex.Replace(text ?? "", "<[^>]*>", ""), @"[\uE000-\uF8FF]", m => "{" + ((int)m.Value[0]).ToString("x4") + "}").Trim();

    public string Render(Page page)
    {
        var text = new StringBuilder($"== {Show(page.Title)} ==\n");
        foreach (var (element, line) in Walk(page))
            text.Append(line).Append('\n');
        return text.ToString();
    }

    // Every visible element of the page, in order, with the line that shows it.
    public IEnumerable<(Element element, string line)> Walk(Page page)
    {
        names.Clear();
        Name(page);
        foreach (var item in page.ToolbarItems)
            yield return (item, $"toolbar [{Show(item.Text)}]");
        var roots = new List<Element?> { Shell.GetTitleView(page), (page as ContentPage)?.Content };
        foreach (var root in roots)
            if (root != null)
                foreach (var entry in Walk(root, 0))
                    yield return entry;
    }

    IEnumerable<(Element, string)> Walk(Element element, int depth)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        Name(element);
        if (!names.ContainsKey(element) && !string.IsNullOrEmpty(element.ClassId))
            names[element] = element.ClassId;
        string pad = new string(' ', depth * 2);
        string name = names.TryGetValue(element, out var n) ? n + ": " : "";
        string tappable = element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ? " *" : "";
        switch (element)
        {
            case Label label:
                if (Text(label) != "")
                    yield return (label, $"{pad}{name}{Text(label)}{tappable}");
                yield break;
            case Button button:
                yield return (button, $"{pad}{name}[{Show(button.Text)}]{(button.IsEnabled ? "" : " (disabled)")}");
                yield break;
            case InputView input:
                string placeholder = element is Entry e ? e.Placeholder : ((Editor)element).Placeholder;
                yield return (input, $"{pad}{name}\"{input.Text}\" ({Show(placeholder)})");
                yield break;
            case Picker picker:
                yield return (picker, $"{pad}{name}picker: {picker.SelectedItem ?? picker.Title}");
                yield break;
            case Slider slider:
                yield return (slider, $"{pad}{name}slider: {slider.Value:0.##} of {slider.Maximum:0.##}");
                yield break;
            case ProgressBar progress:
                yield return (progress, $"{pad}{name}progress: {progress.Progress:0%}");
                yield break;
            case ActivityIndicator activity:
                if (activity.IsRunning)
                    yield return (activity, $"{pad}{name}(cargando)");
                yield break;
            case Image image:
                if (image.Source != null && !image.Source.IsEmpty)
                    yield return (image, $"{pad}{name}image: {Source(image.Source)}{tappable}");
                yield break;
            case WebView web:
                yield return (web, $"{pad}{name}web: {(web.Source as UrlWebViewSource)?.Url}");
                yield break;
            // Only ViewCell rows are listed, so text and image cells are skipped. The list's
            // Header is never shown, and its Footer is shown only when it is a View, whereas a
            // platform shows them all.
            case ListView list:
                yield return (list, $"{pad}{name}list:");
                var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                for (int i = 0; i < cells.Count; i++)
                    if (cells[i] is ViewCell cell)
                        yield return (cell.View, $"{pad}  {i + 1}. {Row(cell.View)}");
                if (list.Footer is View footer)
                    foreach (var entry in Walk(footer, depth + 1))
                        yield return entry;
                yield break;
            // Only the items are listed; grouping, EmptyView, Header and Footer are left out,
            // while a platform shows them.
            case CollectionView collection:
                yield return (collection, $"{pad}{name}collection:");
                int index = 0;
                foreach (var item in ItemViews(collection))
                    yield return (item, $"{pad}  {++index}. {Row(item)}");
                yield break;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            foreach (var entry in Walk(child, depth + (tappable != "" ? 1 : 0)))
                yield return entry;
    }

    /// <summary>
    /// Views are made at once for every item and kept per item object, so items that are equal
    /// share one view. A platform makes one view per position, and only as the items scroll into
    /// sight.
    /// </summary>
    public List<View> ItemViews(CollectionView collection)
    {
        var views = itemViews.GetOrCreateValue(collection);
        var made = new List<View>();
        foreach (var item in collection.ItemsSource ?? Array.Empty<object>())
        {
            if (!views.TryGetValue(item, out var view))
            {
                view = (View)collection.ItemTemplate.CreateContent();
                view.BindingContext = item;
                view.Parent = collection;
                views[item] = view;
            }
            made.Add(view);
        }
        return made;
    }

    string Row(Element view) => string.Join(" | ", Walk(view, 0).Select(e => e.Item2.Trim()).Where(t => !t.StartsWith("image:")));

    static string Text(Label label) =>
        Show(label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text);

    static string Source(ImageSource source) => source switch
    {
        UriImageSource uri => uri.Uri?.ToString() ?? "",
        FileImageSource file => file.File,
        _ => source.ToString() ?? ""
    };

    // The x:Name of each element, from the fields that the XAML source generator writes.
    void Name(Element root)
    {
        if (root.GetType().Assembly != typeof(RadioOnline.App).Assembly)
            return;
        foreach (var field in root.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            if (field.GetValue(root) is Element named && !names.ContainsKey(named))
                names[named] = field.Name;
    }

    // The element a person means: by its name, else by its text, whole or in part.
    public Element? Find(Page page, string target)
    {
        var shown = Walk(page).ToList();
        var texts = shown.Where(e => e.element is not InputView).ToList();
        bool Named(Element e) => names.TryGetValue(e, out var n) && n == target;
        string Line(string line) => Regex.Replace(line.Trim(), @"^[\w]+: ", "");
        return shown.FirstOrDefault(e => Named(e.element)).element
            ?? texts.FirstOrDefault(e => Line(e.line).Trim('[', ']', '*', ' ') == target).element
            ?? texts.FirstOrDefault(e => Line(e.line).Contains(target, StringComparison.OrdinalIgnoreCase)).element;
    }
}
