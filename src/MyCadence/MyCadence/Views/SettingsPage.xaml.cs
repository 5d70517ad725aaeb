/*
 * Drives the settings screen. It loads stored settings into its controls when the page appears and
 * writes them back when it leaves. It handles the Pro in-app purchase and restore through the
 * billing plugin. The page binds to itself, so IsBuying and Version are read by the XAML. Two
 * sliders in the 0–1 range are scaled to a font size (×350) and a sensor timeout in seconds (×10).
 * Purchase and restore share the page's IsBusy flag so that only one billing flow runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyCadence.Helpers;
using Plugin.InAppBilling;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MyCadence.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SettingsPage : ContentPage
	{
		bool isBuying;

		/// <summary>
		/// Raises a property change so that XAML elements bound to IsBuying update while a store
		/// call is running.
		/// </summary>
		public bool IsBuying
		{
			get => isBuying;
			set
			{
				isBuying = value;
				OnPropertyChanged();
			}
		}

		public string Version => VersionTracking.CurrentVersion;

		public SettingsPage()
		{
			InitializeComponent();
			// Maps the stored integer onto the slider's 0–1 range. For example, a font size of 70
			// gives 70/350 = 0.2, and OnDisappearing turns that back into 0.2×350 = 70.
			SliderFontSize.Value = Settings.FontSize / 350d;
			SliderUpdateInterval.Value = Settings.SensorTimeout / 10d;
			// Set after the slider values, so bindings to IsBuying and Version resolve against
			// this page.
			BindingContext = this;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Pro state is reapplied each time the page appears, because a purchase may have been
			// made on another page such as BuyPage.
			if (Settings.IsPro)
				SetPro();

			if (DeviceInfo.Platform == DevicePlatform.Android)
			{
				var color = Color.FromHex("#DF6E57");
				SliderFontSize.MinimumTrackColor = color;
				SliderFontSize.MaximumTrackColor = color;
				SliderUpdateInterval.MinimumTrackColor = color;
				SliderUpdateInterval.MaximumTrackColor = color;
			}

			SetColor();
			CellId.Detail = Settings.DeviceId;
			EntryName.Text = Settings.DeviceName;
			SwitchAverage.On = Settings.ShowAverage;
			SwitchDebug.On = Settings.DebugMode;
			LabelCadenceTest.FontSize = Settings.FontSize;
			// Subscribed here and removed in OnDisappearing, so label colors follow theme switches
			// only while the page is visible.
			Application.Current.RequestedThemeChanged += Current_RequestedThemeChanged;
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// The control values are saved on leaving, so edits made on this page take effect only
			// after navigating away.
			Settings.DeviceName = EntryName.Text;
			Settings.ShowAverage = SwitchAverage.On;
			Settings.DebugMode = SwitchDebug.On;
			// Runs after DebugMode has been written, so the logger is initialised with the newly
			// chosen value.
			Logger.Init();
			Application.Current.RequestedThemeChanged -= Current_RequestedThemeChanged;
			// The cast truncates toward zero. A slider at 0.25 stores 2 seconds, not 2.5.
			Settings.FontSize = (int)(SliderFontSize.Value * 350);
			Settings.SensorTimeout = (int)(SliderUpdateInterval.Value * 10);
			// Runs after SensorTimeout has been saved, so the measurement state restarts under the
			// new settings.
			CadenceMeasurement.Reset();
		}

		void Current_RequestedThemeChanged(object sender, AppThemeChangedEventArgs e)
		{
			SetColor();
		}
		
		void SetColor()
		{
			var dark = Application.Current.RequestedTheme == OSAppTheme.Dark;
			EntryName.LabelColor = dark ? Color.White : Color.Black;
			LabelFontSize.TextColor = dark ? Color.White : Color.Black;
		}

		void SetPro()
		{
			CellPro.Text = "You enabled Pro mode!";
			CellPro.Detail = "Thanks for the support!";
			// The Contains checks let SetPro run more than once (from OnAppearing and after a
			// purchase) without failing on cells that are already gone.
			if(SectionPro.Contains(CellRestore))
				SectionPro.Remove(CellRestore);
			if(SectionPro.Contains(CellBuyingSpin))
				SectionPro.Remove(CellBuyingSpin);
			CellPro.IsEnabled = false;
			SwitchAverage.IsEnabled = true;
		}
		
		async void SetupSensor_Tapped(object sender, System.EventArgs e)
        {
			await Navigation.PushAsync(new DiscoveryPage());
        }

		async void CellTheme_Tapped(object sender, System.EventArgs e)
		{
			if (Settings.IsPro)
				await Navigation.PushAsync(new ThemesPage());
			else
				await DisplayAlert("Upgrade to pro", "Upgrade to unlock full theme support.", "OK");
		}

		void SliderUpdateInterval_ValueChanged(object sender, ValueChangedEventArgs e)
		{
			// Uses the same ×10 scaling as OnDisappearing, so the label shows the whole-second
			// value that will be stored.
			var newValue = e.NewValue * 10;
			LabelUpdateInterval.Text = $"{(int)newValue} seconds";
		}

        void SliderFontSize_ValueChanged(object sender, ValueChangedEventArgs e)
        {
			var newValue = e.NewValue * 350;
			LabelFontSize.Text = $"Cadence Font Size ({(int)newValue})";
			// Previews the size live on the sample label before it is saved.
			LabelCadenceTest.FontSize = newValue;
        }

		async void TextCell_Tapped(object sender, System.EventArgs e)
		{
			// Each link cell carries its URL in CommandParameter, so one handler serves every such
			// cell.
			await Browser.OpenAsync(((TextCell)sender).CommandParameter as string);
		}

		async void BuyCadence_Tapped(object sender, System.EventArgs e)
		{
			await Navigation.PushAsync(new BuyPage());
		}

		void TextCellReview_Tapped(object sender, System.EventArgs e)
		{
			if (DeviceInfo.Platform == DevicePlatform.Android)
				Plugin.StoreReview.CrossStoreReview.Current.OpenStoreReviewPage("YOUR_ANDROID_PACKAGE_NAME");
			else
				Plugin.StoreReview.CrossStoreReview.Current.OpenStoreReviewPage("YOUR_APP_STORE_ID");
		}

		const string productId = "pro";
	
		async void CellPro_Tapped(object sender, System.EventArgs e)
		{
			if (!Settings.IsPro)
				await PurchasePro();
		}
		
		async void CellRestore_Tapped(object sender, System.EventArgs e)
		{
			if (!Settings.IsPro)
				await RestorePurchases();
		}
		
        async System.Threading.Tasks.Task PurchasePro()
		{
			// IsBusy is the page's own flag, so a second tap during a purchase or restore returns
			// at once.
			if (IsBusy)
				return;

			IsBusy = true;

			try
			{
				if (Connectivity.NetworkAccess != NetworkAccess.Internet)
				{
					await DisplayAlert("No internet", "Please check internet connection and try purchase again.", "OK");
					// An early return still runs the finally block, which disconnects and
					// re-enables the cells.
					return;
				}

				var connected = await CrossInAppBilling.Current.ConnectAsync(true);

				if (!connected)
				{
					//Couldn't connect to billing, could be offline, alert user
					await DisplayAlert("Unable to Connect", "Unable to connect to the app store, check your internet connectivity and try again.", "OK");
					return;
				}

				IsBuying = true;
				// Disables both store cells while the purchase dialog is open to prevent
				// overlapping billing requests.
				CellPro.IsEnabled = CellRestore.IsEnabled = false;
				//try to purchase item
				var purchase = await CrossInAppBilling.Current.PurchaseAsync(productId, ItemType.InAppPurchase, null);

				// A null purchase falls through with no alert, and the finally block resets the
				// page.
				if (purchase != null)
				{
					if (purchase.State == PurchaseState.Purchased)
					{
						Settings.IsPro = true;
						SetPro();

						if (DeviceInfo.Platform == DevicePlatform.Android)
						{
							// Acknowledgement failures are swallowed, so Pro stays enabled even if
							// that step fails.
							try
							{
								await CrossInAppBilling.Current.AcknowledgePurchaseAsync(purchase.PurchaseToken);
							}
							catch (Exception)
							{
							}
						}
					}
					else
					{
						// A state other than Purchased is routed into the catch below, where
						// GeneralError takes the default message.
						throw new InAppBillingPurchaseException(PurchaseError.GeneralError);
					}
				}
			}
			catch (InAppBillingPurchaseException ex)
			{
				//Something bad has occurred, alert user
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
					// The message stays empty, so the check below shows no alert for a
					// cancellation.
					case PurchaseError.UserCancelled:
						//Do nothing, user cancelled.
						break;
					default:
						message = "Something has gone wrong, please try again.";
						break;
				}
				if (!string.IsNullOrWhiteSpace(message))
				{
					Console.WriteLine("Issue connecting: " + ex);
					await DisplayAlert("Uh Oh!", message, "OK");
				}
			}
			catch (Exception ex)
			{
				//Something bad has occurred, alert user
				Console.WriteLine("Issue connecting: " + ex);
				await DisplayAlert("Uh Oh!", "Looks like something has gone wrong, please try again. Code: " + ex.Message, "OK");
			}
			finally
			{
				// Disconnects on every path, including errors and early returns, before the flags
				// and cells are reset.
				await CrossInAppBilling.Current.DisconnectAsync();
				IsBusy = false;
				IsBuying = false;
				CellPro.IsEnabled = CellRestore.IsEnabled = true;
			}
		}

        async System.Threading.Tasks.Task RestorePurchases()
		{
			if (IsBusy)
				return;

			IsBusy = true;

			try
			{
				if (Connectivity.NetworkAccess != NetworkAccess.Internet)
				{
					await DisplayAlert("No internet", "Please check internet connection and try purchase again.", "OK");
					return;
				}

				var connected = await CrossInAppBilling.Current.ConnectAsync(true);

				if (!connected)
				{
					//Couldn't connect to billing, could be offline, alert user
					await DisplayAlert("Unable to Connect", "Unable to connect to the app store, check your internet connectivity and try again.", "OK");
					return;
				}

				IsBuying = true;
				CellPro.IsEnabled = CellRestore.IsEnabled = false;
				var purchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase);

				// A null purchase list counts as no Pro purchase.
				var hasPro = purchases?.Any(p => p.ProductId == productId) ?? false;
				if (hasPro)
				{
					Settings.IsPro = true;
					SetPro();

					if (DeviceInfo.Platform == DevicePlatform.Android)
					{
						var androidPurchase = purchases.FirstOrDefault(p => p.ProductId == productId);
						// When no matching purchase is found, the expression evaluates to false
						// and the acknowledgement is skipped. Otherwise only unacknowledged
						// purchases are acknowledged.
						if (!androidPurchase?.IsAcknowledged ?? false)
						{
							try
							{
								await CrossInAppBilling.Current.AcknowledgePurchaseAsync(androidPurchase.PurchaseToken);
							}
							catch (Exception)
							{
							}
						}
					}
				}
				else
					await DisplayAlert("Hmmmm!", "Looks like we couldn't find your previous purchase. Tap on the purchase button to attempt to purchase or restore My Cadence Pro.", "OK");
			}
			catch (Exception ex)
			{
				//Something bad has occurred, alert user
				await DisplayAlert("Uh Oh!", "Looks like something has gone wrong, please try again or tap on the Purchase button to attempt to restore this specific purchase.  Code: " + ex.Message, "OK");
			}
			finally
			{
				await CrossInAppBilling.Current.DisconnectAsync();
				IsBusy = false;
				IsBuying = false;
				CellPro.IsEnabled = CellRestore.IsEnabled = true;
			}
		}

		async void  CellEmail_Tapped(object sender, System.EventArgs e)
		{
			await Logger.SendEmail();
		}
	}
}
