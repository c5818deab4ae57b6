/*
 * Builds the set of user-facing message texts from a key/value property dictionary. Every property
 * is assigned only when its key is present, and absent keys leave it null. The two exceptions are
 * AdminMailSubject and MailFooter, which fall back to the public default constants.
 */
using System.Collections.Generic;

namespace Configuration
{
    /// <summary>
    /// Immutable after construction, because every property is get-only.
    /// </summary>
    public class EmailMessageSettings
    {
        public string Error { get; }
        public string Unreachable { get; }
        public string Success { get; }
        public string MailAuthenticationFailed { get; }
        public string MailSendFailed { get; }
        public string MailSendOk { get; }
        public string JobSuccess { get; }
        public string JobConversionFailed { get; }
        public string JobProcessingFailed { get; }
        public string JobSendFailed { get; }
        public string FinishOptionsForced { get; }
        public string FinishOptionBw { get; }
        public string FinishOptionDuplex { get; }
        public string AdminMailSubject { get; }
        public string MailHeader { get; }
        public string MailFooter { get; }
        public string JoblistFooter { get; }
        public string JoblistHeader { get; }
        public string MailDuplicateAddress { get; }

        /// <summary>
        /// A null dictionary throws on the first ContainsKey call. A key whose value is an empty
        /// string keeps the empty string; only a missing key triggers a default.
        /// </summary>
        public EmailMessageSettings(Dictionary<string, string> properties)
        {
            if (properties.ContainsKey(keyMsgSuccess))
                Success = properties[keyMsgSuccess];

            if (properties.ContainsKey(keyMsgError))
                Error = properties[keyMsgError];

            // Unreachable is read from the key held in keyMsgUnreachable, which is mpsTextEmpty.
            if (properties.ContainsKey(keyMsgUnreachable))
                Unreachable = properties[keyMsgUnreachable];

            if (properties.ContainsKey(keyMsgFinishingOptionBw))
                FinishOptionBw = properties[keyMsgFinishingOptionBw];

            if (properties.ContainsKey(keyMsgFinishingOptionDuplex))
                FinishOptionDuplex = properties[keyMsgFinishingOptionDuplex];

            if (properties.ContainsKey(keyMsgFinishOptionsForced))
                FinishOptionsForced = properties[keyMsgFinishOptionsForced];

            if (properties.ContainsKey(keyMsgJobConversionFailed))
                JobConversionFailed = properties[keyMsgJobConversionFailed];

            if (properties.ContainsKey(keyMsgJoblistFooter))
                JoblistFooter = properties[keyMsgJoblistFooter];

            if (properties.ContainsKey(keyMsgJoblistHeader))
                JoblistHeader = properties[keyMsgJoblistHeader];

            if (properties.ContainsKey(keyMsgJobProcessingFailed))
                JobProcessingFailed = properties[keyMsgJobProcessingFailed];

            if (properties.ContainsKey(keyMsgJobSendFailed))
                JobSendFailed = properties[keyMsgJobSendFailed];

            if (properties.ContainsKey(keyMsgJobSuccess))
                JobSuccess = properties[keyMsgJobSuccess];

            if (properties.ContainsKey(keyMsgMailAuthenticationFailed))
                MailAuthenticationFailed = properties[keyMsgMailAuthenticationFailed];

            if (properties.ContainsKey(keyMsgMailDuplicateAddress))
                MailDuplicateAddress = properties[keyMsgMailDuplicateAddress];

            // A missing key gets the default subject. A present but empty value stays empty and
            // does not get the default.
            if (properties.ContainsKey(keyMsgAdminMailSubject))
                AdminMailSubject = properties[keyMsgAdminMailSubject];
            else
                AdminMailSubject = AdminMailSubjectDefault;

            // MailHeader has no default and stays null when its key is absent.
            if (properties.ContainsKey(keyMsgMailHeader))
                MailHeader = properties[keyMsgMailHeader];

            // Uses the same fallback rule as AdminMailSubject, here with MailFooterDefault.
            if (properties.ContainsKey(keyMsgMailFooter))
                MailFooter = properties[keyMsgMailFooter];
            else
                MailFooter = MailFooterDefault;

            if (properties.ContainsKey(keyMsgMailSendFailed))
                MailSendFailed = properties[keyMsgMailSendFailed];

            if (properties.ContainsKey(keyMsgMailSendOk))
                MailSendOk = properties[keyMsgMailSendOk];
        }

        /// <summary>
        /// Public, so other code can compare against or reuse the defaults.
        /// </summary>
        public const string MailFooterDefault = "This message has been sent by Mobile Print Server.";
        public const string AdminMailSubjectDefault = "Mobile Print Server is starting up.";
        private const string keyMsgSuccess = "mpsTextOk";
        private const string keyMsgError = "mpsTextError";
        private const string keyMsgUnreachable = "mpsTextEmpty";
        private const string keyMsgJoblistFooter = "mpsJoblistFooter";
        private const string keyMsgJobSendFailed = "mpsJobSendFailed";
        private const string keyMsgJoblistHeader = "mpsJoblistHeader";
        private const string keyMsgAdminMailSubject = "mpsAdminMailSubject";
        private const string keyMsgMailHeader = "mpsMailHeader";
        private const string keyMsgMailFooter = "mpsMailFooter";
        private const string keyMsgFinishingOptionBw = "mpsFinishOptionBw";
        private const string keyMsgJobProcessingFailed = "mpsJobProcessingFailed";
        private const string keyMsgFinishOptionsForced = "mpsNotifyFinishOptionForced";
        private const string keyMsgFinishingOptionDuplex = "mpsFinishOptionDuplex";
        private const string keyMsgMailSendFailed = "mpsMailSendFailed";
        private const string keyMsgJobConversionFailed = "mpsJobConversionFailed";
        private const string keyMsgJobSuccess = "mpsJobSuccess";
        private const string keyMsgMailSendOk = "mpsMailSendOk";
        private const string keyMsgMailDuplicateAddress = "mpsMailDuplicateAddress";
        private const string keyMsgMailAuthenticationFailed = "mpsMailAuthenticationFailed";
    }
}
