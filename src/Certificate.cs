/*
 * Declares an empty certificate type with a parameterless constructor.
 */
namespace EASendMail
{
    public sealed partial class Certificate : ICertificate
    {
        public Certificate()
        { }
    }
}
