// Stand-in for the phone that loads the app: it starts Forms on the main-thread loop, shows App's
// MainPage, pushes and pops modal pages as the phone does, answers alerts, prints the page on top
// as text and takes typed taps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using zalnotec.BLE;
using Device = Xamarin.Forms.Device;

namespace Phone
{
    public class Phone : IDisposable
    {
        readonly MainThread main = new MainThread();
        readonly Navigation navigation = new Navigation();
        public readonly Radio Radio;
        public readonly List<string> Alerts = new List<string>();
        public Application App { get; private set; }

        public Phone(Radio radio)
        {
            Radio = radio;
            Device.PlatformServices = main;
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(main);
            DependencyService.RegisterSingleton<iBLE>(radio);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, OnAlert);
        }

        // Creates the app and shows its MainPage, as the head project does on launch.
        public void Start(Func<Application> createApp)
        {
            main.Invoke(() =>
            {
                App = createApp();
                App.NavigationProxy.Inner = navigation;
                navigation.Root = App.MainPage;
                Navigation.Show(App.MainPage);
            });
        }

        // An alert is printed and answered with its accept button (or its only button).
        void OnAlert(Page page, AlertArguments alert)
        {
            string line = "ALERT " + alert.Title + ": " + alert.Message;
            lock (Alerts) Alerts.Add(line);
            Console.WriteLine(line);
            alert.SetResult(alert.Accept != null);
        }

        public Page Top => navigation.Top is NavigationPage n ? n.CurrentPage : navigation.Top;

