using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvveTra.Tests
{
    // The app on the phone stand-in, with its own preferences folder and the printed output kept.
    sealed class Session : IDisposable
    {
        /// <summary>
        /// Each logger line is followed by its reading lines. The fridge's reading from the day
        /// before its start time is one the download test expects to be skipped.
        /// </summary>
        public const string Loggers =
            "bluetooth on\n" +
            "logger TEMPBLE1-Fridge AA:00:00:00:00:01 paired -50 4.5 230 2025-03-01 60 2026-01-10T08:00:00\n" +
            "reading 2026-01-09T08:00:00 9.0\n" +
            "reading 2026-01-10T08:00:00 4.0\n" +
            "reading 2026-01-10T08:01:00 5.0\n" +
            "logger TEMPBLE2-Freezer AA:00:00:00:00:02 paired -60 -18 200 2025-01-01 0 -\n" +
            "logger TEMPBLE1-Van AA:00:00:00:00:03 unpaired -70 7 200 2025-01-01 0 -\n" +
            "logger TEMPBLE1-Cellar AA:00:00:00:00:04 unreachable -80 - 100 2025-01-01 0 -\n";

        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        public readonly string Home;
        public readonly Phone.Phone Phone;

        public Session(string loggers = Loggers, string home = null, bool start = true)
        {
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            // Passing an earlier session's Home reuses its preferences; otherwise a fresh
            // temporary folder is made.
            Home = home ?? Directory.CreateTempSubdirectory("evvetra").FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
            File.WriteAllText(Path.Combine(Home, "loggers.txt"), loggers);
            // The writer is synchronized so that lines printed from several threads reach the one
            // captured writer one at a time.
            Console.SetOut(TextWriter.Synchronized(output));
            Phone = new Phone.Phone(global::Phone.Radio.Load(Path.Combine(Home, "loggers.txt")));
            if (start) Phone.Start(() => new App());
        }

        public string Output => output.ToString();

        public global::Phone.Logger Logger(string name) => Phone.Radio.Loggers.Single(l => l.Name == name);

        public string Run(params string[] commands)
        {
            string screen = null;
            // Returns the screen after the last command, or null when no command is given.
            foreach (string command in commands) screen = Phone.Run(command);
            return screen;
        }

        // The screen once it shows the text, waiting up to ten seconds for it.
        public string WaitFor(string text)
        {
            Until(() => Phone.Screen().Contains(text), "not on screen: " + text);
            return Phone.Screen();
        }

        public void Until(Func<bool> done, string what)
        {
            // Polls every 50 ms for at most 200 rounds, which is about ten seconds. The final
            // check runs once more, so a condition met during the last sleep still passes.
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            if (!done()) throw new TimeoutException(what + "\n" + Phone.Screen() + Output);
        }

        // Taps the list row of the named logger.
        public string Item(string list, string name)
        {
            // A row reads as index, colon, name and a space, and the first such index is tapped.
            Match row = Regex.Match(WaitFor(name), @"(\d+): " + name + " ");
            return Run("item " + list + " " + row.Groups[1].Value);
        }

        // The path of the last file handed to the share sheet.
        public string SharedFile() => Output.Split('\n').Last(l => l.StartsWith("SHARE ")).Substring(6).Trim();

        public void Dispose()
        {
            // The phone is disposed before the console is restored, so anything printed while it
            // shuts down still goes to the captured output.
            Phone.Dispose();
            Console.SetOut(console);
        }
    }
}
