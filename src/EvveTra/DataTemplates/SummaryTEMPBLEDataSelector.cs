/*
 * Builds the one row layout the logger list uses. OnSelectTemplate hands out the same DataTemplate
 * for every item. Each cell that template creates holds four two-label rows bound by path to the
 * item's properties, plus a progress bar that shows only while ProgressVisible is true.
 */
using Xamarin.Forms;

namespace EvveTra.DataTemplates
{
    /// <summary>
    /// The list row of a logger: name, address, temperature, battery, states, start time and the
    /// progress of its current operation.
    /// </summary>
    public class SummaryTEMPBLEDataSelector : DataTemplateSelector
    {
        /// <summary>
        /// The factory runs once per created cell, so each cell gets its own labels and progress
        /// bar while the template itself stays shared.
        /// </summary>
        private readonly DataTemplate summary = new DataTemplate(() =>
        {
            var progress = new ProgressBar();
            progress.SetBinding(ProgressBar.ProgressProperty, "Progress");
            progress.SetBinding(VisualElement.IsVisibleProperty, "ProgressVisible");
            return new ViewCell
            {
                View = new StackLayout
                {
                    Padding = 5,
                    Children =
                    {
                        Row("Name", "Address"),
                        Row("Temperature.sValue", "Battery.sValue"),
                        Row("ConnectionStatus", "StartStatus"),
                        Row("Selected", "sStarted", "Selected: {0}"),
                        progress
                    }
                }
            };
        });

        /// <summary>
        /// The left label expands to push the right one to the row's end. When leftFormat is given,
        /// it wraps the bound value, so a Selected of true reads "Selected: True".
        /// </summary>
        private static View Row(string left, string right, string leftFormat = null)
        {
            var lLeft = new Label { TextColor = Color.Black, HorizontalOptions = LayoutOptions.StartAndExpand };
            lLeft.SetBinding(Label.TextProperty, left, stringFormat: leftFormat);
            var lRight = new Label { TextColor = Color.Black, HorizontalOptions = LayoutOptions.End };
            lRight.SetBinding(Label.TextProperty, right);
            return new StackLayout { Orientation = StackOrientation.Horizontal, Children = { lLeft, lRight } };
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            return summary;
        }
    }
}