        public void Dispose()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            Radio.StopListening();
            main.Dispose();
        }

        // Runs one typed command and gives the screen after it.
        public string Run(string command)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return Screen();
            if (words[0] == "wait")
            {
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)));
                return Screen();
            }
            string result = null;
            main.Invoke(() => result = Do(words));
            return (result == null ? "" : result + Environment.NewLine) + Screen();
        }

        string Do(string[] words)
        {
            string Argument(int i) => words.Length > i ? words[i] : throw new ArgumentException("usage: " + words[0] + " NAME" + (words[0] == "tap" || words[0] == "toggle" ? "" : " VALUE"));
            switch (words[0])
            {
                case "show":
                    return null;
                case "tap":
                    string target = string.Join(" ", words.Skip(1));
                    var button = Find<Button>(target) ?? Visible(Top).OfType<Button>().FirstOrDefault(b => b.Text == target);
                    if (button == null) return "no button " + Argument(1);
                    if (!button.IsEnabled) return "button " + button.Text + " is disabled";
                    ((IButtonController)button).SendClicked();
                    return null;
                case "type":
                    Find<Entry>(Argument(1)).Text = words.Length > 2 ? words[2] : "";
                    return null;
                case "pick":
                    Find<Picker>(Argument(1)).SelectedIndex = int.Parse(Argument(2));
                    return null;
                case "toggle":
                    var toggle = Find<Switch>(Argument(1));
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case "item":
                    Find<ListView>(Argument(1)).NotifyRowTapped(int.Parse(Argument(2)), null);
                    return null;
                default:
                    return "commands: tap NAME, type NAME TEXT, pick NAME INDEX, toggle NAME, item LIST INDEX, wait SECONDS, show, quit";
            }
        }

        T Find<T>(string name) where T : Element
        {
            var names = Names(Top);
            return Visible(Top).OfType<T>().FirstOrDefault(e => names.TryGetValue(e, out string n) && n == name);
        }

        // The x:Name of each named element of the page.
        static Dictionary<Element, string> Names(Page page) => page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(f => typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(page) != null)
            .GroupBy(f => (Element)f.GetValue(page)).ToDictionary(g => g.Key, g => g.First().Name);

        // The visible elements of the page, in order.
        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement v && !v.IsVisible) yield break;
            yield return element;
            if (element is ListView) yield break;
            foreach (Element child in element.LogicalChildren)
                foreach (Element e in Visible(child)) yield return e;
        }

        // The page on top, as text.
        public string Screen()
        {
            string screen = null;
            main.Invoke(() =>
            {
                var sb = new StringBuilder();
                Page page = Top;
                var names = Names(page);
                sb.AppendLine("=== " + (string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title));
                foreach (Element e in Visible(page))
                {
                    string name = names.TryGetValue(e, out string n) ? n + " " : "";
                    switch (e)
                    {
                        case Label l: sb.AppendLine("  " + l.Text); break;
                        case Button b: sb.AppendLine("  [" + name + b.Text + "]" + (b.IsEnabled ? "" : " (disabled)")); break;
                        case Entry en: sb.AppendLine("  " + name + "_" + en.Text + "_"); break;
                        case Picker p: sb.AppendLine("  " + name + "<" + p.SelectedItem + "> of " + string.Join("/", p.ItemsSource.Cast<object>())); break;
                        case Switch s: sb.AppendLine("  " + name + (s.IsToggled ? "(on)" : "(off)")); break;
                        case ListView lv: Items(sb, name, lv); break;
                    }
                }
                screen = sb.ToString();
            });
            return screen;
        }

        // Each item rendered through the list's ItemTemplate: the labels of its cell.
        static void Items(StringBuilder sb, string name, ListView list)
        {
            sb.AppendLine("  " + name + "list:");
            int i = 0;
            foreach (object item in (IEnumerable)list.ItemsSource ?? new object[0])
            {
                DataTemplate template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
                var cell = (ViewCell)template.CreateContent();
                cell.BindingContext = item;
                var texts = Visible(cell.View).Select(e => e is Label l ? l.Text : e is ProgressBar p ? "progress " + p.Progress.ToString("0%") : null);
                sb.AppendLine("    " + i++ + ": " + string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t))));
            }
        }

        // Modal pages as the phone shows them: the one on top gets Appearing, the one it covers
        // Disappearing, and each can show alerts.
        class Navigation : INavigation
        {
            readonly List<Page> modals = new List<Page>();
            public Page Root;

            public Page Top => modals.Count > 0 ? modals[modals.Count - 1] : Root;

            public static void Show(Page page)
            {
                page.IsPlatformEnabled = true;
                if (page is NavigationPage n) n.CurrentPage.IsPlatformEnabled = true;
                page.SendAppearing();
            }

            public IReadOnlyList<Page> ModalStack => modals;

            public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);

            /// <summary>
            /// The animated argument is ignored here and the push completes at once with no
            /// transition, whereas a device animates it when animated is true.
            /// </summary>
            public Task PushModalAsync(Page modal, bool animated)
            {
                Top.SendDisappearing();
                modals.Add(modal);
                Show(modal);
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync() => PopModalAsync(true);

            /// <summary>
            /// The pop also finishes at once here, and the page that becomes the top one receives
            /// Appearing again through Show.
            /// </summary>
            public Task<Page> PopModalAsync(bool animated)
            {
                Page page = Top;
                modals.Remove(page);
                page.SendDisappearing();
                Show(Top);
                return Task.FromResult(page);
            }

            // The app pushes no pages onto the NavigationPage: only the modal stack is kept.
            public IReadOnlyList<Page> NavigationStack => new[] { Root };
            public void InsertPageBefore(Page page, Page before) => throw new NotSupportedException();
            public Task<Page> PopAsync() => throw new NotSupportedException();
            public Task<Page> PopAsync(bool animated) => throw new NotSupportedException();
            public Task PopToRootAsync() => throw new NotSupportedException();
            public Task PopToRootAsync(bool animated) => throw new NotSupportedException();
            public Task PushAsync(Page page) => throw new NotSupportedException();
            public Task PushAsync(Page page, bool animated) => throw new NotSupportedException();
            public void RemovePage(Page page) => throw new NotSupportedException();
        }
    }
}
