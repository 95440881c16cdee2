/*
 * A Xamarin.Forms page that scans BLE advertisements while visible, keeps a sorted list of loggers
 * whose names start with TEMPBLE, and starts the ones the user selects at an entered rate.
 * Advertisements reach BleHandler, which moves list updates onto the main thread. Tapping an entry
 * toggles its selection and enables the start button. bStart_Clicked stops scanning, passes the
 * selection to Starting.Started, deselects the devices that started, and closes the page only if
 * all of them started. Listening begins in OnAppearing and stops on disappearing, on start or on
 * back.
 */
using System;
using System.Collections.ObjectModel;
using zalnotec.BLE;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using Xamarin.Forms.Xaml;

namespace EvveTra
{
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class Start : ContentPage
{
    BLE ble;
    ObservableCollection<TEMPBLE> tempbles;
    public Start()
	{
        this.InitializeComponent();
        ble = BLE.ble();
        tempbles = new ObservableCollection<TEMPBLE>();
        lvStart.ItemsSource = tempbles;
        // The rate box shows 15 when no "Rate" preference is stored.
        tbRate.Text = Xamarin.Essentials.Preferences.Get("Rate", 15).ToString();
        Helpers.Helpers.SortMode = Helpers.Helpers.SORT_MODE.STOPPED_FIRST;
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
        if (adv == null) return;
        if (adv.deviceName == null) return;
        // The prefix match ignores case, so a name such as "tempble2-a" passes.
        if (!adv.deviceName.ToUpper().StartsWith("TEMPBLE")) return;
        // tempbles is bound to lvStart, so the lookup, add and sort all run on the UI thread.
        Device.BeginInvokeOnMainThread(() =>
        {
            TEMPBLE temp = null;
            for (int i = 0; i < tempbles.Count; i++)
            {
                // Entries are matched by address, and an advertisement with a null address matches
                // none of them.
                if (adv.deviceAddress != null && adv.deviceAddress.Equals(tempbles[i].Address))
                {
                    temp = tempbles[i]; break;
                }
            }
            bool paired = ble.IsDevicePaired(adv);
            if (temp == null)
            {
                // Names starting with TEMPBLE2 get a TEMPBLE2 object and any other TEMPBLE name
                // gets TEMPBLE1; GetInfo is called only when an entry is first created.
                temp = adv.deviceName.ToUpper().StartsWith("TEMPBLE2") ?
                    new TEMPBLE2(Helpers.Helpers.TemperatureMode(), adv, paired) :
                    new TEMPBLE1(Helpers.Helpers.TemperatureMode(), adv, paired);
                tempbles.Add(temp);
                temp.GetInfo();
            }
            else temp.update(adv, paired);
            if (tempbles.Count > 0)
            {
                if (!lvStart.IsVisible) lvStart.IsVisible = true;
                if (lNodatalogger.IsVisible) lNodatalogger.IsVisible = false;
                if (!bStart.IsVisible) bStart.IsVisible = true;
            }
            Helpers.Helpers.Sort(tempbles, (a, b) => { return a.CompareTo(b); });
        });
    }

    private async void bStart_Clicked(object sender, EventArgs e)
	{
        if (!bStart.IsEnabled) { return; }
        uint rate = 15;
        if (!uint.TryParse(tbRate.Text, out rate))
        {
            await DisplayAlert("Alert", "please enter a valid value for rate", "ok");
            return;
        }
        try
        {
            bStart.IsEnabled = false;
            bBack.IsEnabled = false;
            ble.StopListening();
            // count is taken before starting, so a shorter started list shows that some devices
            // did not start.
            var count = getSelectedTEMPBLE().Count;
            var started = await Starting.Started(Navigation, getSelectedTEMPBLE(), rate);
            foreach (var s in started)
            {
                foreach (var t in tempbles)
                {
                    if (t.Address.Equals(s.Address))
                    {
                        t.Selected = false;
                        break;
                    }
                }
            }
            // On a partial start the page stays open and the failed devices stay selected, while
            // the finally block re-enables both buttons either way.
            if (started.Count != count)
            {
                await DisplayAlert("Alert", "Some datalogger have not been started", "ok"); 
                return;
            }
            await Navigation.PopModalAsync();
        }
        finally
        {
            bStart.IsEnabled = true;
            bBack.IsEnabled = true;
        }
    }

    private ObservableCollection<TEMPBLE> getSelectedTEMPBLE()
    {
        // Returns null rather than an empty collection when nothing is selected, and
        // lvStart_ItemTapped relies on this to disable bStart.
        ObservableCollection<TEMPBLE> result = null;
        foreach(TEMPBLE t in tempbles)
            if(t.Selected)
            {
                if (result == null) result = new ObservableCollection<TEMPBLE>();
                result.Add(t);
            }
        return result;
    }

    private async void lvStart_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        if (e.Item is TEMPBLE)
        {
            // A device in ALARM status counts as not paired and cannot be selected.
            if (((TEMPBLE)e.Item).ConnectionStatus == TEMPBLE.CONNECTION_STATUS.ALARM)
            {
                await DisplayAlert("Warning", "Device is not paired.", "Ok");
                return;
            }
            ((TEMPBLE)e.Item).Selected = !((TEMPBLE)e.Item).Selected;
            bStart.IsEnabled = (getSelectedTEMPBLE() != null);
        }
    }

    private async void bBack_Clicked(object sender, EventArgs e)
    {
        ble.StopListening();
        await Navigation.PopModalAsync();
    }
}
}
