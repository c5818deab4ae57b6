/*
 * Holds the notification sender, the admin address and the startup-mail switch. The parameterless
 * constructor leaves them null, null and false.
 */
using System.Collections.Generic;

namespace Configuration
{
    public class NotificationSettings
    {
        public string From { get; private set; }
        public string Admin { get; private set; }
        public bool SendMailAfterStartup { get; private set; }

        public NotificationSettings()
        {
        }

        /// <summary>
        /// From and Admin stay null when their keys are absent. SendMailAfterStartup is true only
        /// when its key holds a value that parses as true.
        /// </summary>
        public NotificationSettings(Dictionary<string, string> properties)
        {
            if (properties.ContainsKey(keyFrom))
                From = properties[keyFrom];

            if (properties.ContainsKey(keyAdmin))
                Admin = properties[keyAdmin];

            bool sendMailAfterStartup;
            if (properties.ContainsKey(keySendAdminNotification) && bool.TryParse(properties[keySendAdminNotification], out sendMailAfterStartup))
                SendMailAfterStartup = sendMailAfterStartup;
        }

        private const string keyFrom = "mailfrom";
        /// <summary>
        /// This key and the next one are public, unlike keyFrom.
        /// </summary>
        public const string keyAdmin = "adminEmail";
        public const string keySendAdminNotification = "send-email-after-startup";
    }
}
