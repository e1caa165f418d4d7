using System.Net.Mail;

namespace Rendario.Mail
{
    /// <summary>An email message to send.</summary>
    public class MailMessage
    {
        /// <summary>Gets or sets the subject.</summary>
        public string Subject { get; set; }
        /// <summary>Gets or sets the body.</summary>
        public string Body { get; set; }
        /// <summary>Gets or sets the format of the body.</summary>
        public MessageBodyFormat BodyFormat { get; set; }
        /// <summary>Gets the recipients.</summary>
        public MailAddressCollection Recipients { get; } = new MailAddressCollection();
    }
}
