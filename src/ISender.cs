namespace Rendario.Mail
{
    /// <summary>Sends email messages through a mail server.</summary>
    public interface ISender
    {
        /// <summary>Sends the message and its attachments.</summary>
        void SendMail(MailMessage message, MailServerSettings server, Credentials credentials, Attachment[] attachments);
    }
}
