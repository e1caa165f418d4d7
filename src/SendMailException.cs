using System;

namespace Rendario.Mail
{
    /// <summary>A failure to send mail, with its category.</summary>
    public class SendMailException : Exception
    {
        /// <summary>Gets the category of the failure.</summary>
        public SendMailErrorCategory Category { get; }

        /// <summary>Creates the exception.</summary>
        public SendMailException(SendMailErrorCategory category, string message)
            : this(category, message, null)
        {
        }

        /// <summary>Creates the exception.</summary>
        public SendMailException(SendMailErrorCategory category, string message, Exception innerException)
            : base(message, innerException)
        {
            Category = category;
        }
    }
}
