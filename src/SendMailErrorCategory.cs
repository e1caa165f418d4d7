namespace Rendario.Mail
{
    /// <summary>The category of a failure to send mail.</summary>
    public enum SendMailErrorCategory
    {
        Unknown,
        Connectivity,
        Authentication,
        Sending
    }
}
