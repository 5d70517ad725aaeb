// Stand-in for Xamarin.Forms (no registry here serves it): the views, layouts and cells the pages use, each shown by the text host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class VisualElement : Element
    {
        public static readonly BindableProperty BackgroundColorProperty = new BindableProperty(nameof(BackgroundColor));
        public static readonly BindableProperty OpacityProperty = new BindableProperty(nameof(Opacity));

        Style style;
        internal VisualStateGroupList StateGroups;

        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public double Opacity { get; set; } = 1;
        public Color BackgroundColor { get; set; }
        public Brush Background { get; set; }
        public double HeightRequest { get; set; } = -1;
        public double WidthRequest { get; set; } = -1;
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public Style Style
        {
            get => style;
            set
            {
                if (style == value)
                    return;
                style = value;
                // A new style only assigns its setters, so values from a previous style stay;
                // Xamarin.Forms unapplies the old style first. A null style assigns nothing.
                foreach (var setter in value?.Setters ?? Enumerable.Empty<Setter>())
                    Assign(setter.Property.PropertyName, setter.Value);
            }
        }
    }

    public class View : VisualElement
    {
        public LayoutOptions HorizontalOptions { get; set; }
        public LayoutOptions VerticalOptions { get; set; }
        public Thickness Margin { get; set; }
    }

    [ContentProperty(nameof(Children))]
    public class Layout : View
    {
        public Layout()
        {
            Children = new ElementCollection<View>(this);
        }

        public Thickness Padding { get; set; }
        public ElementCollection<View> Children { get; }
        internal override IEnumerable<Element> Kids => Children;
    }

    public class StackLayout : Layout
    {
        public StackOrientation Orientation { get; set; }
        public double Spacing { get; set; } = 6;
    }

    public class Grid : Layout
    {
        public RowDefinitionCollection RowDefinitions { get; set; }
        public ColumnDefinitionCollection ColumnDefinitions { get; set; }
        public double RowSpacing { get; set; } = 6;
        public double ColumnSpacing { get; set; } = 6;
    }

    [ContentProperty(nameof(Content))]
    public class ScrollView : View
    {
        View content;

        public View Content { get => content; set => Adopt(content = value); }
        internal override IEnumerable<Element> Kids => One(content);
    }

    [ContentProperty(nameof(Content))]
    public class Frame : View
    {
        public static readonly BindableProperty BorderColorProperty = new BindableProperty(nameof(BorderColor));

        View content;

        public View Content { get => content; set => Adopt(content = value); }
        public Thickness Padding { get; set; }
        public float CornerRadius { get; set; }
        public bool HasShadow { get; set; }
        public Color BorderColor { get; set; }
        internal override IEnumerable<Element> Kids => One(content);
    }

    public class ContentPresenter : View
    {
    }

    public class Label : View
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public double FontSize { get; set; } = 14;
        public TextAlignment HorizontalTextAlignment { get; set; }
        protected internal override string Show() => $"\"{Text}\" {TextColor.ToHex()} size {FontSize:0}";
    }

    public class Button : View
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public ICommand Command { get; set; }
        public event EventHandler Clicked;
        internal override string Caption => Text;
        protected internal override string Show() => $"[{Text}] {TextColor.ToHex()}";

        /// <summary>
        /// Clicked is raised, then Command runs with a null parameter. Neither IsEnabled nor
        /// CanExecute is checked, whereas a disabled Xamarin.Forms button ignores taps.
        /// </summary>
        internal override void Tap()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
            Command?.Execute(null);
        }
    }

    public class ImageButton : View
    {
        static readonly Dictionary<string, string> glyphs = new Dictionary<string, string> { ["\uf005"] = "star", ["\uf013"] = "gear", ["\uf658"] = "mail" };

        public ImageSource Source { get; set; }
        public event EventHandler Clicked;
        internal override string Caption => Source is FontImageSource font && glyphs.TryGetValue(font.Glyph, out var name) ? name : null;
        protected internal override string Show() => $"[{Caption}]";
        internal override void Tap() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class Entry : View
    {
        public string Text { get; set; }
        protected internal override string Show() => $"entry \"{Text}\"";
        protected internal override void Input(string value) => Text = value;
    }

    public class Switch : View
    {
        bool isToggled;

        public Color OnColor { get; set; }
        public event EventHandler<ToggledEventArgs> Toggled;

        public bool IsToggled
        {
            get => isToggled;
            set
            {
                if (isToggled == value)
                    return;
                isToggled = value;
                Toggled?.Invoke(this, new ToggledEventArgs(value));
            }
        }

        protected internal override string Show() => IsToggled ? "switch on" : "switch off";
        protected internal override void Input(string value) => IsToggled = value == "on";
    }

    public class Slider : View
    {
        double value;

        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1;
        public Color ThumbColor { get; set; }
        public Color MinimumTrackColor { get; set; }
        public Color MaximumTrackColor { get; set; }
        public event EventHandler<ValueChangedEventArgs> ValueChanged;

        public double Value
        {
            get => value;
            set
            {
                var old = this.value;
                // Value is clamped only when it is set; changing Minimum or Maximum later leaves
                // it as is, unlike Xamarin.Forms, which re-clamps it.
                this.value = Math.Max(Minimum, Math.Min(Maximum, value));
                if (old != this.value)
                    ValueChanged?.Invoke(this, new ValueChangedEventArgs(this.value));
            }
        }

        protected internal override string Show() => $"slider {Value:0.00}";
        protected internal override void Input(string value) => Value = double.Parse(value, CultureInfo.InvariantCulture);
    }

    public class Picker : View
    {
        int selectedIndex = -1;

        public string Title { get; set; }
        public Color TextColor { get; set; }
        public Color TitleColor { get; set; }
        public IList<string> Items { get; } = new List<string>();
        public event EventHandler SelectedIndexChanged;

        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (selectedIndex == value)
                    return;
                // There is no range check here, so an index past the items is stored and Show then
                // throws; Xamarin.Forms clamps it to between -1 and the last item.
                selectedIndex = value;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected internal override string Show() => $"{Title}: {(SelectedIndex < 0 ? "" : Items[SelectedIndex])} ({string.Join(" | ", Items)})";
        protected internal override void Input(string value) => SelectedIndex = int.Parse(value);
    }

    public class RadioButton : View
    {
        bool isChecked;
        ControlTemplate controlTemplate;
        VisualElement templateRoot;

        public object Content { get; set; }
        public object Value { get; set; }
        public string GroupName { get; set; }
        public event EventHandler<CheckedChangedEventArgs> CheckedChanged;

        public ControlTemplate ControlTemplate
        {
            get => controlTemplate;
            set
            {
                controlTemplate = value;
                templateRoot = (VisualElement)value.CreateContent();
                VisualStateManager.GoToState(templateRoot, IsChecked ? "Checked" : "Unchecked");
            }
        }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                if (templateRoot != null)
                    VisualStateManager.GoToState(templateRoot, value ? "Checked" : "Unchecked");
                if (value)
                {
                    // Unchecking reaches every other radio button with an equal GroupName found
                    // through Kids under the nearest Page or the topmost parent. As a result,
                    // buttons with no group name all act as one group, and cells shown by a
                    // ListView are not reached. Xamarin.Forms groups unnamed buttons by their
                    // parent instead.
                    var root = (Element)this;
                    while (!(root is Page) && root.Parent != null)
                        root = root.Parent;
                    foreach (var other in Descendants(root).OfType<RadioButton>().Where(r => r != this && r.GroupName == GroupName))
                        other.IsChecked = false;
                }
                CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(value));
            }
        }

        static IEnumerable<Element> Descendants(Element element) => element.Kids.SelectMany(kid => One(kid).Concat(Descendants(kid)));

        internal override string Caption => Content?.ToString();
        protected internal override string Show() => $"({(IsChecked ? "x" : " ")}) {Content}";
        internal override void Tap() => IsChecked = true;
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get; set; }
        public Color Color { get; set; }
        protected internal override string Show() => IsRunning ? "(busy...)" : null;
    }

    public class ListView : View
    {
        readonly Dictionary<object, Element> cells = new Dictionary<object, Element>();
        object selectedItem;

        public IEnumerable ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public bool HasUnevenRows { get; set; }
        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;

        public object SelectedItem
        {
            get => selectedItem;
            set
            {
                if (selectedItem == value)
                    return;
                selectedItem = value;
                ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(value));
            }
        }

        List<object> Items => ItemsSource?.Cast<object>().ToList() ?? new List<object>();

        internal override IEnumerable<Element> Shown => Items.Select(item =>
        {
            // One cell per item is made from ItemTemplate on first showing and kept for the
            // ListView's life, keyed by the item. Equal items therefore share a cell, and removed
            // items keep theirs; Xamarin.Forms creates and recycles cells instead.
            if (!cells.TryGetValue(item, out var cell))
            {
                cells[item] = cell = (Element)ItemTemplate.CreateContent();
                cell.BindingContext = item;
                cell.Parent = this;
            }
            return cell;
        });

        protected internal override string Show() => "list";
        internal void Select(int index) => SelectedItem = Items[index];
    }

    [ContentProperty(nameof(Root))]
    public class TableView : View
    {
        TableRoot root;

        public TableRoot Root { get => root; set => Adopt(root = value); }
        public TableIntent Intent { get; set; }
        public bool HasUnevenRows { get; set; }
        internal override IEnumerable<Element> Kids => One(root);
    }

    [ContentProperty(nameof(Sections))]
    public class TableRoot : Element
    {
        public TableRoot()
        {
            Sections = new ElementCollection<TableSection>(this);
        }

        public ElementCollection<TableSection> Sections { get; }
        internal override IEnumerable<Element> Kids => Sections;
    }

    [ContentProperty(nameof(Cells))]
    public class TableSection : Element
    {
        public TableSection()
        {
            Cells = new ElementCollection<Cell>(this);
        }

        public string Title { get; set; }
        public ElementCollection<Cell> Cells { get; }
        public bool Contains(Cell cell) => Cells.Contains(cell);
        public bool Remove(Cell cell) => Cells.Remove(cell);
        internal override IEnumerable<Element> Kids => Cells;
        protected internal override string Show() => $"-- {Title} --";
    }

    public class Cell : Element
    {
        public bool IsEnabled { get; set; } = true;
        public event EventHandler Tapped;
        /// <summary>
        /// Tapping here ignores IsEnabled, whereas a disabled Xamarin.Forms cell does not respond.
        /// </summary>
        internal override void Tap() => Tapped?.Invoke(this, EventArgs.Empty);
    }

    public class TextCell : Cell
    {
        public string Text { get; set; }
        public string Detail { get; set; }
        public Color TextColor { get; set; }
        public object CommandParameter { get; set; }
        internal override string Caption => Text;
        protected internal override string Show() => $"{Text} {Detail} {TextColor.ToHex()}";
    }

    public class EntryCell : Cell
    {
        public string Label { get; set; }
        public string Text { get; set; }
        public Color LabelColor { get; set; }
        protected internal override string Show() => $"{Label} entry \"{Text}\"";
        protected internal override void Input(string value) => Text = value;
    }

    public class SwitchCell : Cell
    {
        public string Text { get; set; }
        public bool On { get; set; }
        public Color OnColor { get; set; }
        internal override string Caption => Text;
        protected internal override string Show() => $"{Text} switch {(On ? "on" : "off")}";
        /// <summary>
        /// Typing sets On without raising anything, because this class has no OnChanged event,
        /// unlike Xamarin.Forms' SwitchCell.
        /// </summary>
        protected internal override void Input(string value) => On = value == "on";
    }

    [ContentProperty(nameof(View))]
    public class ViewCell : Cell
    {
        View view;

        public View View { get => view; set => Adopt(view = value); }
        internal override IEnumerable<Element> Kids => One(view);
    }
}

namespace Xamarin.Forms.Shapes
{
    public class Ellipse : View
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }
}
