/*
 * Builds in code the visual tree for a radio-button control template, plus a resource lookup it
 * uses for themed colours. LoadRadioButtonTemplate places three stacked ellipses and a
 * ContentPresenter in grids inside a rounded Frame. It registers the ellipses by name on the frame
 * and attaches Checked and Unchecked visual states that swap their opacities and the frame's
 * border colour. FindStaticResource supplies the light and dark theme colours.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace MyCadence.Views.SettingsPages
{
    public partial class NewSettingsPage : ContentPage
    {
        private object LoadRadioButtonTemplate()
        {
            var accentColor = Color.FromHex("#df6e57");

            // Outline for the unchecked look; it matches FillCheck in size and differs only in
            // stroke, so the state setters switch between the two through opacity.
            var fillUncheck = new Ellipse
            {
                StyleId = "FillUncheck",
                Fill = Brush.White,
                HeightRequest = 18,
                WidthRequest = 18,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Stroke = new SolidColorBrush(Color.FromHex("#2E2545")),
                StrokeThickness = 2
            };

            var fillCheck = new Ellipse
            {
                StyleId = "FillCheck",
                Fill = Brush.White,
                HeightRequest = 18,
                WidthRequest = 18,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Stroke = new SolidColorBrush(accentColor),
                StrokeThickness = 2
            };

            // Inner dot, 10 units across with no stroke, centred inside the 18-unit rings.
            var check = new Ellipse
            {
                StyleId = "Check",
                BackgroundColor = Color.Transparent,
                Fill = new SolidColorBrush(accentColor),
                HeightRequest = 10,
                WidthRequest = 10,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Stroke = new SolidColorBrush(accentColor),
                StrokeThickness = 0
            };

            var markGrid = new Grid
            {
                HeightRequest = 20,
                WidthRequest = 20,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start
            };
            // With no rows or columns all three children share one cell, so later additions draw
            // on top: the dot over the checked ring over the unchecked ring.
            markGrid.Children.Add(fillUncheck);
            markGrid.Children.Add(fillCheck);
            markGrid.Children.Add(check);

            var contentGrid = new Grid
            {
                Margin = new Thickness(4),
                WidthRequest = 80
            };
            contentGrid.Children.Add(markGrid);
            // The ContentPresenter shares the cell with markGrid, whose End/Start options keep the
            // mark in the top-right corner.
            contentGrid.Children.Add(new ContentPresenter());

            var frame = new Frame
            {
                Padding = new Thickness(0),
                CornerRadius = 8,
                HasShadow = Device.RuntimePlatform == Device.Android,
                HeightRequest = 80,
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Content = contentGrid
            };

            // Setters with a TargetName find their targets through the template root's name scope,
            // so each ellipse is registered on the frame under the exact name the setters below
            // use.
            INameScope nameScope = new NameScope();
            NameScope.SetNameScope(frame, nameScope);
            nameScope.RegisterName("FillUncheck", fillUncheck);
            nameScope.RegisterName("FillCheck", fillCheck);
            nameScope.RegisterName("Check", check);

            // If a key is found in neither dictionary, FindStaticResource yields null and that
            // null becomes the value for that theme.
            frame.SetOnAppTheme<object>(VisualElement.BackgroundColorProperty,
                FindStaticResource("LightRadioButtonColor"),
                FindStaticResource("DarkRadioButtonColor"));
            frame.SetOnAppTheme<object>(Frame.BorderColorProperty,
                FindStaticResource("LightRadioButtonColor"),
                FindStaticResource("DarkRadioButtonColor"));

            // Checked shows the dot and the accent ring (opacity 1) and hides the plain ring
            // (opacity 0); Unchecked reverses this. Setters without a TargetName apply to the
            // frame itself.
            var checkedState = new VisualState { Name = "Checked" };
            checkedState.Setters.Add(new Setter { Property = Frame.BorderColorProperty, Value = accentColor });
            checkedState.Setters.Add(new Setter { TargetName = "Check", Property = VisualElement.OpacityProperty, Value = 1d });
            checkedState.Setters.Add(new Setter { TargetName = "FillCheck", Property = VisualElement.OpacityProperty, Value = 1d });
            checkedState.Setters.Add(new Setter { TargetName = "FillUncheck", Property = VisualElement.OpacityProperty, Value = 0d });

            var uncheckedState = new VisualState { Name = "Unchecked" };
            uncheckedState.Setters.Add(new Setter { Property = Frame.BorderColorProperty, Value = Color.FromHex("#F3F2F1") });
            uncheckedState.Setters.Add(new Setter { TargetName = "Check", Property = VisualElement.OpacityProperty, Value = 0d });
            uncheckedState.Setters.Add(new Setter { TargetName = "FillCheck", Property = VisualElement.OpacityProperty, Value = 0d });
            uncheckedState.Setters.Add(new Setter { TargetName = "FillUncheck", Property = VisualElement.OpacityProperty, Value = 1d });

            var checkedStates = new VisualStateGroup { Name = "CheckedStates" };
            checkedStates.States.Add(checkedState);
            checkedStates.States.Add(uncheckedState);

            var stateGroups = new VisualStateGroupList();
            stateGroups.Add(checkedStates);
            // The group and state names must match the ones the radio button switches between when
            // its checked value changes.
            VisualStateManager.SetVisualStateGroups(frame, stateGroups);

            return frame;
        }

        /// <summary>
        /// Page resources take precedence over application resources for the same key; null means
        /// neither dictionary exists or holds the key.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
