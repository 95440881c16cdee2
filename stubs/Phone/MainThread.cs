// Stand-in for the phone's platform under Xamarin.Forms: one main-thread loop that is also the
// SynchronizationContext (so awaits come back to it), and the platform services Forms calls.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    public class MainThread : SynchronizationContext, IPlatformServices, ISystemResourcesProvider, IDisposable
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        public MainThread()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                // An exception of an async void handler ends up here, as on a phone's main loop;
                // it is printed and the loop goes on.
                try { action(); }
                catch (Exception e) { Console.WriteLine("EXCEPTION " + e); }
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            if (!queue.IsAddingCompleted) queue.Add(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

        // Runs the action on the main thread and waits for it.
        public void Invoke(Action action)
        {
            if (!IsInvokeRequired) { action(); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try { action(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }, null);
                done.Wait();
            }
            if (error != null) throw new InvalidOperationException(error.Message, error);
        }

        public void Dispose() => queue.CompleteAdding();

        public bool IsInvokeRequired => Thread.CurrentThread != thread;

        /// <summary>
        /// This stub is fixed to Android and a light theme, whereas a device reports its own
        /// platform and the theme the user chose.
        /// </summary>
        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Post(_ => action(), null);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Post(__ =>
            {
                if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan);
                else timer.Dispose();
            }, null), null, interval, Timeout.InfiniteTimeSpan);
        }

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input))).Replace("-", "");
        }

        // Android's text sizes in device-independent units.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// Every view measures 100 by 20 in this stub, whereas a device measures the native
        /// control.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        /// <summary>
        /// This stub only prints the URI, whereas a device opens it in another app.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("OPEN " + uri);

        public void QuitApplication() => Dispose();

        // No animations, downloads or isolated storage are used by the app.
        public Ticker CreateTicker() => throw new NotSupportedException("The phone stand-in has no animation ticker.");

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException("The phone stand-in has no network.");

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("The phone stand-in has no isolated storage.");
    }
}
