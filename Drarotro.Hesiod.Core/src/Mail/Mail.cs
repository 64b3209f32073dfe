using System;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Drarotro.Hesiod.Core.Configuration;

namespace Drarotro.Hesiod.Core.Mail
{
    /// <summary>
    /// Utilitário para a execução do serviço SMTP.
    /// </summary>
    public sealed class Mail
    {
        #region Public Methods

        /// <summary>
        /// Efetua o envio de um email através do serviço SMTP.
        /// </summary>
        /// <param name="To">Destino.</param>
        /// <param name="From">Origem.</param>
        /// <param name="Subject">Assunto.</param>
        /// <param name="Message">Mensagem.</param>
        /// <param name="SmtpClient">hostname do servidor SMTP.</param>
        public static void SendMailMessage(string To, string From, string Subject, string Message, string SmtpClient)
        {
            // Sends without credentials. Port and SSL come from Context.Notifications when it is
            // set.
            SendMailMessage(To, From, Subject, Message, SmtpClient, string.Empty, string.Empty);
        }

        /// <summary>
        /// Efetua o envio de um email através do serviço SMTP com credenciais.
        /// </summary>
        /// <param name="To">Destino.</param>
        /// <param name="From">Origem.</param>
        /// <param name="Subject">Assunto.</param>
        /// <param name="Message">Mensagem.</param>
        /// <param name="SmtpClient">hostname do servidor SMTP.</param>
        /// <param name="UserName">Username de acesso ao servidor.</param>
        /// <param name="Password">Password de acesso ao servidor.</param>
        public static void SendMailMessage(string To, string From, string Subject, string Message,
            string SmtpClient, string UserName, string Password)
        {
            SendMailMessage(To, From, Subject, Message, SmtpClient, UserName, Password, null, null);
        }

        /// <summary>
        /// Efetua o envio de um email através da configuração do servidor.
        /// </summary>
        /// <param name="To">Destino.</param>
        /// <param name="From">Origem.</param>
        /// <param name="Subject">Assunto.</param>
        /// <param name="Message">Mensagem.</param>
        /// <param name="SmtpPort">Porta do servidor SMTP</param>
        /// <param name="SmtpClient">hostname do servidor SMTP.</param>
        /// <param name="UserName">Username de acesso ao servidor.</param>
        /// <param name="Password">Password de acesso ao servidor.</param>
        /// <param name="UseSSL">Indica se deve ser usado SSL na comunicação com o servidor SMTP.</param>
        public static void SendMailMessage(string To, string From, string Subject, string Message,
            string SmtpClient, string UserName, string Password, int? SmtpPort = null, bool? UseSSL = null)
        {
            try
            {
                MailMessage MessageToSend = new MailMessage();

                MessageToSend.BodyEncoding = Encoding.UTF8;
                MessageToSend.SubjectEncoding = Encoding.UTF8;
                MessageToSend.HeadersEncoding = Encoding.UTF8;

                // To may hold a comma-separated list, while From must be a single address. A
                // malformed address throws FormatException.
                MessageToSend.To.Add(To);
                MessageToSend.From = new MailAddress(From);
                MessageToSend.Subject = Subject;
                MessageToSend.IsBodyHtml = true;

                // The resource image is converted to bytes and attached to every message.
                Bitmap bptImg = new Bitmap(Properties.Resources.Img_Ixriren);

                ImageConverter converter = new ImageConverter();
                MemoryStream imgBPT = new MemoryStream((byte[])converter.ConvertTo(bptImg, typeof(byte[])));
                MessageToSend.Attachments.Add(new Attachment(imgBPT, "ixriren.jpg"));
                MessageToSend.Body = Properties.Resources.Email_Template;
                // Placeholders are replaced in this order. Any "$$WELCOME$$", "$$COMPANY$$" or
                // "$$DISCLAIMER$$" text inside Message is replaced too, because those run
                // afterwards.
                MessageToSend.Body = MessageToSend.Body.Replace("$$EMAIL$$", To);
                MessageToSend.Body = MessageToSend.Body.Replace("$$SUBJECT$$", Subject);
                // Only "\n" and tabs are converted, each tab becoming three non-breaking spaces.
                // "\r" and any HTML in Message pass through unchanged.
                MessageToSend.Body = MessageToSend.Body.Replace("$$MESSAGE$$", Message.Replace("\n", "<br/>")
                    .Replace("\t", "&nbsp;&nbsp;&nbsp;"));
                MessageToSend.Body = MessageToSend.Body.Replace("$$WELCOME$$", Properties.Resources.RES_MailWelcome);
                MessageToSend.Body = MessageToSend.Body.Replace("$$COMPANY$$", Properties.Resources.RES_MailCompany);
                MessageToSend.Body = MessageToSend.Body.Replace("$$DISCLAIMER$$", Properties.Resources.RES_MailDisclaimer);

                System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient(SmtpClient);
                // SSL precedence is the explicit argument first, then
                // Context.Notifications.SslEnabled, then SmtpClient's own default.
                client.EnableSsl = UseSSL != null ? (bool)UseSSL : Context.Notifications != null ? Context.Notifications.SslEnabled : client.EnableSsl;

                // Port precedence is the explicit argument first, then a configured non-zero
                // SMTPPort. A configured 0 keeps the client's default port.
                if (SmtpPort != null)
                    client.Port = (int)SmtpPort;
                else
                    if (Context.Notifications != null && Context.Notifications.SMTPPort != null)
                        client.Port = Context.Notifications.SMTPPort == 0 ? client.Port : Context.Notifications.SMTPPort;


                // Credentials are sent only when UserName is non-empty. Password is used as given,
                // even if null.
                if (!string.IsNullOrEmpty(UserName))
                {

                    NetworkCredential Credential = new NetworkCredential();
                    Credential.Password = Password;
                    Credential.UserName = UserName;

                    client.Credentials = Credential;

                }

                client.Send(MessageToSend);
                client.Dispose();
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

    }
}
