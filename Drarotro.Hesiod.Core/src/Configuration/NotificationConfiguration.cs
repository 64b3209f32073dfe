namespace Drarotro.Hesiod.Core.Configuration
{
    /// <summary>
    /// SMTP notification settings: who gets the mails, from whom, through which server.
    /// </summary>
    public class NotificationConfiguration
    {
        public bool NotificationEnabled { get; set; }

        /// <summary>
        /// When set, Subject, To and From are taken from Context.Notifications.
        /// </summary>
        public bool UseByOmissionConfiguration { get; set; }

        public string From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Server { get; set; }

        /// <summary>
        /// 0 keeps the SMTP client's default port.
        /// </summary>
        public int SMTPPort { get; set; }
        public bool SslEnabled { get; set; }
        public bool SMTPEnabled { get; set; }
        public string SMTPLogin { get; set; }
        public string SMTPassword { get; set; }
    }
}
