// Stands in for the platform's mail sender: System.Net.Mail writes each mail as a .eml file into
// the folder that the setting IAS_MAIL_PICKUP names (an environment variable). An address that it
// cannot read throws, as does a missing folder.
using System;
using System.Net.Mail;
using ApplicationSuite.Base.Library;

namespace ApplicationSuite.Core.Mail
{
    public class SvMailSender : IDisposable
    {
        private const string DEFAULT_SENDER = "reports@localhost";

        private readonly SmtpClient _client = new SmtpClient
        {
            DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory,
            PickupDirectoryLocation = Environment.GetEnvironmentVariable("IAS_MAIL_PICKUP")
        };

        /// <summary>
        /// Recipients are separated by commas or semicolons; an empty sender is DEFAULT_SENDER.
        /// </summary>
        public void SendMail(string recipients, string subject, string body, string attachmentPath, string from)
        {
            using (var message = new MailMessage(from.IsNullOrEmpty() ? DEFAULT_SENDER : from, recipients.Replace(';', ','), subject, body))
            {
                if (attachmentPath.IsNotNullOrEmpty()) message.Attachments.Add(new Attachment(attachmentPath));
                _client.Send(message);
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
