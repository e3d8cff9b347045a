namespace EASendMail
{
    /// <summary>
    /// A MIME part as the message builder and parser see it: MimePart2 for bodies and containers,
    /// Attachment for attached files.
    /// </summary>
    public interface IMimePartPtr
    {
        HeaderCollection2 Headers { get; }
        MimePartCollection2 MimeParts { get; }
        string Boundary { get; set; }
        string Charset { set; }
        string ContentID { get; }
        byte[] EncodedContent { get; }
        int EncodedLength { get; }
        bool IsBodyText { get; }
        string Name { get; }
        string ReportType { set; }
        string Source { get; }
        BodyEncoding TransferEncoding { set; }
        byte[] UnencodeContent { get; set; }
    }

    // Marker interfaces of the public classes; nothing is called through them.
    internal interface ISmtpClient { }
    internal interface ISmtpMail { }
    internal interface ISmtpMailFactory { }
    internal interface ISmtpServer { }
    internal interface IMailAddress { }
    internal interface IAddressCollection { }
    internal interface IAddressCollectionFactory { }
    internal interface IAttachment { }
    internal interface ICertificate { }
    internal interface IHeaderCollection { }
    internal interface IHeaderItem { }
    internal interface IMimePartCollection { }
    internal interface IStatusInfo { }
    internal interface IProgressInfo { }
    internal interface ISendResult { }
}
