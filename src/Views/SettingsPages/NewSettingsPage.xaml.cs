using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MyCadence.Views.SettingsPages {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewSettingsPage : ContentPage {
    }
}
