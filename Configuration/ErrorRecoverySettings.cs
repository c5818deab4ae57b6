/*
 * Plain carrier for the error-recovery values. The fields are public and writable, and the
 * constructor stores the values without validating them.
 */
namespace Configuration
{
    public class ErrorRecoverySettings
    {
        public int FileReadAttempts;
        public int FileReadAttemptDelaySeconds;
        public int GracefulServiceStopTimeoutSeconds;

        public ErrorRecoverySettings(int fileReadAttempts, int fileReadAttemptDelaySeconds, int gracefulServiceStopTimeoutSeconds)
        {
            FileReadAttempts = fileReadAttempts;
            FileReadAttemptDelaySeconds = fileReadAttemptDelaySeconds;
            GracefulServiceStopTimeoutSeconds = gracefulServiceStopTimeoutSeconds;
        }
    }
}
