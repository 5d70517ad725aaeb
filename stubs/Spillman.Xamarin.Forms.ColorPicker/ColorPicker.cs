// Stand-in for Spillman.Xamarin.Forms.ColorPicker (no registry here serves it): a picker whose colour is typed on the text host.
using System.ComponentModel;
using Xamarin.Forms;

namespace Spillman.Xamarin.Forms.ColorPicker
{
    public class ColorPickerViewModel : INotifyPropertyChanged
    {
        Color color;

        public event PropertyChangedEventHandler PropertyChanged;

        public Color Color
        {
            get => color;
            set
            {
                color = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Color)));
            }
        }
    }

    public class ColorPickerView : View
    {
        ColorPickerViewModel Model => (ColorPickerViewModel)BindingContext;

        protected override string Show() => $"colour picker {Model.Color.ToHex()}";

        protected override void Input(string value) => Model.Color = Color.FromHex(value);
    }
}
