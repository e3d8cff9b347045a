namespace EASendMail
{
    /// <summary>
    /// Holds no state; it only satisfies the certificate slot each address carries.
    /// </summary>
    internal sealed class Certificate2 : ICertificate
    {
        public Certificate2()
        { }
    }
}
