namespace Rendario.Mail
{
    /// <summary>The account used to sign in to a mail server.</summary>
    public class Credentials
    {
        /// <summary>Gets or sets the domain.</summary>
        public string Domain { get; set; }
        /// <summary>Gets or sets the name of the user.</summary>
        public string Username { get; set; }
        /// <summary>Gets or sets the password, protected as CryptoString decodes it.</summary>
        public string EncodedPassword { get; set; }
    }
}
