/*
 * Settings page that fills four controls from stored Preferences when it is built, then saves each
 * control's value back as soon as the user changes it. Nothing needs an explicit save step, and
 * the back button closes the page from the modal stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace EvveTra {
    [XamlCompilation (XamlCompilationOptions.Compile)]

    public partial class Setup : ContentPage {

        public Setup ()
        {
            InitializeComponent ();

            // Setting the controls here raises their change handlers, which write the same values
            // straight back. If an exception is thrown, it is swallowed and the controls not yet
            // set keep their XAML defaults.
            try {
                cStopAfterViewdata.IsToggled = Preferences.Get("StopAfterViewData", true);
            

                // Any stored value other than 1, such as 2 or -1, selects index 0.
                if (Preferences.Get("TemperatureMode",0) == 1)
                {
                    cbTemperatureMode.SelectedIndex = 1;
                }
                else
                {
                    cbTemperatureMode.SelectedIndex = 0;
                }

                // When no rate has been stored, the field shows 15.
                tbRate.Text = Preferences.Get("Rate", 15).ToString();

                if (Preferences.Get("ShareFormat",0) == 1)
                {
                    cbShareFormat.SelectedIndex = 1;
                }
                else
                {
                    cbShareFormat.SelectedIndex = 0;
                }
            } catch (Exception) { }
        }

        private void CStopAfterViewdata_Toggled(object sender, ToggledEventArgs e)
        {
            Preferences.Set("StopAfterViewData", cStopAfterViewdata.IsToggled);
        }

        private void cbTemperatureMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            var selectedIndex = cbTemperatureMode.SelectedIndex;

            if (selectedIndex == 1)
            {
                Preferences.Set("TemperatureMode", 1);
            }
            else
            {
                Preferences.Set ("TemperatureMode", 0);
            }
        }

        private void tbRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty or non-numeric text such as "1a" is ignored, so the last valid rate stays
            // stored.
            if (Int32.TryParse(tbRate.Text, out int rate))
            {
                Preferences.Set("Rate", rate);
            }
        }

        private void CbShareFormat_SelectedIndexChanged(object sender, EventArgs e)
        {
            var selectedIndex = cbShareFormat.SelectedIndex;

            if (selectedIndex == 1)
            {
                Preferences.Set("ShareFormat", 1);
            }
            else
            {
                Preferences.Set ("ShareFormat", 0);
            }
        }

        async void bBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
    }
}
