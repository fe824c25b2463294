/*
 * Downloads new mail attachments from an IMAP inbox into a folder under the application's base
 * directory. Retrieve gets the server, login and folder from a JSON object. It fetches summaries
 * for every UID after the one passed in and saves each message's attachments, or its inline images
 * when it has none. It returns the highest UID it handled, so a caller can pass that value back on
 * the next run to continue from there. getFilename builds each file name from the UID, sender or
 * subject, an optional GUID and the part's own name.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace VelriRix.Business.Email
{
    public class EmailRetriever
    {
        Logger logger = LogManager.GetCurrentClassLogger();

        private static string getFilename(IMessageSummary summary, MimeEntity entity, string guid = null)
        {
            var from = summary.Envelope.From.First() as MailboxAddress;
            // Name shape is "{UID}---{sender name}({sender address})---{guid}{part name}", where
            // the part name comes from Content-Disposition and falls back to the Content-Type
            // name.
            var filename = $"{summary.UniqueId}---{from.Name}({from.Address})---{guid}{entity.ContentDisposition?.FileName ?? entity.ContentType.Name}";
            // For this one sender address the subject takes the place of the sender name and
            // address.
            if (from.Address == "mailbox@sender.example")
            {
                filename = $"{summary.UniqueId}---{summary.NormalizedSubject}---{guid}{entity.ContentDisposition?.FileName ?? entity.ContentType.Name}";
            }
            filename = filename
            .Replace(":", "")
            .Replace("*", "")
            .Replace("/", "")
            .Replace(@"\", "");
            // Splitting on every invalid file-name character and joining the pieces removes those
            // characters.
            return string.Concat(filename.Split(Path.GetInvalidFileNameChars()));
        }
        private static bool MySslCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // If the server certificate is valid, accept it.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        public async Task<int> Retrieve(JObject emailImap, string password, int? uniqueId)
        {

            using (var client = new ImapClient())
            {
                client.ServerCertificateValidationCallback = MySslCertificateValidationCallback;
                // Connects on port 993 with SSL enabled. The certificate is accepted only when the
                // callback above reports no policy errors.
                await client.ConnectAsync(emailImap["server"].ToString(), 993, true);
                await client.AuthenticateAsync(emailImap["email"].ToString(), password);

                var inbox = client.Inbox;
                await inbox.OpenAsync(FolderAccess.ReadWrite);

                logger.Info($"Total messages: {inbox.Count}, Recent messages: {inbox.Recent}");

                // Tracks the largest UID processed. If nothing is fetched it stays at
                // UniqueId.MinValue, and that value's Id is returned.
                var maxId = UniqueId.MinValue;

                UniqueIdRange range;
                IList<IMessageSummary> fetched;
                UniqueId fromUniqueId = UniqueId.MinValue;
                // A last UID of 41 gives a range of 42 through the maximum UID. With no value, the
                // range starts at the lowest UID.
                if (uniqueId.HasValue)
                    fromUniqueId = new UniqueId((uint)(uniqueId + 1));
                range = new UniqueIdRange(fromUniqueId, UniqueId.MaxValue);
                fetched = await inbox.FetchAsync(range, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope);

                var folderName = emailImap["path"].ToString();
                var path = AppDomain.CurrentDomain.BaseDirectory;
                if (!Directory.Exists(Path.Combine(path, folderName)))
                {
                    var dir = Directory.CreateDirectory(Path.Combine(path, folderName));
                    logger.Debug("download directory:" + dir.FullName);
                }
                foreach (var summary in fetched)
                {
                    // Any summary below the start is only logged. It still raises maxId, so the
                    // returned UID does not go below it.
                    if (summary.UniqueId < fromUniqueId)
                    {
                        logger.Info($"Skipped {summary.UniqueId}: {summary.Envelope.From} {summary.Envelope.Subject}");
                        if (summary.UniqueId > maxId)
                            maxId = summary.UniqueId;
                        continue;
                    }

                    logger.Info($"[summary] {summary.UniqueId}: {summary.Envelope.From} {summary.Envelope.Subject}");

                    MimeMessage message = await inbox.GetMessageAsync(summary.UniqueId);

                    foreach (var attachment in message.Attachments)
                    {
                        var filename = getFilename(summary, attachment);

                        // Existing files are left as they are, so a rerun over the same messages
                        // does not overwrite earlier downloads.
                        if (!File.Exists(Path.Combine(path, folderName, filename)))
                        {
                            try
                            {
                                using (var stream = File.Create(Path.Combine(path, folderName, filename)))
                                {
                                    // An attached message (message/rfc822) is written out whole.
                                    // Other parts are decoded from their transfer encoding into
                                    // raw bytes.
                                    if (attachment is MimeKit.MessagePart)
                                    {
                                        var rfc822 = (MimeKit.MessagePart)attachment;
                                        rfc822.Message.WriteTo(stream);
                                    }
                                    else
                                    {
                                        var part = (MimeKit.MimePart)attachment;
                                        part.Content.DecodeTo(stream);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // The message is fetched again next run: its partial file goes, and the UID returned is the one before it.
                                logger.Error(e);
                                if (File.Exists(Path.Combine(path, folderName, filename))) File.Delete(Path.Combine(path, folderName, filename));
                                client.Disconnect(true);
                                // For example, a failure while saving UID 57 returns 56, and the
                                // next call then starts its range at 57 again.
                                return (int)summary.UniqueId.Id - 1;
                            }
                        }
                    }


                    // Only messages without attachments fall through to saving image body parts.
                    if (message.Attachments.Count() == 0)
                    {
                        foreach (var image in message.BodyParts.OfType<MimeKit.MimePart>().ToList().Where(x => x.ContentType.MediaType == "image").ToList())
                        {
                            // A fresh GUID in the name keeps images that share a part name, or
                            // that were saved on an earlier run, from clashing, since this path
                            // does no existence check.
                            var guid = Guid.NewGuid().ToString();

                            var filename = getFilename(summary, image, guid);

                            using (var stream = File.Create(Path.Combine(path, folderName, filename)))
                            {
                                image.Content.DecodeTo(stream);
                            }
                        }
                    }

                    // maxId rises only after every file for this message has been written.
                    if (summary.UniqueId > maxId)
                        maxId = summary.UniqueId;
                }
                client.Disconnect(true);
                return (int)maxId.Id;
            }
        }

    }
}
