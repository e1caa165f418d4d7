namespace Rendario.Mail
{
    /// <summary>
    /// Defines the data needed to create an Exchange binding.
    /// </summary>
    public class ExchangeBindingData
    {
        /// <summary>
        /// Gets or sets the server.
        /// </summary>
        /// <value>
        /// The server.
        /// </value>
        public string Server { get; set; }
        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        /// <value>
        /// The domain.
        /// </value>
        public string Domain { get; set; }
        /// <summary>
        /// Gets or sets the name of the user.
        /// </summary>
        /// <value>
        /// The name of the user.
        /// </value>
        public string UserName { get; set; }
        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string Password { get; set; }
        /// <summary>
        /// Gets or sets the time out in milliseconds.
        /// </summary>
        /// <value>
        /// The time out.
        /// </value>
        public int TimeOut { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="ExchangeBindingData" /> class.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="credentials">The credentials.</param>
        public ExchangeBindingData(MailServerSettings server, Credentials credentials)
        {
            // Both arguments are dereferenced below, so null is rejected here rather than
            // surfacing as a NullReferenceException.
            Checker.CheckNotNull(server, "server");
            Checker.CheckNotNull(credentials, "credentials");
            Server = server.Address;
            Domain = credentials.Domain;
            UserName = credentials.Username;
            // The password is filled in only when the server requires authentication; otherwise it
            // stays null.
            if (server.AuthenticationRequired)
            {
                // An empty or missing encoded password becomes an empty string instead of being
                // passed to the decoder.
                Password = string.IsNullOrEmpty(credentials.EncodedPassword) ?
                    "" :
                    CryptoString.Decode(credentials.EncodedPassword);
            }
            // The binding timeout is in milliseconds, so 30 seconds becomes 30000; a very large
            // seconds value overflows the int.
            TimeOut = server.TimeoutSeconds * 1000;
        }
    }
}
