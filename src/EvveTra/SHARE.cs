/*
 * Writes exported mission bytes to a time-stamped file in the app cache. That file then goes
 * either to the share sheet or, as an attachment, to a new mail addressed to one recipient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Essentials;

namespace EvveTra
{
    /// <summary>
    /// Shares or e-mails the mission file through the phone's share sheet and mail composer.
    /// </summary>
    public class SHARE : iSHARE
    {
        private string Save(byte[] data)
        {
            // The extension follows mode: 1 gives a text file and anything else a workbook. The
            // name is passed through FixFileName before the path is built.
            string name = FixFileName("TalroMex " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + (mode == 1 ? ".txt" : ".xlsx");
            string path = Path.Combine(FileSystem.CacheDirectory, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        protected override async void Share(byte[] data)
        {
            await Xamarin.Essentials.Share.RequestAsync(new ShareFileRequest { Title = "TalroMex Lite", File = new ShareFile(Save(data)) });
        }

        protected override async void Email(byte[] data, string to)
        {
            var message = new EmailMessage { Subject = "TalroMex Lite", To = new List<string> { to } };
            message.Attachments.Add(new EmailAttachment(Save(data)));
            await Xamarin.Essentials.Email.ComposeAsync(message);
        }
    }
}
