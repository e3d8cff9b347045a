/*
 * Public option enumerations: delivery notification, header and body transfer encodings, HTML
 * import and convert options, priority, quote style, encoding kind, send protocol, authentication,
 * connection type and proxy type. In DsnNotify and HtmlImportOptions, the non-zero values are
 * distinct powers of two, so values combined with OR stay distinguishable.
 */
using Windows.Foundation.Metadata;

namespace EASendMail
{
    [Version(117964807u)]
    public enum DsnNotify : int
    {
        None = 0,
        OnSuccess = 2,
        OnFailure = 4,
        Delay = 8,
        Never = 16,
    }

    /// <summary>
    /// Attachment.HeaderEncoding uses this type when encoding header text. It is separate from
    /// BodyEncoding, which governs the body's Content-Transfer-Encoding.
    /// </summary>
    [Version(117964807u)]
    public enum TransferEncoding : int
    {
        EncodingAuto = 0,
        EncodingQuotedPrintable = 1,
        EncodingBase64 = 2,
        EncodingNone = 3,
    }

    [Version(117964807u)]
    public enum HtmlImportOptions : int
    {
        NoOptions = 0,
        ImportLocalPictures = 1,
        ImportHttpPictures = 2,
        ImportCss = 4,
        ErrorThrowException = 8,
    }

    [Version(117964807u)]
    public enum HtmlConvertOptions : int
    {
        NoOptions = 0,
        ConvertHtmlToText = 1,
    }

    [Version(117964807u)]
    public enum MailPriority : int
    {
        Normal = 0,
        High = 1,
        Low = 2,
    }

    [Version(117964807u)]
    public enum QuoteStyle : int
    {
        EASendMailStyle = 0,
        OutlookExpressStyle = 1,
        OutlookStyle = 2,
    }

    /// <summary>
    /// Attachment passes EncodingText when it quoted-printable-encodes a body.
    /// </summary>
    [Version(117964807u)]
    public enum EncodingKind : int
    {
        EncodingText = 0,
        EncodingBinary = 1,
        EncodingHeader = 2,
    }

    [Version(117964807u)]
    public enum SendProtocol : int
    {
        SMTP = 0,
        ExchangeEWS = 1,
        ExchangeWebDav = 2,
        GmailApi = 3,
    }

    [Version(117964807u)]
    public enum AuthType : int
    {
        AuthAuto = 0,
        AuthLogin = 1,
        AuthPlain = 2,
        AuthCRAM5 = 3,
        AuthNTLM = 4,
        AuthMSN = 5,
        XOAUTH2 = 6,
    }

    [Version(117964807u)]
    public enum ConnectionType : int
    {
        ConnectNormal = 0,
        ConnectSSLAuto = 1,
        ConnectSTARTTLS = 2,
        ConnectDirectSSL = 3,
        ConnectTryTLS = 4,
    }

    [Version(117964807u)]
    public enum ProxyType : int
    {
        Socks4 = 0,
        Socks5 = 1,
        Http = 2,
    }

    /// <summary>
    /// The Attachment.TransferEncoding setter keeps only 8bitNoWrap, QuotedPrintable and Base64;
    /// 7bit and 8bit are stored only by UnencodeContent when it decodes received content.
    /// </summary>
    [Version(117964807u)]
    public enum BodyEncoding : int
    {
        Encoding7bit = 0,
        Encoding8bit = 1,
        EncodingQuotedPrintable = 2,
        EncodingBase64 = 3,
        Encoding8bitNoWrap = 4,
    }
}
