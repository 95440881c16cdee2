// Stand-in for the phone's part of Xamarin.Essentials (preferences, app information, cache folder,
// share sheet and mail composer), whose package throws outside Android and iOS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        // Kept as key=value lines in a file under the user's local application data, so the
        // values survive a restart as the phone's preferences do.
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "EvveTra", "preferences.txt");

        static readonly object gate = new object();

        static Dictionary<string, string> Load()
        {
            if (!File.Exists(FilePath)) return new Dictionary<string, string>();
            return File.ReadAllLines(FilePath).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        }

        static string Get(string key)
        {
            lock (gate) return Load().TryGetValue(key, out string value) ? value : null;
        }

        static void Set(string key, string value)
        {
            lock (gate)
            {
                var values = Load();
                values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, values.Select(p => p.Key + "=" + p.Value));
            }
        }

        public static int Get(string key, int defaultValue) => int.TryParse(Get(key), out int value) ? value : defaultValue;

        public static bool Get(string key, bool defaultValue) => bool.TryParse(Get(key), out bool value) ? value : defaultValue;

        public static void Set(string key, int value) => Set(key, value.ToString());

        public static void Set(string key, bool value) => Set(key, value.ToString());
    }

    public static class AppInfo
    {
        public static string VersionString => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
    }

    public static class FileSystem
    {
        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "EvveTra", "cache")).FullName;
    }

    public class ShareFile
    {
        public ShareFile(string fullPath) { FullPath = fullPath; }

        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }

        public ShareFile File { get; set; }
    }

    public static class Share
    {
        // The share sheet takes the file: one line names it.
        public static Task RequestAsync(ShareFileRequest request)
        {
            Console.WriteLine("SHARE " + request.File.FullPath);
            return Task.CompletedTask;
        }
    }

    public class EmailAttachment
    {
        public EmailAttachment(string fullPath) { FullPath = fullPath; }

        public string FullPath { get; }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }

        public List<string> To { get; set; } = new List<string>();

        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }

    public static class Email
    {
        // The mail composer takes the message: one line names the recipients and the files.
        public static Task ComposeAsync(EmailMessage message)
        {
            Console.WriteLine("EMAIL " + string.Join(",", message.To) + " " + string.Join(" ", message.Attachments.Select(a => a.FullPath)));
            return Task.CompletedTask;
        }
    }
}
