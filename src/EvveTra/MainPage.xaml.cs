/*
 * Gates the app's main menu on runtime permissions and Bluetooth state before opening its pages.
 * Check asks for storage and photos, then location, and once location is granted confirms
 * Bluetooth is on, sets the BLE singleton's diagnostic verbosity and refreshes its paired devices.
 * OnAppearing runs Check without using its result, while the Start and archive buttons open their
 * modal pages only when it returns true; Setup opens without it.
 */
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Threading.Tasks;
using zalnotec.BLE;
using Xamarin.Essentials;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace EvveTra
{
	public partial class MainPage : ContentPage
	{
		public MainPage()
		{
			InitializeComponent();
			lTitle.Text = "TalroMex Lite " + AppInfo.VersionString;
		}
		/// <summary>
		/// Returns true only when location ends up granted and Bluetooth is on; status is
		/// reassigned by the location check, so the storage and photos results do not change the
		/// return value.
		/// </summary>
		async Task<bool> Check()
		{
			PermissionStatus status = PermissionStatus.Unknown;
			foreach (Permission p in new Permission[] { Permission.Storage, Permission.Photos })
			{
				status = await CrossPermissions.Current.CheckPermissionStatusAsync(p);
				if (status != PermissionStatus.Granted)
				{
					// The rationale alert is posted to the main thread without being awaited, so
					// the system request below goes ahead without waiting for the user to dismiss
					// it.
					if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(p)) Device.BeginInvokeOnMainThread(async () => { await DisplayAlert("Need storage access", "Storage required", "OK"); });
					var results = await CrossPermissions.Current.RequestPermissionsAsync(new Permission[] { p });
					// If the result lacks this permission, status keeps the value from the check
					// above.
					if (results.ContainsKey(p)) status = results[p];
				}
			}
			// normally we have read and write storage, so only one 'permission dance' is needed as it pops up both at once, but
			// if we have previously selected only read it will have to ask for write too

			status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
			if (status != PermissionStatus.Granted)
			{
				if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location)) Device.BeginInvokeOnMainThread(async () => { await DisplayAlert("Need location", "Location required", "OK"); });
				var results = await CrossPermissions.Current.RequestPermissionsAsync(new Permission[] { Permission.Location });
				if (results.ContainsKey(Permission.Location)) status = results[Permission.Location];
			}
			if (status == PermissionStatus.Granted)
			{
				BLE myBLE = BLE.ble();
				if (!myBLE.IsBlueToothOn())
				{
					Device.BeginInvokeOnMainThread(async () => { await DisplayAlert("Bluetooth is off, please turn it on to use this application", "Bluetooth status", "OK"); });
					return false;
				}
				myBLE.setDiagnosticVerbosity(Verbosity.Info);
				myBLE.UpdatePairedDevices();
			}
			else
			{
				return false;
			}
			return true;
		}
		protected async override void OnAppearing()
		{
			await Check();
			NavigationPage.SetHasNavigationBar(this, false);
			base.OnAppearing();
		}
		async void BStart_Clicked(object sender, EventArgs e)
		{
			if (!await Check()) return;
			await Navigation.PushModalAsync(new Start());
		}
		async void BARchive_Clicked(object sender, EventArgs e)
		{
			if (!await Check()) return;
			await Navigation.PushModalAsync(new ViewData());
		}
		async void BSetup_Clicked(object sender, EventArgs e)
		{
			await Navigation.PushModalAsync(new Setup());
		}
	}
}
