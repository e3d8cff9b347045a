using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using EASendMail;

namespace SendExample
{
    /// <summary>
    /// Composes a message and sends it over SMTP:
    /// SendExample host port from to subject body [attachment-file]
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: SendExample host port from to subject body [attachment-file]");
                return 2;
            }

            // The library's trial key, in the form in which its licence check holds it.
            string trialKey = Encoding.ASCII.GetString(Convert.FromBase64String("VHJ5SXQ="));
            SmtpMailMessage mail = new SmtpMailMessage(trialKey);
            mail.From = new MailAddress2(args[2]);
            mail.To = new AddressCollection(args[3]);
            mail.Subject = args[4];
            mail.TextBody = args[5];
            if (args.Length > 6)
            {
                mail.AddAttachment(Path.GetFileName(args[6]), File.ReadAllBytes(args[6]));
            }

            SmtpConnection smtp = new SmtpConnection();
            try
            {
                await smtp.SendMailAsync(new ServerConfig(args[0], int.Parse(args[1])), mail);
                Console.WriteLine(smtp.SmtpConversation);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                Console.Error.WriteLine("LastErrorMessage: " + smtp.LastErrorMessage);
                return 1;
            }
        }
    }
}
