/*
 * Lists the TEMPBLE loggers heard while the page is visible and exports the data of the ones the
 * user picks. Advertisements are filtered by name and applied on the main thread, where a new
 * address adds a logger and a known one is updated, and the list is then re-sorted. The share
 * button downloads each selected logger in turn and may stop it. It then reports the loggers that
 * failed and shares the rest together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using zalnotec.BLE;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;

namespace EvveTra
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ViewData : ContentPage
    {
        BLE ble;
        ObservableCollection<TEMPBLE> tempbles;
        public ViewData()
        {
            InitializeComponent();
            ble = BLE.ble();
            tempbles = new ObservableCollection<TEMPBLE>();
            lvViewData.ItemsSource = tempbles;
            // The sort mode is global and CompareTo reads it on every re-sort, so it has to be set
            // before the first advertisement arrives.
            Helpers.Helpers.SortMode = Helpers.Helpers.SORT_MODE.STARTED_FIRST;
        }
        protected override void OnAppearing()
        {
            ble.StartListening(BleHandler);
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            ble.StopListening();
            base.OnDisappearing();
        }

        private void BleHandler(Advertisement adv)
        {
            // Advertisements without a name are dropped. The prefix check ignores case, so a name
            // such as tempble2x passes too.
            if (adv?.deviceName == null || !adv.deviceName.ToUpper().StartsWith("TEMPBLE")) return;
            Device.BeginInvokeOnMainThread(() =>
            {
                // Loggers are matched by address only, so an advertisement without an address
                // never matches and adds a new row each time it arrives.
                TEMPBLE temp = tempbles.FirstOrDefault(t => adv.deviceAddress != null && adv.deviceAddress.Equals(t.Address));
                bool paired = ble.IsDevicePaired(adv);
                if (temp == null)
                {
                    // A name starting with TEMPBLE2 gives a TEMPBLE2 and any other TEMPBLE name a
                    // TEMPBLE1. The unit comes from the preference at the moment of creation.
                    temp = adv.deviceName.ToUpper().StartsWith("TEMPBLE2") ?
                        new TEMPBLE2(Helpers.Helpers.TemperatureMode(), adv, paired) :
                        new TEMPBLE1(Helpers.Helpers.TemperatureMode(), adv, paired);
                    tempbles.Add(temp);
                    // GetInfo reads the start time that the download begins from.
                    temp.GetInfo();
                }
                else temp.update(adv, paired);
                lNodatalogger.IsVisible = false;
                bShare.IsVisible = true;
                Helpers.Helpers.Sort(tempbles, (a, b) => { return a.CompareTo(b); });
            });
        }

        private async void bShare_Clicked(object sender, EventArgs e)
        {
            if (!bShare.IsEnabled) { return; }
            try
            {
                bShare.IsEnabled = false;
                bBack.IsEnabled = false;
                // Listening stops before the downloads and is not restarted in this handler; only
                // OnAppearing starts it again.
                ble.StopListening();
                bool stopAfterViewData = Preferences.Get("StopAfterViewData", true);
                var downloaded = new ObservableCollection<TEMPBLE>();
                var failed = new List<string>();
                foreach (TEMPBLE t in tempbles.Where(t => t.Selected).ToList())
                {
                    if (!await t.DownloadAsync())
                    {
                        failed.Add(t.ToString());
                        continue;
                    }
                    downloaded.Add(t);
                    // A logger is stopped only if its download succeeded and the StopAfterViewData
                    // preference, true by default, is on.
                    if (stopAfterViewData) await t.StopAsync();
                }
                if (failed.Count > 0)
                    await DisplayAlert("Alert", "Data of " + string.Join(", ", failed) + " could not be downloaded", "ok");
                if (downloaded.Count > 0)
                    new SHARE().Share(downloaded);
            }
            finally
            {
                // This also runs if a download throws, and it re-enables sharing only while some
                // logger is still selected.
                bShare.IsEnabled = tempbles.Any(t => t.Selected);
                bBack.IsEnabled = true;
            }
        }

        private async void lvViewData_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item is TEMPBLE tempble)
            {
                // Tapping a logger in the ALARM state only shows a warning, and the logger cannot
                // be selected.
                if (tempble.ConnectionStatus == TEMPBLE.CONNECTION_STATUS.ALARM)
                {
                    await DisplayAlert("Warning", "Device is not paired.", "Ok");
                    return;
                }
                tempble.Selected = !tempble.Selected;
                bShare.IsEnabled = tempbles.Any(t => t.Selected);
            }
        }

        private async void bBack_Clicked(object sender, EventArgs e)
        {
            ble.StopListening();
            await Navigation.PopModalAsync();
        }
    }
}
