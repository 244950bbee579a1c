// Part of the device host stand-in: the screen as text, and touch by element name.
using System.Collections;
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace HipaaTranslator.Host;

public static class Screen
{
    private static readonly FieldInfo NamesByElement =
        typeof(NameScope).GetField("_values", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>
    /// Title and the visible labels, inputs, pickers, switches, buttons and list rows.
    /// </summary>
    public static void Render(Page page, TextWriter output)
    {
        output.WriteLine($"[{page.GetType().Name}] {page.Title}");
        foreach (var line in Describe(page, NamesOf(page), "  "))
        {
            output.WriteLine(line);
        }
    }

    public static Element Find(Page page, string name) =>
        page.FindByName(name) as Element ?? throw new InvalidOperationException($"No element named {name} on {page.GetType().Name}.");

    public static T Find<T>(Page page, string name) where T : Element =>
        Find(page, name) as T ?? throw new InvalidOperationException($"{name} is not a {typeof(T).Name}.");

    /// <summary>
    /// Taps as a finger would: only a visible, enabled button responds.
    /// </summary>
    public static void Tap(Element element)
    {
        if (element is not Button button) throw new InvalidOperationException("Only buttons can be tapped.");
        // Passing the checks sends only the click (command and Clicked). A real touch on a MAUI
        // button also raises Pressed and Released, which never fire here.
        if (!IsShown(button) || !button.IsEnabled) throw new InvalidOperationException($"The button '{button.Text}' is hidden or disabled.");
        ((IButtonController)button).SendClicked();
    }

    public static void Pick(Picker picker, string choice)
    {
        var items = picker.ItemsSource?.Cast<object>().Select(i => i.ToString() ?? string.Empty).ToList() ?? picker.Items.ToList();
        var index = int.TryParse(choice, out var number) ? number
            : items.FindIndex(i => string.Equals(i, choice, StringComparison.OrdinalIgnoreCase)) is var exact and >= 0 ? exact
            : items.FindIndex(i => i.StartsWith(choice, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index >= items.Count) throw new InvalidOperationException($"No choice '{choice}' in {string.Join(", ", items)}.");
        picker.SelectedIndex = index;
    }

    /// <summary>
    /// Taps a button, by name or text, inside the row at index.
    /// </summary>
    public static void TapInRow(ItemsView list, int index, string button)
    {
        var items = list.ItemsSource?.Cast<object>().ToList() ?? [];
        if (index < 0 || index >= items.Count) throw new InvalidOperationException($"The list has {items.Count} row(s).");
        // The row is a fresh view built from the template and bound to the item, not a row the
        // list shows. It has no parent, so Tap's visibility check sees only the row's own
        // elements.
        var row = CreateRow(list, items[index]);
        var target = row.FindByName(button) as Button
            ?? Descendants(row).OfType<Button>().FirstOrDefault(b => string.Equals(b.Text, button, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"No button {button} in row {index}.");
        Tap(target);
    }

    private static IEnumerable<string> Describe(Element element, IDictionary names, string indent)
    {
        if (element is VisualElement { IsVisible: false }) yield break;
        var name = names.Contains(element) ? " " + names[element] : string.Empty;
        switch (element)
        {
            case Label label when !string.IsNullOrWhiteSpace(label.Text):
                yield return $"{indent}label{name}: {label.Text}";
                yield break;
            case Button button:
                yield return $"{indent}button{name}: {button.Text}{(button.IsEnabled ? string.Empty : " (disabled)")}";
                yield break;
            case Entry entry:
                yield return $"{indent}entry{name}: {entry.Text}{(string.IsNullOrEmpty(entry.Text) ? $"({entry.Placeholder})" : string.Empty)}";
                yield break;
            case Picker picker:
                yield return $"{indent}picker{name}: {(picker.SelectedItem ?? "(none)")}";
                yield break;
            case Switch toggle:
                yield return $"{indent}switch{name}: {(toggle.IsToggled ? "on" : "off")}";
                yield break;
            case ActivityIndicator { IsRunning: true }:
                yield return $"{indent}busy{name}";
                yield break;
            case ItemsView list:
                var items = list.ItemsSource?.Cast<object>().ToList() ?? [];
                yield return $"{indent}list{name}: {items.Count} row(s)";
                for (var i = 0; i < items.Count; i++)
                {
                    var row = CreateRow(list, items[i]);
                    var rowNames = NamesOf(row);
                    yield return $"{indent}  [{i}] " + string.Join(" | ", Describe(row, rowNames, string.Empty));
                }

                yield break;
        }

        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
        {
            foreach (var line in Describe(child, names, indent)) yield return line;
        }
    }

    private static View CreateRow(ItemsView list, object item)
    {
        var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
        var row = template?.CreateContent() as View ?? new Label { Text = item.ToString() };
        row.BindingContext = item;
        return row;
    }

    private static IDictionary NamesOf(Element root) =>
        NameScope.GetNameScope(root) is NameScope scope ? (IDictionary)NamesByElement.GetValue(scope)! : new Hashtable();

    private static bool IsShown(Element element)
    {
        for (var e = element; e is not null; e = e.Parent)
        {
            if (e is VisualElement { IsVisible: false }) return false;
        }

        return true;
    }

    private static IEnumerable<Element> Descendants(Element root) =>
        ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>().SelectMany(c => Descendants(c).Prepend(c));
}
