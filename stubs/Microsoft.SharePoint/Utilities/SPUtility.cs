// Stand-in for SharePoint: SPUtility's mail, sent through System.Net.Mail with the program's mail settings
// (its config's system.net/mailSettings: a pickup folder by default, so each mail lands as an .eml file).
using System;
using System.Configuration;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>Whether the posted form carries the page's form digest.</summary>
        public static bool ValidateFormDigest()
        {
            System.Web.HttpContext context = System.Web.HttpContext.Current;
            return context != null && context.Request.Form[Microsoft.SharePoint.WebControls.FormDigest.FieldName] == Microsoft.SharePoint.WebControls.FormDigest.Digest;
        }

        /// <summary>The icon file (in /_layouts/images/) for a document: the site has the generic one only.</summary>
        public static string MapToIcon(SPWeb web, string fileName, string progId)
        {
            return "icgen.gif";
        }

        public static bool SendEmail(SPWeb web, bool fAppendHtmlTag, bool fHtmlEncode, string to, string subject, string htmlBody)
        {
            using (SmtpClient client = new SmtpClient())
            using (MailMessage message = new MailMessage())
            {
                SmtpSection settings = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
                if (settings != null)
                {
                    client.DeliveryMethod = settings.DeliveryMethod;
                    client.PickupDirectoryLocation = settings.SpecifiedPickupDirectory.PickupDirectoryLocation;
                    if (!string.IsNullOrEmpty(settings.From))
                        message.From = new MailAddress(settings.From);
                }
                if (message.From == null)
                    message.From = new MailAddress("sharepoint@localhost");
                foreach (string address in to.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    message.To.Add(address.Trim());
                message.Subject = subject;
                message.IsBodyHtml = true;
                string body = fHtmlEncode ? System.Web.HttpUtility.HtmlEncode(htmlBody) : htmlBody;
                message.Body = fAppendHtmlTag ? "<html>" + body + "</html>" : body;
                if (client.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory && client.PickupDirectoryLocation != null)
                {
                    client.PickupDirectoryLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, client.PickupDirectoryLocation);
                    Directory.CreateDirectory(client.PickupDirectoryLocation);
                }
                client.Send(message);
                return true;
            }
        }
    }
}
