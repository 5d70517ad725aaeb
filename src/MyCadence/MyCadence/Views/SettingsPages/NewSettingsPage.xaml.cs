/*
 * A settings page that loads stored preferences into its controls when shown, writes them back
 * when hidden, and handles buying and restoring the in-app "pro" product. The constructor builds
 * commands and sets the page as its own BindingContext, so XAML controls call its navigation,
 * theme, review and billing methods. OnAppearing either starts a purchase at once, when built with
 * buy set, or fetches the localized price on a background task that OnDisappearing can cancel.
 * PurchasePro, RestorePurchases and GetPrice check and set the page's IsBusy flag to keep billing
 * calls from overlapping, and each disconnects from the billing service in its finally block. A
 * successful purchase or restore stores Settings.IsPro and calls SetPro to unlock the pro
 * switches.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MvvmHelpers.Commands;
using Plugin.InAppBilling;
using MyCadence.Helpers;
using Plugin.StoreReview;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Logger = MyCadence.Helpers.Logger;

namespace MyCadence.Views.SettingsPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewSettingsPage : ContentPage
    {
        /// <summary>
        /// Set only by the bool constructor; OnAppearing clears it before purchasing, so the page
        /// showing again later does not start a second purchase.
        /// </summary>
        private bool autoBuy;
        /// <summary>
        /// Backing field for IsBuying; the setter raises PropertyChanged so bindings can react
        /// while a purchase or restore is in progress.
        /// </summary>
        private bool isBuying;
        /// <summary>
        /// Stays false until the first OnAppearing, so RadioButton_CheckedChanged ignores the
        /// IsChecked changes the constructor makes from the stored theme.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// One product id shared by the purchase, the restore lookup and the price query.
        /// </summary>
        private const string productId = "pro";
        /// <summary>
        /// Created for each price fetch in OnAppearing and cancelled in OnDisappearing; its token
        /// is handed only to Task.Run, so cancelling affects a fetch that has not yet started.
        /// </summary>
        private CancellationTokenSource priceCTS;
        private CancellationToken priceToken;

        public string Version => "Copyright Refractored LLC " + VersionTracking.CurrentVersion + " (" + VersionTracking.CurrentBuild + ")";

        /// <summary>
        /// Example: not pro with a stored price of "$2.99" gives "PRO MODE - $2.99"; pro, or no
        /// stored price, gives "PRO MODE". GetPrice raises the change after storing a new price.
        /// </summary>
        public string ProPrice
        {
            get
            {
                if (Settings.IsPro || string.IsNullOrWhiteSpace(Settings.ProPrice))
                    return "PRO MODE";
                return $"PRO MODE - {Settings.ProPrice}";
            }
        }

        public AsyncCommand EmailCommand { get; }
        public AsyncCommand SetupSensorCommand { get; }
        public AsyncCommand BuySensorCommand { get; }
        public AsyncCommand CustomThemeCommand { get; }
        public AsyncCommand OSSCommand { get; }
        public Command ReviewCommand { get; }
        public AsyncCommand BuyCommand { get; }
        public AsyncCommand RestoreCommand { get; }
        public AsyncCommand FontCommand { get; }

        /// <summary>
        /// Chains to the parameterless constructor first, so controls and commands exist before
        /// autoBuy is set.
        /// </summary>
        public NewSettingsPage(bool buy) : this()
        {
            autoBuy = buy;
        }

        public NewSettingsPage()
        {
            InitializeComponent();
            // All three theme radio buttons share a single ControlTemplate instance.
            RadioButtonSystem.ControlTemplate = RadioButtonLight.ControlTemplate = RadioButtonDark.ControlTemplate = new ControlTemplate(LoadRadioButtonTemplate);
            // The slider holds the timeout divided by ten: a SensorTimeout of 30 shows as 3.0, and
            // OnDisappearing multiplies it back.
            SliderUpdateInterval.Value = Settings.SensorTimeout / 10d;

            // Uses the same 0 system, 1 light, 2 dark mapping as RadioButton_CheckedChanged; any
            // other value leaves all three unchecked.
            switch (Settings.Theme)
            {
                case 0: RadioButtonSystem.IsChecked = true; break;
                case 1: RadioButtonLight.IsChecked = true; break;
                case 2: RadioButtonDark.IsChecked = true; break;
            }

            EmailCommand = new AsyncCommand(Helpers.Logger.SendEmail);
            SetupSensorCommand = new AsyncCommand(() => Navigation.PushAsync(new DiscoveryPage()));
            BuySensorCommand = new AsyncCommand(() => Navigation.PushAsync(new BuyPage()));
            CustomThemeCommand = new AsyncCommand(CustomTheme);
            OSSCommand = new AsyncCommand(() => Browser.OpenAsync("https://refractored.com/oss-my-cadence/"));
            ReviewCommand = new Command(Review);
            BuyCommand = new AsyncCommand(PurchasePro);
            RestoreCommand = new AsyncCommand(RestorePurchases);
            FontCommand = new AsyncCommand(() => Navigation.PushAsync(new FontSizePage()));

            // Binding to the page itself lets the XAML reach the commands, ProPrice, IsBuying and
            // Version.
            BindingContext = this;
        }

        public bool IsBuying
        {
            get => isBuying;
            set
            {
                isBuying = value;
                OnPropertyChanged(nameof(IsBuying));
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Set before anything else, so from here on a radio button change is saved and
            // applied.
            loaded = true;

            if (Settings.IsPro)
                SetPro();

            LabelId.Text = Settings.DeviceId;
            EntryDisplayName.Text = Settings.DeviceName;
            SwitchAverage.IsToggled = Settings.ShowAverage;
            SwitchRotations.IsToggled = Settings.ShowRotations;
            SwitchDebug.IsToggled = Settings.DebugMode;
            SwitchTime.IsToggled = Settings.ShowTime;

            // An automatic purchase returns early and skips the price fetch entirely.
            if (autoBuy && !Settings.IsPro)
            {
                autoBuy = false;
                await PurchasePro();
                return;
            }

            // GetPrice repeats these checks and also returns early when a stored price is under
            // seven days old.
            if (!Settings.IsPro && Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                priceCTS = new CancellationTokenSource();
                priceToken = priceCTS.Token;
                // Runs off the UI thread, which is why GetPrice raises its property change through
                // MainThread.
                var productTask = Task.Run(() => GetPrice(), priceToken);

                try
                {
                    // Any failure, including cancellation, is swallowed so this async void
                    // override never throws.
                    await productTask;
                }
                catch (Exception)
                {
                    // Do nothing
                }
                finally
                {
                    priceCTS?.Dispose();
                }
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Runs on every disappearance, including pushing a child page such as DiscoveryPage,
            // so edits are stored before leaving.
            Settings.DeviceName = EntryDisplayName.Text;
            Settings.ShowAverage = SwitchAverage.IsToggled;
            Settings.DebugMode = SwitchDebug.IsToggled;
            Settings.ShowRotations = SwitchRotations.IsToggled;
            Settings.ShowTime = SwitchTime.IsToggled;
            Logger.Init();

            // Converts the slider back to the timeout: 3.0 becomes 30, and the cast truncates, so
            // 2.57 becomes 25.
            Settings.SensorTimeout = (int) (SliderUpdateInterval.Value * 10);
            CadenceMeasurement.Reset();
            try
            {
                // The catch also covers a source that OnAppearing's finally has already disposed.
                if ((priceCTS != null) && priceToken.CanBeCanceled)
                    priceCTS?.Cancel();
            }
            catch
            {
                // do nothing
            }
        }

        /// <summary>
        /// Changes only the UI; callers must set Settings.IsPro themselves so the change persists.
        /// </summary>
        private void SetPro()
        {
            LabelPro.Text = "Pro mode is enabled! Thank you for the support and enjoy the following features:";
            ButtonRestore.IsVisible = false;
            ButtonPurchasePro.IsVisible = false;
            SwitchAverage.IsEnabled = true;
            SwitchRotations.IsEnabled = true;
            SwitchTime.IsEnabled = true;
        }

        /// <summary>
        /// Non-pro users get an upgrade alert instead of the themes page.
        /// </summary>
        private Task CustomTheme()
        {
            if (Settings.IsPro)
                return Navigation.PushAsync(new ThemesPage());
            return DisplayAlert("Upgrade to pro", "Upgrade to unlock full theme support.", "OK");
        }

        private void Review()
        {
            if (DeviceInfo.Platform == DevicePlatform.Android)
                CrossStoreReview.Current.OpenStoreReviewPage("YOUR_ANDROID_APP_ID");
            else
                CrossStoreReview.Current.OpenStoreReviewPage("YOUR_IOS_APP_ID");
        }

        /// <summary>
        /// Shared by all three radio buttons; the unchecked button's event is skipped, and an
        /// unexpected value leaves Settings.Theme unchanged but still reapplies the theme.
        /// </summary>
        private void RadioButton_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (!loaded)
                return;
            if (!e.Value)
                return;
            if (!(sender is RadioButton button))
                return;

            var selected = button.Value as string;
            if (string.IsNullOrWhiteSpace(selected))
                return;
            switch (selected)
            {
                case "System":
                    Settings.Theme = 0;
                    break;
                case "Light":
                    Settings.Theme = 1;
                    break;
                case "Dark":
                    Settings.Theme = 2;
                    break;
            }

            TheTheme.SetTheme();
        }

        /// <summary>
        /// Shows the slider value times ten, truncated: 4.56 reads "45 seconds".
        /// </summary>
        private void SliderUpdateInterval_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            var newValue = e.NewValue * 10;
            LabelUpdateInterval.Text = $"{(int)newValue} seconds";
        }

        /// <summary>
        /// Returns at once if another billing call holds IsBusy; every exit, including early
        /// returns, reaches the finally that disconnects and restores the buttons.
        /// </summary>
        private async Task PurchasePro()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    await DisplayAlert("No internet", "Please check internet connection and try purchase again.",
                        "OK");
                    return;
                }

                var connected = await CrossInAppBilling.Current.ConnectAsync(true);
                if (!connected)
                {
                    //we are offline or can't connect, don't try to purchase
                    await DisplayAlert("Unable to Connect",
                        "Unable to connect to the app store, check your internet connectivity and try again.", "OK");
                    return;
                }

                // Both billing buttons are disabled for the whole store flow and re-enabled only
                // in finally.
                IsBuying = true;
                ButtonPurchasePro.IsEnabled = false;
                ButtonRestore.IsEnabled = false;
                var purchase = await CrossInAppBilling.Current.PurchaseAsync(productId, ItemType.InAppPurchase);

                //Check purchase
                if (purchase == null)
                    //did not purchase
                    return;
                // A null result returns silently; only the Purchased state unlocks pro, and any
                // other state is turned into a GeneralError handled by the catch below, which
                // shows the generic message.
                if (purchase.State == PurchaseState.Purchased)
                {
                    Settings.IsPro = true;
                    SetPro();
                    try
                    {
                        // Acknowledgement is sent only on Android, and its failure is ignored
                        // because pro is already stored.
                        if (DeviceInfo.Platform == DevicePlatform.Android)
                            await CrossInAppBilling.Current.AcknowledgePurchaseAsync(purchase.PurchaseToken);
                    }
                    catch (Exception)
                    {
                        //Ignore for now, this can be thrown when the
                        //item is already acknowledged.
                    }

                    return;
                }

                throw new InAppBillingPurchaseException(PurchaseError.GeneralError);
            }
            catch (InAppBillingPurchaseException ex)
            {
                // UserCancelled leaves the message empty, so a cancelled purchase shows no alert
                // and logs nothing.
                var message = string.Empty;

                switch (ex.PurchaseError)
                {
                    case PurchaseError.AppStoreUnavailable:
                        message = "Currently the app store seems to be unavailble. Try again later.";
                        break;
                    case PurchaseError.BillingUnavailable:
                        message = "Billing seems to be unavailable, please try again later.";
                        break;
                    case PurchaseError.PaymentInvalid:
                        message = "Payment seems to be invalid, please try again.";
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        message = "Payment does not seem to be enabled/allowed, please try again.";
                        break;
                    case PurchaseError.UserCancelled:
                        //No reason to display any message, user cancelled.
                        break;
                    default:
                        message = "Something has gone wrong, please try again.";
                        break;
                }

                if (string.IsNullOrWhiteSpace(message))
                    return;

                System.Console.WriteLine("Issue connecting: " + ex);
                await DisplayAlert("Uh Oh!", message, "OK");
            }
            catch (Exception ex)
            {
                //Something has gone wrong
                System.Console.WriteLine("Issue connecting: " + ex);
                await DisplayAlert("Uh Oh!",
                    "Looks like something has gone wrong, please try again. Code: " + ex.Message, "OK");
            }
            finally
            {
                // Also called when the method returned before ConnectAsync, since finally covers
                // the no-internet path.
                await CrossInAppBilling.Current.DisconnectAsync();
                IsBusy = false;
                IsBuying = false;
                ButtonPurchasePro.IsEnabled = true;
                ButtonRestore.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same guard and cleanup as PurchasePro, but checks existing purchases for productId
        /// instead of buying.
        /// </summary>
        private async Task RestorePurchases()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                // The inner try turns failures into an alert, while the outer finally always
                // disconnects and resets IsBusy and the buttons.
                try
                {
                    if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                    {
                        await DisplayAlert("No internet", "Please check internet connection and try purchase again.",
                            "OK");
                        return;
                    }

                    var connected = await CrossInAppBilling.Current.ConnectAsync(true);
                    if (!connected)
                    {
                        //we are offline or can't connect, don't try to restore
                        await DisplayAlert("Unable to Connect",
                            "Unable to connect to the app store, check your internet connectivity and try again.",
                            "OK");
                        return;
                    }

                    IsBuying = true;
                    ButtonPurchasePro.IsEnabled = false;
                    ButtonRestore.IsEnabled = false;
                    //check purchases
                    var purchases =
                        await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase);

                    //check for null just in case
                    if (purchases != null && purchases.Any(p => p.ProductId == productId))
                    {
                        // Pro is unlocked when any returned purchase carries productId, whatever
                        // its state.
                        Settings.IsPro = true;
                        SetPro();
                        if (DeviceInfo.Platform == DevicePlatform.Android)
                        {
                            var purchase = purchases.FirstOrDefault(p => p.ProductId == productId);
                            // A missing purchase counts as acknowledged through ?? true, so
                            // acknowledgement is attempted only for a found, unacknowledged
                            // purchase.
                            if ((purchase?.IsAcknowledged ?? true) == false)
                                try
                                {
                                    await CrossInAppBilling.Current.AcknowledgePurchaseAsync(
                                        purchase?.PurchaseToken);
                                }
                                catch (Exception)
                                {
                                    //No acknowledgement is needed, ignore it.
                                }
                        }
                    }
                    else
                        //if we don't find the purchase, let the user know
                        await DisplayAlert("Hmmmm!",
                            "Looks like we couldn't find your previous purchase. Tap on the purchase button to attempt to purchase or restore My Cadence Pro.",
                            "OK");
                }
                catch (Exception ex)
                {
                    //Something has gone wrong
                    await DisplayAlert("Uh Oh!",
                        "Looks like something has gone wrong, please try again or tap on the Purchase button to attempt to restore this specific purchase.  Code: " +
                        ex.Message, "OK");
                }
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
                IsBusy = false;
                IsBuying = false;
                ButtonPurchasePro.IsEnabled = true;
                ButtonRestore.IsEnabled = true;
            }
        }

        /// <summary>
        /// Refreshes the stored price when none exists or it is over seven days old: a price stored
        /// three days ago returns early, while one stored eight days ago is fetched again.
        /// </summary>
        private async Task GetPrice()
        {
            if (IsBusy)
                return;
            if (Settings.IsPro)
                return;
            if (!string.IsNullOrWhiteSpace(Settings.ProPrice))
                if (!(Settings.ProPriceDate.AddDays(7) < DateTime.UtcNow))
                    return;
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                return;

            // Holding IsBusy during the fetch makes PurchasePro and RestorePurchases return at
            // once until it clears.
            IsBusy = true;

            try
            {
                var connected = await CrossInAppBilling.Current.ConnectAsync(true);
                if (!connected)
                    return;

                var items = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.InAppPurchase, productId);
                // If the store returns no matching item, the stored price and its date stay as
                // they were.
                var item = items.FirstOrDefault(i => i.ProductId == productId);
                if (item != null)
                {
                    Settings.ProPrice = item.LocalizedPrice;
                    // ProPriceDate is updated only when a matching item was found, so a failed
                    // lookup is retried on the next appearance.
                    MainThread.BeginInvokeOnMainThread(()=>OnPropertyChanged(nameof(ProPrice)));
                    Settings.ProPriceDate = DateTime.UtcNow;
                }
            }
            catch (Exception)
            {
                // Don't think we care here
            }
            finally
            {
                // Disconnects even after a failed connect, then releases IsBusy for purchase and
                // restore.
                await CrossInAppBilling.Current.DisconnectAsync();
                IsBusy = false;
            }
        }
    }
}
