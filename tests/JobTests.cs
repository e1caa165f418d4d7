/*
 * Runs ExchangeSender end to end against a local EWS server script started as a child process,
 * then inspects the message files that script writes to a temporary maildrop folder. xUnit makes a
 * new instance for each test, so each test gets its own server and folder, and Dispose kills the
 * process and deletes the folder. Send builds protected credentials and returns the delivered
 * file's text; Fail swaps in a throwing factory to check how exceptions are categorized.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Rendario.Mail.ExchangeService;
using Xunit;

namespace Rendario.Mail.Tests
{
    /// <summary>Runs the jobs against the stand-in Exchange server.</summary>
    public sealed class JobTests : IDisposable
    {
        private readonly string maildrop = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process server;
        private readonly string address;

        public JobTests()
        {
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/exchange/server.py");
            // Port 0 lets the system choose a free port; the domain, user and password given here
            // must match the defaults in Send.
            var arguments = $"\"{script}\" --port 0 --maildrop \"{maildrop}\" --user \"CORP\\alice\" --password secret";
            server = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            address = new Uri(server.StandardOutput.ReadLine().Split(' ')[2]).Authority;
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(maildrop, true);
        }

        [Fact]
        public void SendsMessageWithoutAttachments()
        {
            // MailAddressCollection.Add splits a comma-separated list, so this one string yields
            // two recipients.
            var message = Message("Ann <ann@example.com>, Bob <bob@example.com>");
            message.BodyFormat = MessageBodyFormat.Html;
            var eml = Send(message);
            Assert.Contains("To: Ann <ann@example.com>, Bob <bob@example.com>", eml);
            Assert.Contains("Subject: Report", eml);
            Assert.Contains("Content-Type: text/html", eml);
            Assert.Contains("<p>Figures</p>", eml);
        }

        [Fact]
        public void SendsMessageWithAttachments()
        {
            var attachments = new[] { new Attachment { Name = "a.csv", Data = new byte[] { 1, 2 } }, new Attachment { Name = "b.bin", Data = new byte[] { 0, 255 } } };
            var eml = Send(Message(), attachments);
            foreach (var attachment in attachments)
            {
                Assert.Contains($"filename=\"{attachment.Name}\"", eml);
                // Content is checked in Base64, so the bytes 1,2 must appear as AQI= and 0,255 as
                // AP8=.
                Assert.Contains(Convert.ToBase64String(attachment.Data), eml);
            }
        }

        [Fact]
        public void SignInWithAWrongPasswordFailsAndDeliversNothing()
        {
            Assert.Throws<SendMailException>(() => Send(Message(), password: "wrong"));
            // Send throws before reading the folder, so this checks separately that the failed
            // sign-in left no file.
            Assert.Empty(Directory.GetFiles(maildrop));
        }

        [Fact]
        public void ReportsFailuresByCategory()
        {
            var refused = Assert.Throws<SendMailException>(() => Send(new MailMessage()));
            Assert.Equal(SendMailErrorCategory.Sending, refused.Category);
            Assert.Contains("At least one recipient is required", refused.Message);

            // The listener is started but never accepts, so a connection is made and no reply
            // comes, and the one-second timeout fires.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var silentAddress = "localhost:" + ((IPEndPoint)silent.LocalEndpoint).Port;
            var timedOut = Assert.Throws<SendMailException>(() => Send(Message(), to: silentAddress, timeoutSeconds: 1));
            Assert.Equal(SendMailErrorCategory.Connectivity, timedOut.Category);
            Assert.Contains("timed out", timedOut.Message);
            silent.Stop();
            // After Stop the port is closed, so the connection is refused rather than timing out,
            // and this is still classed as Connectivity.
            Assert.Equal(SendMailErrorCategory.Connectivity, Assert.Throws<SendMailException>(() => Send(Message(), to: silentAddress)).Category);

            // Under Mono a real 401 or 502 has no status text, so a test double throws .NET Framework's.
            Assert.Equal(SendMailErrorCategory.Authentication, Fail(new WebException("The request failed with HTTP status 401: Unauthorized.")).Category);
            Assert.Equal(SendMailErrorCategory.Connectivity, Fail(new WebException("The request failed with HTTP status 502: Bad Gateway.")).Category);
            var cause = new InvalidOperationException();
            var unknown = Fail(cause);
            Assert.Equal(SendMailErrorCategory.Unknown, unknown.Category);
            // An unrecognized exception is kept as the inner exception of an Unknown failure.
            Assert.Same(cause, unknown.InnerException);
        }

        [Fact]
        public void RejectsNullArguments()
        {
            // Each check compares the ParamName reported for the missing argument.
            Assert.Equal("inFactory", NullArgument(() => new ExchangeSender(null)));
            var sender = new ExchangeSender(new ExchangeBindingFactory());
            Assert.Equal("message", NullArgument(() => sender.SendMail(null, new MailServerSettings(), new Credentials(), null)));
            Assert.Equal("server", NullArgument(() => sender.SendMail(Message(), null, new Credentials(), null)));
            Assert.Equal("credentials", NullArgument(() => sender.SendMail(Message(), new MailServerSettings(), null, null)));
        }

        private static string NullArgument(Action action) => Assert.Throws<ArgumentNullException>(action).ParamName;

        private static MailMessage Message(string recipients = "ann@example.com")
        {
            var message = new MailMessage { Subject = "Report", Body = "<p>Figures</p>" };
            message.Recipients.Add(recipients);
            return message;
        }

        private static SendMailException Fail(Exception exception)
        {
            // FailingFactory throws the given exception from GetBinding, so the category comes
            // from how ExchangeSender maps that exception.
            var sender = new ExchangeSender(new FailingFactory { Exception = exception });
            return Assert.Throws<SendMailException>(() => sender.SendMail(Message(), new MailServerSettings(), new Credentials(), null));
        }

        private string Send(MailMessage message, Attachment[] attachments = null, string password = "secret", string to = null, int timeoutSeconds = 10)
        {
            // A non-null to overrides the script's address, which lets tests aim at a port with no
            // server.
            var settings = new MailServerSettings { Address = to ?? address, AuthenticationRequired = true, TimeoutSeconds = timeoutSeconds };
            var stored = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            var credentials = new Credentials { Domain = "CORP", Username = "alice", EncodedPassword = Convert.ToBase64String(stored) };
            new ExchangeSender(new ExchangeBindingFactory()).SendMail(message, settings, credentials, attachments);
            // Reads only the first file; each test's folder is fresh and receives at most one
            // successful send.
            return File.ReadAllText(Directory.GetFiles(maildrop)[0]);
        }

        /// <summary>A binding factory that throws the given exception.</summary>
        private class FailingFactory : IExchangeBindingFactory
        {
            public Exception Exception;

            public IExchangeService GetBinding(ExchangeBindingData bindingData) => throw Exception;
        }
    }
}
