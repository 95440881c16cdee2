/*
 * Runs a modal page that starts a collection of TEMPBLE items one at a time at a given rate and
 * hands back the ones that reached STARTED. The static Started builds the page, takes a task from
 * its TaskCompletionSource, pushes the page and awaits that task before popping it. OnAppearing
 * subscribes to each item and starts the first pending one. Each StartStatus outcome then calls
 * Update, which moves started items out, refreshes the labels and buttons, and either completes
 * the task or starts the next item. The updating and starting flags keep these paths from running
 * inside each other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvveTra
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Starting : ContentPage
    {
        /// <summary>
        /// Sample rate passed to every StartAsync call; the constructor replaces the default set in
        /// Init.
        /// </summary>
        private uint rate;
        /// <summary>
        /// Holds the same collection instance the caller passed in, so the removals made in Update
        /// also change the caller's collection.
        /// </summary>
        private ObservableCollection<TEMPBLE> tempbles;
        private ObservableCollection<TEMPBLE> startedTempbles;
        /// <summary>
        /// Created by GetStarted and cleared by Started once its result is set.
        /// </summary>
        private TaskCompletionSource<ObservableCollection<TEMPBLE>> _taskCompletionSource;

        /// <summary>
        /// While true, Update returns at once, so a status change that arrives then is not acted
        /// on.
        /// </summary>
        private bool updating = false;
        /// <summary>
        /// Keeps OnAppearing and the retry handler from running again while one of them is still
        /// going.
        /// </summary>
        private bool starting = false;

        void Init()
        {
            rate = 900;
            tempbles = new ObservableCollection<TEMPBLE>();
            startedTempbles = new ObservableCollection<TEMPBLE>();
        }

        public Starting(ObservableCollection<TEMPBLE> tempbles, uint rate)
        {
            InitializeComponent();
            Init();
            this.tempbles = tempbles;
            this.rate = rate;
        }

        private void Update()
        {
            if (updating)
            {
                return;
            }
            try
            {
                updating = true;

                bool anyError = false;
                bool anyNotFinished = false;
                foreach (TEMPBLE tempble in tempbles)
                {
                    switch (tempble.StartStatus)
                    {
                        case TEMPBLE.START_STATUS.STARTED:
                            // Update can run many times, and the Contains check keeps the returned
                            // list free of duplicates.
                            if (!startedTempbles.Contains(tempble))
                            {
                                startedTempbles.Add(tempble);
                            }
                            break;
                        case TEMPBLE.START_STATUS.FAILED:
                            anyError = true;
                            break;
                        default:
                            anyNotFinished = true;
                            break;
                    }
                }
                // Started loggers are moved out of tempbles here, after the scan, because removing
                // them inside the first loop would modify the collection being enumerated; the
                // list then shows only loggers still pending or failed, and the page stops
                // listening to the ones moved out.
                foreach (TEMPBLE tempble in startedTempbles)
                {
                    if (tempbles.Contains(tempble))
                    {
                        tempbles.Remove(tempble);
                        tempble.PropertyChanged -= Tempble_PropertyChanged;
                    }
                }

                // Example: with one item FAILED and one still NONE, the warning and the starting
                // label show, slFailed stays hidden, and StartNext starts the NONE item; once only
                // failed items remain, slFailed appears.
                lWarning.IsVisible = anyError;
                slFailed.IsVisible = anyError && !anyNotFinished;
                bContinue.IsVisible = startedTempbles.Count > 0;
                lStarting.IsVisible = anyNotFinished;

                // An empty list also lands here. When every remaining item has failed, StartNext
                // finds nothing to start, and the page waits for Retry or Continue.
                if (!anyError && !anyNotFinished)
                {
                    Started();
                } else
                {
                    StartNext();
                }
            } catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }finally
            {
                updating = false;
            }
        }

        void Tempble_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes into STARTING are ignored, so Update runs only when a start attempt has an
            // outcome.
            if (e.PropertyName.Equals("StartStatus") && ((TEMPBLE) sender).StartStatus != TEMPBLE.START_STATUS.STARTING)
            {
                Update();
            }
        }

        private void StartNext()
        {
            // Starts at most one logger per call; the next one is triggered by its StartStatus
            // outcome through Update.
            foreach (TEMPBLE tempble in tempbles) {
                if (tempble.StartStatus == TEMPBLE.START_STATUS.NONE || tempble.StartStatus == TEMPBLE.START_STATUS.STOPPED)
                {
                    // The task returned by StartAsync is not awaited; its result arrives later
                    // through PropertyChanged.
                    tempble.StartAsync(rate);
                    return;
                }
            }
        }

        protected override void OnAppearing()
        {
            lvDataloggers.ItemsSource = tempbles;
            if (starting)
            {
                return;
            }
            starting = true;
            try
            {
                // Update is held off while the handler is attached to each item.
                updating = true;
                foreach (TEMPBLE tempble in tempbles)
                {
                    tempble.PropertyChanged += Tempble_PropertyChanged;
                }
                updating = false;
                StartNext();
            }finally
            {
                starting = false;
            }
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            try
            {
                // Detaching here means status changes that happen while the page is hidden do not
                // drive Update; OnAppearing attaches the handler again.
                updating = true;
                foreach (TEMPBLE tempble in tempbles)
                {
                    tempble.PropertyChanged -= Tempble_PropertyChanged;
                }
            } finally
            {
                updating = false;
            }
            base.OnDisappearing();
        }

        private Task<ObservableCollection<TEMPBLE>> GetStarted()
        {
            // Each call replaces the previous source, so only the task returned most recently gets
            // completed.
            _taskCompletionSource = new TaskCompletionSource<ObservableCollection<TEMPBLE>>();
            return _taskCompletionSource.Task;
        }

        private void Started()
        {
            if (_taskCompletionSource != null)
            {
                // This completes the task awaited in the static Started and hands it
                // startedTempbles.
                _taskCompletionSource.SetResult(startedTempbles);
                // Clearing the source makes later calls from Update or Continue do nothing; a
                // second SetResult on the same source would throw.
                _taskCompletionSource = null;
            }
        }

        public static async Task<ObservableCollection<TEMPBLE>> Started(INavigation navigation, ObservableCollection<TEMPBLE> tempbles, uint rate)
        {
            var page = new Starting(tempbles, rate);
            // The source is made before the push, whose OnAppearing already starts the loggers.
            var started = page.GetStarted();
            await navigation.PushModalAsync(page);
            var result = await started;
            // The page is closed only after the result is in.
            await navigation.PopModalAsync();
            return result;
        }

        private void bRetry_Clicked(object sender, EventArgs e)
        {
            if (starting)
            {
                return;
            }
            try
            {
                starting = true;
                slFailed.IsVisible = false;
                lWarning.IsVisible = false;
                lStarting.IsVisible = true;
                // Update is held off while the statuses are reset, so that only the StartNext
                // below starts a logger.
                updating = true;
                foreach (TEMPBLE tempble in tempbles)
                {
                    if (tempble.StartStatus == TEMPBLE.START_STATUS.FAILED)
                    {
                        // Resetting to NONE makes the item eligible for StartNext again.
                        tempble.StartStatus = TEMPBLE.START_STATUS.NONE;
                    }
                }
                updating = false;
                StartNext();
            } finally
            {
                starting = false;
            }
        }

        private void bContinue_Clicked(object sender, EventArgs e)
        {
            // Continue is visible only when at least one item has started. It completes with the
            // partial list, and the items that failed or are still pending stay in tempbles.
            Started();
        }
    }
}
