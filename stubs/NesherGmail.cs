// Stand-in for the maker's NesherGmail mail library, which no registry serves: the message is built
// with System.Net.Mail and delivered as an .eml file into the folder set by MailPickupFolder.
using System.Configuration;
using System.Net.Mail;

namespace NesherGmail
{
    public class NesherGmailCls
    {
        public static void Send(string to, string subject, string body, string attachment)
        {
            using (var message = new MailMessage("PelteVio@localhost", to, subject, body))
            using (var client = new SmtpClient())
            {
                if (attachment != null)
                {
                    message.Attachments.Add(new Attachment(attachment));
                }
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = ConfigurationManager.AppSettings["MailPickupFolder"];
                client.Send(message);
            }
        }
    }
}
