// Stand-in for Xamarin.Forms (no registry here serves it): values, brushes, styles, visual states, templates and event arguments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public struct Color
    {
        public static readonly Color Black = new Color(0, 0, 0, 1);
        public static readonly Color White = new Color(1, 1, 1, 1);
        public static readonly Color Transparent = new Color(0, 0, 0, 0);

        public Color(double r, double g, double b, double a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }
        public double Luminosity => (Math.Max(R, Math.Max(G, B)) + Math.Min(R, Math.Min(G, B))) / 2;

        public static Color FromHex(string hex)
        {
            hex = hex.TrimStart('#');
            // A three-digit #RGB value is expanded by doubling each digit, so F0A becomes FF00AA;
            // the four-digit #ARGB form that Xamarin.Forms also accepts is not expanded here.
            if (hex.Length == 3)
                hex = string.Concat(hex.Select(c => $"{c}{c}"));
            var argb = uint.Parse(hex.Length == 6 ? "FF" + hex : hex, NumberStyles.HexNumber);
            return new Color((argb >> 16 & 255) / 255d, (argb >> 8 & 255) / 255d, (argb & 255) / 255d, (argb >> 24) / 255d);
        }

        public string ToHex() => "#" + string.Concat(new[] { A, R, G, B }.Select(c => ((int)Math.Round(c * 255)).ToString("X2")));
    }

    public struct Thickness
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize)
        {
        }

        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public struct LayoutOptions
    {
        /// <summary>
        /// Fill and EndAndExpand exist in Xamarin.Forms but are missing here, so XAML that names
        /// them fails in XamlLoader.Convert.
        /// </summary>
        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);

        public LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            Alignment = alignment;
            Expands = expands;
        }

        public LayoutAlignment Alignment { get; }
        public bool Expands { get; }
    }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }

        internal static GridLength Parse(string text)
        {
            text = text.Trim();
            if (text == "Auto")
                return new GridLength(1, GridUnitType.Auto);
            if (text.EndsWith("*"))
                return new GridLength(text == "*" ? 1 : double.Parse(text.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star);
            return new GridLength(double.Parse(text, CultureInfo.InvariantCulture), GridUnitType.Absolute);
        }
    }

    public class RowDefinitionCollection : List<GridLength>
    {
    }

    public class ColumnDefinitionCollection : List<GridLength>
    {
    }

    public enum GridUnitType { Absolute, Star, Auto }
    public enum LayoutAlignment { Start, Center, End, Fill }
    public enum OSAppTheme { Unspecified, Light, Dark }
    public enum StackOrientation { Vertical, Horizontal }
    public enum TableIntent { Menu, Settings }
    /// <summary>
    /// Xamarin.Forms also defines End, which this enum lacks.
    /// </summary>
    public enum TextAlignment { Start, Center }

    public abstract class Brush
    {
        public static Brush White => new SolidColorBrush(Color.White);
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }

    [ContentProperty(nameof(GradientStops))]
    public class LinearGradientBrush : Brush
    {
        public Point EndPoint { get; set; } = new Point(1, 1);
        public IList<GradientStop> GradientStops { get; } = new List<GradientStop>();
    }

    public class GradientStop : BindableObject
    {
        public float Offset { get; set; }
        public Color Color { get; set; }
    }

    public abstract class ImageSource : BindableObject
    {
    }

    public class FontImageSource : ImageSource
    {
        public string FontFamily { get; set; }
        public string Glyph { get; set; }
        public double Size { get; set; }
        public Color Color { get; set; }
    }

    [ContentProperty(nameof(Setters))]
    public class Style
    {
        public Type TargetType { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
    }

    public class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
        public string TargetName { get; set; }
    }

    public class VisualState
    {
        public string Name { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
    }

    public class VisualStateGroup
    {
        public string Name { get; set; }
        public IList<VisualState> States { get; } = new List<VisualState>();
    }

    public class VisualStateGroupList : List<VisualStateGroup>
    {
    }

    public static class VisualStateManager
    {
        public static void SetVisualStateGroups(VisualElement visualElement, VisualStateGroupList value) => visualElement.StateGroups = value;

        public static bool GoToState(VisualElement visualElement, string name)
        {
            var state = visualElement.StateGroups?.SelectMany(g => g.States).FirstOrDefault(s => s.Name == name);
            // Setters of the state being left are not undone here, so a property set by an earlier
            // state keeps its value; Xamarin.Forms reverts them before it applies the new state.
            foreach (var setter in state?.Setters ?? Enumerable.Empty<Setter>())
            {
                var target = setter.TargetName == null ? visualElement : visualElement.Scope.FindByName(setter.TargetName);
                ((BindableObject)target).SetValue(setter.Property, setter.Value);
            }
            return state != null;
        }
    }

    public class ElementTemplate
    {
        readonly Func<object> create;

        public ElementTemplate(Func<object> create)
        {
            this.create = create;
        }

        public object CreateContent() => create();
    }

    public class DataTemplate : ElementTemplate
    {
        public DataTemplate(Func<object> loadTemplate) : base(loadTemplate)
        {
        }
    }

    public class ControlTemplate : ElementTemplate
    {
        public ControlTemplate(Func<object> createTemplate) : base(createTemplate)
        {
        }
    }

    public class Command : ICommand
    {
        readonly Action execute;

        public Command(Action execute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// This stub drops subscribed handlers; Xamarin.Forms keeps them and raises the event from
        /// ChangeCanExecute.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => execute();
    }

    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }

    public class CheckedChangedEventArgs : EventArgs
    {
        public CheckedChangedEventArgs(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }

    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(double newValue)
        {
            NewValue = newValue;
        }

        public double NewValue { get; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem)
        {
            SelectedItem = selectedItem;
        }

        public object SelectedItem { get; }
    }

    public class AppThemeChangedEventArgs : EventArgs
    {
        public AppThemeChangedEventArgs(OSAppTheme appTheme)
        {
            RequestedTheme = appTheme;
        }

        public OSAppTheme RequestedTheme { get; }
    }
}

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly | AttributeTargets.Module)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        /// <summary>
        /// The option is discarded, so nothing is compiled at build time; Xamarin.Forms keeps it in
        /// XamlCompilationOptions, and XamlC compiles XAML marked Compile.
        /// </summary>
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
        }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message)
        {
        }
    }
}
