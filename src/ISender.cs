namespace Rendario.Mail
{
    /// <summary>Sends email messages through a mail server.</summary>
    public interface ISender
    {
        /// <summary>Sends the message, with its attachments, through the server.</summary>
        void SendMail(MailMessage message, MailServerSettings server, Credentials credentials, Attachment[] attachments);
    }
}
