/*
 * Reads the error-recovery attributes of a config element. Absent attributes get defaults of 10
 * read attempts, a 2-second delay and a 30-second stop timeout.
 */
using System.Configuration;

namespace Configuration
{
    internal class ErrorRecoveryElement : ConfigurationElement
    {
        [ConfigurationProperty("fileReadAttempts", DefaultValue = 10)]
        public int FileReadAttempts => (int)this["fileReadAttempts"];

        [ConfigurationProperty("fileReadAttemptDelaySeconds", DefaultValue = 2)]
        public int FileReadAttemptDelaySeconds => (int)this["fileReadAttemptDelaySeconds"];

        [ConfigurationProperty("gracefulServiceStopTimeoutSeconds", DefaultValue = 30)]
        public int GracefulServiceStopTimeoutSeconds => (int)this["gracefulServiceStopTimeoutSeconds"];
    }
}
