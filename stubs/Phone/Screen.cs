// The stand-in phone's screen on the console: the shown page as text (its title, texts and inputs)
// with a numbered list of what can be tapped, then the popup on top. Lists are realised from their
// ItemTemplate with the item as BindingContext, as a renderer would. Build it on the main thread.
using System.Collections;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace FormatConvert.Phone
{
    public class Screen
    {
        public class Item
        {
            public int Number { get; set; }
            public string Label { get; set; }
            public Element Element { get; set; }
            /// <summary>What a tap does (on an input: clears it).</summary>
            public Action Tap { get; set; }
            /// <summary>What typing does; null when it takes no text.</summary>
            public Action<string> Type { get; set; }
        }

        readonly List<string> lines = new List<string>();
        readonly List<Item> items = new List<Item>();
        int depth;

        public IReadOnlyList<string> Lines => lines;
        public IReadOnlyList<Item> Items => items;
        public string Text => string.Join("\n", lines);

        public static Screen Of(Page page)
        {
            var screen = new Screen();
            if (page != null)
                screen.Page(page);
            var shell = Phone.Shell;
            if (IsShellPage(page) && Shell.GetTabBarIsVisible(page))
            {
                var tabs = shell.CurrentItem.Items.Select(section => section.Title + (section == shell.CurrentItem.CurrentItem ? " *" : "")).ToList();
                for (int i = 0; i < tabs.Count; i++)
                {
                    var section = shell.CurrentItem.Items[i];
                    screen.Add("tab " + tabs[i], section, () => shell.CurrentItem.CurrentItem = section);
                }
            }
            foreach (var popup in PopupNavigation.Instance.PopupStack)
            {
                screen.lines.Add("-- popup --");
                screen.Walk(popup.Content, true);
            }
            return screen;
        }

        public static Screen Current() => Of(Phone.CurrentPage);

        static bool IsShellPage(Page page) => Phone.Shell is Shell shell && page == shell.CurrentPage && shell.Navigation.ModalStack.Count == 0;

        static bool IsSectionRoot(Page page) => IsShellPage(page) && Phone.Shell.CurrentItem.CurrentItem.Navigation.NavigationStack.Count <= 1;

        /// <summary>The tappable or input whose label is the text, or holds it.</summary>
        public Item Find(string text) =>
            items.FirstOrDefault(i => i.Label == text) ?? items.FirstOrDefault(i => i.Label.Contains(text));

        void Line(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                lines.Add(new string(' ', 2 * depth) + text.Trim());
        }

        void Add(string label, Element element, Action tap, Action<string> type = null)
        {
            if (string.IsNullOrWhiteSpace(label))
                label = "(" + element.GetType().Name + ")";
            var item = new Item { Number = items.Count + 1, Label = label.Trim(), Element = element, Tap = tap, Type = type };
            items.Add(item);
            Line($"[{item.Number}] {item.Label}");
        }

        void Page(Page page)
        {
            string title = string.IsNullOrEmpty(page.Title) && IsSectionRoot(page) ? Phone.Shell.CurrentItem.CurrentItem.Title : page.Title;
            if (Shell.GetTitleView(page) is View titleView)
                title = string.Join(" ", Texts(titleView));
            lines.Add("== " + title + " ==");
            foreach (var tool in page.ToolbarItems)
                Add("toolbar " + (tool.Text ?? Name(tool.IconImageSource)), tool, () => ((IMenuItemController)tool).Activate());
            if (page is ContentPage content)
                Walk(content.Content, true);
        }

        static string Name(ImageSource source) =>
            source is FileImageSource file ? Path.GetFileName(file.File) : source is UriImageSource uri ? uri.Uri?.ToString() : "";

        /// <summary>The texts inside a view, for the label of what holds them.</summary>
        static IEnumerable<string> Texts(Element element)
        {
            if (element is VisualElement ve && !ve.IsVisible)
                yield break;
            if (element is Label label && !string.IsNullOrWhiteSpace(label.Text ?? label.FormattedText?.ToString()))
                yield return (label.Text ?? label.FormattedText.ToString()).Trim();
            else if (element is Image image && !string.IsNullOrEmpty(Name(image.Source)))
                yield return Name(image.Source);
            foreach (var child in Children(element))
                foreach (var text in Texts(child))
                    yield return text;
        }

        static IEnumerable<Element> Children(Element element)
        {
            switch (element)
            {
                case Layout<View> layout: return layout.Children;
                case ContentView view: return new[] { view.Content };
                case ScrollView scroll: return new[] { scroll.Content };
                default: return Array.Empty<Element>();
            }
        }

        void Walk(Element element, bool showTexts)
        {
            if (element == null || element is VisualElement ve && !ve.IsVisible)
                return;
            if (element is View view)
            {
                var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tap != null)
                {
                    var drag = view.GestureRecognizers.OfType<DragGestureRecognizer>().FirstOrDefault();
                    var drop = view.GestureRecognizers.OfType<DropGestureRecognizer>().FirstOrDefault();
                    Add(string.Join(" ", Texts(view)) + (drag != null ? " (draggable)" : ""), view, () => tap.SendTapped(view),
                        drag == null || drop == null ? null : target => Drag(drag, target));
                    depth++;
                    foreach (var child in Children(element))
                        Walk(child, false);
                    depth--;
                    return;
                }
            }
            switch (element)
            {
                case Label label:
                    if (showTexts)
                        Line(label.Text ?? label.FormattedText?.ToString());
                    return;
                case Button button:
                    Add("button " + (button.Text ?? ""), button, () => ((IButtonController)button).SendClicked());
                    return;
                case ImageButton imageButton:
                    Add("button " + Name(imageButton.Source), imageButton, () => ((IButtonController)imageButton).SendClicked());
                    return;
                case RadioButton radio:
                    Add((radio.IsChecked ? "(x) " : "( ) ") + radio.Content, radio, () => radio.IsChecked = true);
                    return;
                case SearchBar search:
                    Add($"search \"{search.Text}\" ({search.Placeholder})", search, () => search.Text = "",
                        text => { search.Text = text; ((ISearchBarController)search).OnSearchButtonPressed(); });
                    return;
                case Entry entry:
                    Add($"entry \"{entry.Text}\" ({entry.Placeholder})", entry, () => entry.Text = "",
                        text => { entry.Text = text; entry.SendCompleted(); });
                    return;
                case Editor editor:
                    Add($"editor \"{editor.Text}\" ({editor.Placeholder})", editor, () => editor.Text = "", text => editor.Text = text);
                    return;
                case ListView list:
                    WalkList(list, showTexts);
                    return;
                case ItemsView items:
                    // Groups are not opened here, and no EmptyView is shown for an empty source:
                    // every entry of ItemsSource goes through ItemTemplate. On a device, a grouped
                    // CollectionView shows its group headers and the items inside each group.
                    foreach (var item in items.ItemsSource ?? Array.Empty<object>())
                        Walk(Realise(items.ItemTemplate, item, items), showTexts);
                    return;
            }
            foreach (var child in Children(element))
                Walk(child, showTexts);
        }

        void WalkList(ListView list, bool showTexts)
        {
            var controller = (IListViewController)list;
            if (list.IsPullToRefreshEnabled)
                Add("pull to refresh" + (list.IsRefreshing ? " (refreshing)" : ""), list, () => controller.SendRefreshing());
            Walk(controller.HeaderElement, showTexts);
            foreach (var entry in list.ItemsSource ?? Array.Empty<object>())
            {
                foreach (var item in list.IsGroupingEnabled ? (IEnumerable)entry : new[] { entry })
                    Walk(Realise(list.ItemTemplate, item, list), showTexts);
            }
            Walk(controller.FooterElement, showTexts);
        }

        static View Realise(DataTemplate template, object item, Element parent)
        {
            if (template is DataTemplateSelector selector)
                template = selector.SelectTemplate(item, parent);
            object content = template?.CreateContent();
            if (content is ViewCell cell)
            {
                cell.BindingContext = item;
                cell.Parent = parent;
                return cell.View;
            }
            if (content is View view)
            {
                view.BindingContext = item;
                view.Parent = parent;
                return view;
            }
            return new Label { Text = item?.ToString() };
        }

        /// <summary>Drags this item onto the item with the given number.</summary>
        void Drag(DragGestureRecognizer drag, string target)
        {
            var onto = items.FirstOrDefault(i => i.Number.ToString() == target.Trim())?.Element as View;
            var drop = onto?.GestureRecognizers.OfType<DropGestureRecognizer>().FirstOrDefault()
                ?? throw new ArgumentException("nothing to drop onto at " + target);
            // Only the two commands run here. No DragStarting, DragOver or Drop event is raised
            // and no DataPackage is passed, unlike Xamarin.Forms on a device.
            drag.DragStartingCommand?.Execute(drag.DragStartingCommandParameter);
            drop.DropCommand?.Execute(drop.DropCommandParameter);
        }
    }
}
