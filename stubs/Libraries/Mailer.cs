// Stand-in for the outside Mailer.NET library (not served by any registry): the members that
// Functions/EmailAtualizador calls. Sends through System.Net.Mail.SmtpClient, which takes the
// standard <system.net><mailSettings> of the application's config.
using System;
using System.Collections.Generic;
using System.Net.Mail;

namespace Mailer.NET.Mailer
{
    public enum EmailContentType { HTML, Text }

    public class Contact
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public class SendResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    public class Email
    {
        private readonly EmailContentType contentType;

        public Email(EmailContentType contentType)
        {
            this.contentType = contentType;
        }

        public Contact From { get; set; }
        public List<Contact> To { get; set; } = new List<Contact>();
        public string Subject { get; set; }
        public string Message { get; set; }

        public SendResult Send()
        {
            try
            {
                using var message = new MailMessage
                {
                    From = new MailAddress(From.Email, From.Name),
                    Subject = Subject,
                    Body = Message,
                    IsBodyHtml = contentType == EmailContentType.HTML
                };
                foreach (var contact in To)
                    message.To.Add(new MailAddress(contact.Email, contact.Name ?? ""));
                using var client = new SmtpClient();
                client.Send(message);
                return new SendResult { Success = true };
            }
            catch (Exception e)
            {
                return new SendResult { Success = false, Error = e.Message };
            }
        }
    }
}
