/*
 * Tests the notification mails of the running service against a local SMTP listener. SmtpListener
 * accepts connections on background threads. It answers each command with a fixed reply, parses
 * every DATA block into a MimeMessage with MimeKit and stores it under a lock. NotificationTests
 * start a RunningService with setting tuples and wait with Net.WaitUntil for mails in
 * service.Smtp. They then compare sender, recipient, subject and fragments of the HTML body. They
 * cover the startup mail, the result mail of a single document passed to IDocumentFinisher, and
 * the single mail sent once every document of a group has been finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Contracts;
using MimeKit;
using Xunit;

namespace MobilePrint.Tests
{
    /// <summary>A plain SMTP listener on a free loopback port that keeps every message handed to it.</summary>
    internal sealed class SmtpListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port, which the constructor reads back.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Serving threads add to this list under its lock. Messages returns a copy taken under
        /// that lock, so callers can count and index it without racing those threads.
        /// </summary>
        private readonly List<MimeMessage> messages = new List<MimeMessage>();
        /// <summary>
        /// The same encoding serves the reader, the writer and the conversion of the collected DATA
        /// text back into bytes for MimeKit.
        /// </summary>
        private static readonly Encoding bytes = Encoding.GetEncoding(28591);

        public int Port { get; }

        public List<MimeMessage> Messages { get { lock (messages) return messages.ToList(); } }

        public SmtpListener()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Background threads do not keep the test process alive after the tests finish.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The loop ends when Stop makes AcceptTcpClient throw; both exception types are taken as
        /// that signal.
        /// </summary>
        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// A minimal SMTP dialogue: a greeting, then 250 for every command except DATA and QUIT. No
        /// command is checked beyond its first word.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream(), bytes))
            using (var writer = new StreamWriter(client.GetStream(), bytes) { AutoFlush = true, NewLine = "\r\n" })
            {
                writer.WriteLine("220 localhost");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The verb is the text before the first space, upper-cased, so "quit" and
                    // "data" are recognised too.
                    var verb = line.Split(' ')[0].ToUpperInvariant();
                    if (verb == "QUIT")
                    {
                        writer.WriteLine("221 bye");
                        return;
                    }

                    if (verb != "DATA")
                    {
                        writer.WriteLine("250 OK");
                        continue;
                    }

                    writer.WriteLine("354 end with .");
                    var data = new StringBuilder();
                    // Collects lines up to a lone dot and removes one leading dot from dot-stuffed
                    // lines, so "..x" is stored as ".x". If the connection closes first, the
                    // collected part is still parsed.
                    while ((line = reader.ReadLine()) != null && line != ".")
                        data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                    lock (messages)
                        messages.Add(MimeMessage.Load(new MemoryStream(bytes.GetBytes(data.ToString()))));
                    writer.WriteLine("250 OK");
                }
            }
        }

        /// <summary>
        /// Stopping ends the accept loop; connections already open keep being served.
        /// </summary>
        public void Dispose() => listener.Stop();
    }

    /// <summary>Notification mails through the finisher chain, MailSender, MailBuilder and SmtpHelper.</summary>
    public class NotificationTests
    {
        private static readonly string webInterface = $"HEADER https://{Dns.GetHostEntry("127.0.0.1").HostName}:9443/end-user/ui<br/><br/>";

        /// <summary>
        /// A startup mail is expected only when the switch is true, the sender address contains an
        /// @, the server is set and an administrator address is given.
        /// </summary>
        [Theory]
        [InlineData("true", "mps@example.com", "127.0.0.1", "admin@example.com", true)]
        [InlineData("false", "mps@example.com", "127.0.0.1", "admin@example.com", false)]
        [InlineData("true", "mps", "127.0.0.1", "admin@example.com", false)]
        [InlineData("true", "mps@example.com", "", "admin@example.com", false)]
        [InlineData("true", "mps@example.com", "127.0.0.1", null, false)]
        public void StartupMailGoesToTheAdministratorWhenSwitchedOnAndSendingIsConfigured(string sendAfterStartup, string from, string server, string admin, bool sent)
        {
            using (var service = new RunningService(false, ("send-email-after-startup", sendAfterStartup), ("mailfrom", from), ("mailserver", server), ("adminEmail", admin)))
            {
                service.Start();

                // A positive case waits up to 10 s for a mail. A negative case passes if nothing
                // arrives within 1.5 s.
                Assert.Equal(sent, Net.WaitUntil(() => service.Smtp.Messages.Count > 0, sent ? 10000 : 1500));
                if (!sent)
                    return;
                var mail = service.Smtp.Messages.Single();
                Assert.Equal(("mps@example.com", "admin@example.com", "STARTING"), (mail.From.ToString(), mail.To.ToString(), mail.Subject));
                Assert.Contains($"hostname: {Dns.GetHostEntry("127.0.0.1").HostName}</p>", mail.HtmlBody);
                Assert.Contains("send-email-after-startup", mail.HtmlBody);
                Assert.Contains("<p>FOOTER<br/></p>", mail.HtmlBody);
            }
        }

        /// <summary>
        /// Builds a finished document with fixed metadata. PrintInformation is set only when a
        /// print result is given, and it copies that result.
        /// </summary>
        private static DocumentToPrint Document(RunningService service, string name, DocumentSourceType source, AuthenticationResult authentication,
            ConversionResult conversion, bool? printed, Guid group, int inGroup = 1)
        {
            var metadata = new Metadata { FileName = name, OriginalSubject = "Quarterly", Email = "jan@example.com", User = "jan", GroupId = group, NumberOfDocumentsInGroup = inGroup };
            return new DocumentToPrint("jan", Path.Combine(service.Spool, name), metadata, conversion, source: source)
            {
                AuthenticationResult = authentication,
                PrintResult = printed,
                PrintInformation = printed == null ? null : new PrintInfo(printed.Value, "127.0.0.1", true, printed.Value, 1)
            };
        }

        /// <summary>
        /// Each outcome maps to its texts. Mailed documents are answered with "RE: " and the
        /// original subject, other sources with "RE: " and the file name. A success that did not
        /// come by mail sends nothing.
        /// </summary>
        [Theory]
        [InlineData(DocumentSourceType.Email, AuthenticationResult.Accepted, ConversionResult.Success, true, "RE: Quarterly",
            "SEND-OK<br/><br/>LIST-HEADER<br/><br/><ul><li>report.pdf JOB-OK</li></ul><br/>FORCED BW, DUPLEX<br/><br/>LIST-FOOTER<br/><br/>FOOTER")]
        [InlineData(DocumentSourceType.Email, AuthenticationResult.Accepted, ConversionResult.Success, false, "RE: Quarterly",
            "<ul><li><font color='red'>report.pdf JOB-SEND-FAILED</font></li></ul><br/>FORCED BW<br/><br/>LIST-FOOTER")]
        [InlineData(DocumentSourceType.Email, AuthenticationResult.Accepted, ConversionResult.Unsuccesfull, null, "RE: Quarterly",
            "<ul><li><font color='red'>report.pdf JOB-PROCESSING-FAILED</font></li></ul><br/>LIST-FOOTER")]
        [InlineData(DocumentSourceType.Email, AuthenticationResult.Accepted, ConversionResult.Unknown, null, "RE: Quarterly",
            "<ul><li><font color='red'>report.pdf JOB-PROCESSING-FAILED</font></li></ul><br/>LIST-FOOTER")]
        [InlineData(DocumentSourceType.Email, AuthenticationResult.Refused, ConversionResult.Unknown, null, "RE: Quarterly", "<br/><br/>AUTH-FAILED<br/><br/>FOOTER")]
        [InlineData(DocumentSourceType.Email, AuthenticationResult.DuplicateUser, ConversionResult.Unknown, null, "RE: Quarterly", "<br/><br/>DUPLICATE<br/><br/>FOOTER")]
        [InlineData(DocumentSourceType.Email, AuthenticationResult.ConnectionFailure, ConversionResult.Unknown, null, "RE: Quarterly", "<br/><br/>MAIL-SEND-FAILED<br/><br/>FOOTER")]
        [InlineData(DocumentSourceType.Unknown, AuthenticationResult.Refused, ConversionResult.Unknown, null, "RE: report.pdf", "<br/><br/>AUTH-FAILED<br/><br/>FOOTER")]
        [InlineData(DocumentSourceType.Unknown, AuthenticationResult.Accepted, ConversionResult.Success, true, null, null)]
        public void ResultMailOfOneDocumentCarriesTheTextsOfItsOutcome(DocumentSourceType source, AuthenticationResult authentication,
            ConversionResult conversion, bool? printed, string subject, string body)
        {
            using (var service = new RunningService(false))
            {
                service.Start();

                // The document goes straight to the finisher chain, with no download or conversion
                // before it.
                service.Container.Resolve<IDocumentFinisher>().Finish(Document(service, "report.pdf", source, authentication, conversion, printed, Guid.NewGuid()));

                Assert.Equal(body != null, Net.WaitUntil(() => service.Smtp.Messages.Count > 0, body != null ? 10000 : 1500));
                if (body == null)
                    return;
                // Single also confirms that exactly one mail was sent.
                var mail = service.Smtp.Messages.Single();
                Assert.Equal(("mps@example.com", "jan@example.com", subject), (mail.From.ToString(), mail.To.ToString(), mail.Subject));
                Assert.StartsWith("<html><head><title>Mobile Print Server report.</title></head><body>" + webInterface, mail.HtmlBody);
                Assert.Contains(body, mail.HtmlBody);
            }
        }

        [Fact]
        public void GroupResultIsMailedOnceWithTheFinishedDocumentsBeforeTheFailedOnesOfThoseThatQualify()
        {
            using (var service = new RunningService(false))
            {
                service.Start();
                var finisher = service.Container.Resolve<IDocumentFinisher>();
                var group = Guid.NewGuid();

                // Two of the three documents of the group are finished, so no mail may go out yet.
                finisher.Finish(Document(service, "b.pdf", DocumentSourceType.Email, AuthenticationResult.Accepted, ConversionResult.Success, true, group, 3));
                finisher.Finish(Document(service, "c.pdf", DocumentSourceType.Email, AuthenticationResult.Accepted, ConversionResult.Success, false, group, 3));
                Assert.False(Net.WaitUntil(() => service.Smtp.Messages.Count > 0, 1000));
                // The third finished document completes the group of three, which triggers exactly
                // one mail. In it, a and b, which printed, are listed before c, which failed.
                finisher.Finish(Document(service, "a.pdf", DocumentSourceType.Email, AuthenticationResult.Accepted, ConversionResult.Success, true, group, 3));

                Assert.True(Net.WaitUntil(() => service.Smtp.Messages.Count > 0));
                Assert.False(Net.WaitUntil(() => service.Smtp.Messages.Count > 1, 1000));
                Assert.Contains("<ul><li>a.pdf JOB-OK</li><li>b.pdf JOB-OK</li><li><font color='red'>c.pdf JOB-SEND-FAILED</font></li></ul>",
                    service.Smtp.Messages.Single().HtmlBody);

                // Not submitted by mail: the success is not mailed, the failure is once the group is complete.
                var folderGroup = Guid.NewGuid();
                // Two documents submitted from a folder: the printed one is left out of the mail,
                // and the failed one is mailed once both are finished.
                finisher.Finish(Document(service, "d.pdf", DocumentSourceType.Folder, AuthenticationResult.Accepted, ConversionResult.Success, true, folderGroup, 2));
                finisher.Finish(Document(service, "e.pdf", DocumentSourceType.Folder, AuthenticationResult.Accepted, ConversionResult.Success, false, folderGroup, 2));

                Assert.True(Net.WaitUntil(() => service.Smtp.Messages.Count > 1));
                // This is the second mail received, after the group mail above.
                Assert.Contains("<ul><li><font color='red'>e.pdf JOB-SEND-FAILED</font></li></ul>", service.Smtp.Messages[1].HtmlBody);
            }
        }
    }
}
