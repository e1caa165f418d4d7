namespace Rendario.Mail
{
    /// <summary>The format of a message body.</summary>
    public enum MessageBodyFormat
    {
        Text,
        Html
    }
}
