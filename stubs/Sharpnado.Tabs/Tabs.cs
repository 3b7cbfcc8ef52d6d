// Stand-in for the Sharpnado.Tabs package, which the registry does not serve: a tab bar whose
// tabs are views with a tap each. Tapping a tab sets SelectedIndex, which raises
// SelectedTabIndexChanged. Written from the calls and XAML in src/ alone; it draws nothing of its own.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace Sharpnado.Tabs
{
    public static class Initializer
    {
        /// <summary>
        /// Empty here, so both flags are ignored and no logging is turned on, whereas Sharpnado's
        /// Initializer sets up its internal logger from them.
        /// </summary>
        public static void Initialize(bool loggerEnable, bool debugLogEnable)
        {
        }
    }

    public enum TabType
    {
        Fixed,
        Scrollable,
    }

    /// <summary>One tab: its label, shown as the tab's content.</summary>
    public abstract class TabItem : ContentView
    {
        public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(TabItem), string.Empty);
        public static readonly BindableProperty LabelSizeProperty = BindableProperty.Create(nameof(LabelSize), typeof(double), typeof(TabItem), 14d);
        public static readonly BindableProperty SelectedLabelColorProperty = BindableProperty.Create(nameof(SelectedLabelColor), typeof(Color), typeof(TabItem), Color.Default);
        public static readonly BindableProperty UnselectedLabelColorProperty = BindableProperty.Create(nameof(UnselectedLabelColor), typeof(Color), typeof(TabItem), Color.Default);
        public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(TabItem), false);

        /// <summary>
        /// Only Label and LabelSize reach the label here. SelectedLabelColor and
        /// UnselectedLabelColor are stored but never applied when IsSelected changes, whereas
        /// Sharpnado's tab items recolor their text on selection.
        /// </summary>
        protected TabItem()
        {
            var label = new Label();
            label.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding(nameof(Label), source: this));
            label.SetBinding(Xamarin.Forms.Label.FontSizeProperty, new Binding(nameof(LabelSize), source: this));
            Content = label;
        }

        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public double LabelSize { get => (double)GetValue(LabelSizeProperty); set => SetValue(LabelSizeProperty, value); }
        public Color SelectedLabelColor { get => (Color)GetValue(SelectedLabelColorProperty); set => SetValue(SelectedLabelColorProperty, value); }
        public Color UnselectedLabelColor { get => (Color)GetValue(UnselectedLabelColorProperty); set => SetValue(UnselectedLabelColorProperty, value); }
        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }
    }

    public class SegmentedTabItem : TabItem
    {
        public static readonly BindableProperty SelectedTabColorProperty = BindableProperty.Create(nameof(SelectedTabColor), typeof(Color), typeof(SegmentedTabItem), Color.Default);

        public Color SelectedTabColor { get => (Color)GetValue(SelectedTabColorProperty); set => SetValue(SelectedTabColorProperty, value); }
    }

    /// <summary>
    /// No icon is drawn here: IconImageSource and UnselectedIconColor are only stored, while
    /// Sharpnado's BottomTabItem shows its icon with the label.
    /// </summary>
    public class BottomTabItem : TabItem
    {
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(BottomTabItem));
        public static readonly BindableProperty UnselectedIconColorProperty = BindableProperty.Create(nameof(UnselectedIconColor), typeof(Color), typeof(BottomTabItem), Color.Default);

        public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
        public Color UnselectedIconColor { get => (Color)GetValue(UnselectedIconColorProperty); set => SetValue(UnselectedIconColorProperty, value); }
    }

    /// <summary>Lays the tabs out in a row; the selected one is marked IsSelected.</summary>
    public class TabHostView : StackLayout
    {
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(TabHostView), 0,
            BindingMode.TwoWay, propertyChanged: (b, o, n) => ((TabHostView)b).OnSelectedIndexChanged((int)n));
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(double), typeof(TabHostView), 0d);
        public static readonly BindableProperty IsSegmentedProperty = BindableProperty.Create(nameof(IsSegmented), typeof(bool), typeof(TabHostView), false);
        public static readonly BindableProperty SegmentedOutlineColorProperty = BindableProperty.Create(nameof(SegmentedOutlineColor), typeof(Color), typeof(TabHostView), Color.Default);
        public static readonly BindableProperty SegmentedHasSeparatorProperty = BindableProperty.Create(nameof(SegmentedHasSeparator), typeof(bool), typeof(TabHostView), false);
        /// <summary>
        /// TabType, like CornerRadius and the segmented properties, changes nothing in this stub,
        /// so the tabs always sit in a plain horizontal row. Sharpnado scrolls a Scrollable bar and
        /// draws the segmented outline and separators.
        /// </summary>
        public static readonly BindableProperty TabTypeProperty = BindableProperty.Create(nameof(TabType), typeof(TabType), typeof(TabHostView), TabType.Fixed);

        public event EventHandler<SelectedPositionChangedEventArgs> SelectedTabIndexChanged;

        public TabHostView()
        {
            Orientation = StackOrientation.Horizontal;
            Tabs.CollectionChanged += OnTabsChanged;
        }

        public ObservableCollection<TabItem> Tabs { get; } = new ObservableCollection<TabItem>();

        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
        public double CornerRadius { get => (double)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public bool IsSegmented { get => (bool)GetValue(IsSegmentedProperty); set => SetValue(IsSegmentedProperty, value); }
        public Color SegmentedOutlineColor { get => (Color)GetValue(SegmentedOutlineColorProperty); set => SetValue(SegmentedOutlineColorProperty, value); }
        public bool SegmentedHasSeparator { get => (bool)GetValue(SegmentedHasSeparatorProperty); set => SetValue(SegmentedHasSeparatorProperty, value); }
        public TabType TabType { get => (TabType)GetValue(TabTypeProperty); set => SetValue(TabTypeProperty, value); }

        void OnTabsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (TabItem tab in e.NewItems ?? new TabItem[0])
            {
                var tap = new TapGestureRecognizer();
                tap.Tapped += (s, a) => SelectedIndex = Tabs.IndexOf(tab);
                tab.GestureRecognizers.Add(tap);
                Children.Add(tab);
            }
            foreach (TabItem tab in e.OldItems ?? new TabItem[0])
                Children.Remove(tab);
            MarkSelected();
        }

        void MarkSelected()
        {
            for (int i = 0; i < Tabs.Count; i++)
                Tabs[i].IsSelected = i == SelectedIndex;
        }

        void OnSelectedIndexChanged(int index)
        {
            MarkSelected();
            SelectedTabIndexChanged?.Invoke(this, new SelectedPositionChangedEventArgs(index));
        }
    }
}
