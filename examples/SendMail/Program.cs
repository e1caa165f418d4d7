/*
 * Sends one message built from positional arguments (server, domain, user, password, recipient
 * string, subject, body, then attachment paths) through ExchangeSender, returning 0 on success and
 * 1 with the category and text of a SendMailException; any other exception propagates.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Rendario.Mail.Examples
{
    /// <summary>Sends a message: server domain user password recipients subject body [files...].</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var server = new MailServerSettings { Address = args[0], AuthenticationRequired = true, TimeoutSeconds = 30 };
            // Protected for the current user with no entropy, the form CryptoString.Decode
            // reverses.
            var stored = ProtectedData.Protect(Encoding.UTF8.GetBytes(args[3]), null, DataProtectionScope.CurrentUser);
            var credentials = new Credentials { Domain = args[1], Username = args[2], EncodedPassword = Convert.ToBase64String(stored) };
            var message = new MailMessage { Subject = args[5], Body = args[6] };
            message.Recipients.Add(args[4]);
            // Files are read lazily, when ToArray runs inside the try.
            var attachments = args.Skip(7).Select(file => new Attachment { Name = Path.GetFileName(file), Data = File.ReadAllBytes(file) });
            try
            {
                new ExchangeSender(new ExchangeBindingFactory()).SendMail(message, server, credentials, attachments.ToArray());
                Console.WriteLine("Sent.");
                return 0;
            }
            catch (SendMailException exception)
            {
                Console.WriteLine("{0}: {1}", exception.Category, exception.Message);
                return 1;
            }
        }
    }
}
