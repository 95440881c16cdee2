using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Essentials;

namespace EvveTra.Helpers
{
    public static class Helpers
    {
        public enum SORT_MODE
        {
            STOPPED_FIRST,
            STARTED_FIRST
        }

        /// <summary>
        /// Read by TEMPBLE.CompareTo; each list page sets it when it opens.
        /// </summary>
        public static SORT_MODE SortMode { get; set; } = SORT_MODE.STOPPED_FIRST;

        /// <summary>
        /// Reorders the collection in place with Move, so a bound ListView follows; equal items
        /// keep their order.
        /// </summary>
        public static void Sort<T>(ObservableCollection<T> collection, Comparison<T> comparison)
        {
            var sorted = collection.OrderBy(t => t, Comparer<T>.Create(comparison)).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int index = collection.IndexOf(sorted[i]);
                if (index != i) collection.Move(index, i);
            }
        }

        /// <summary>
        /// The "TemperatureMode" preference as the Setup page writes it: 1 is Fahrenheit, anything
        /// else Celsius.
        /// </summary>
        public static TEMPBLE.READ.UNIT TemperatureMode()
        {
            return Preferences.Get("TemperatureMode", 0) == 1 ? TEMPBLE.READ.UNIT.FAHRENHEIT : TEMPBLE.READ.UNIT.CELSIUS;
        }

        public static double TemperatureValue(double celsius)
        {
            return TemperatureMode() == TEMPBLE.READ.UNIT.FAHRENHEIT ? celsius * 1.8 + 32 : celsius;
        }

        public static string TemperatureString(double celsius)
        {
            return TemperatureValue(celsius).ToString("0.0");
        }

        public static string TemperatureUnit()
        {
            return TemperatureMode() == TEMPBLE.READ.UNIT.FAHRENHEIT ? "°F" : "°C";
        }

        /// <summary>
        /// Plain ASCII, for the text export.
        /// </summary>
        public static string TemperatureUnitName()
        {
            return TemperatureMode() == TEMPBLE.READ.UNIT.FAHRENHEIT ? "Fahrenheit" : "Celsius";
        }
    }
}
