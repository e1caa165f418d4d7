namespace Rendario.Mail
{
    /// <summary>A file attached to a message.</summary>
    public class Attachment
    {
        /// <summary>Gets or sets the file name.</summary>
        public string Name { get; set; }
        /// <summary>Gets or sets the file content.</summary>
        public byte[] Data { get; set; }
    }
}
