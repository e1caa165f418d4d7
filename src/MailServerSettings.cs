namespace Rendario.Mail
{
    /// <summary>The settings of a mail server.</summary>
    public class MailServerSettings
    {
        /// <summary>Gets or sets the host name, optionally with a port.</summary>
        public string Address { get; set; }
        /// <summary>Gets or sets whether the server requires authentication.</summary>
        public bool AuthenticationRequired { get; set; }
        /// <summary>Gets or sets the time out in seconds.</summary>
        public int TimeoutSeconds { get; set; }
    }
}
