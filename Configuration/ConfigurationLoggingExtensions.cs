/*
 * Writes the loaded configuration to the log at Info level as one line per setting or per source
 * entry, each prefixed "Configuration - ". WriteToLogInfo is the only public entry point: it runs
 * LogSafeQConfiguration (notification, finishing, job, message and SMTP settings) and then
 * LogMpsConfiguration (paths, print servers, folder sources and email sources). Each optional
 * section or collection is checked before use. A missing section, or an empty collection, produces
 * a single "No ... settings" line instead of field values.
 */
namespace Configuration
{
    using System.Linq;
    using NLog;

    public static class ConfigurationLoggingExtensions
    {
        /// <summary>
        /// Extension entry point. Output order is fixed: all LogSafeQConfiguration lines come
        /// before all LogMpsConfiguration lines, so IgnoreMailBody and SourceCheckInterval may show
        /// up twice, once inside the job line and once in the general block.
        /// </summary>
        public static void WriteToLogInfo(this IConfiguration configuration, Logger logger)
        {
            LogSafeQConfiguration(logger, configuration);
            LogMpsConfiguration(logger, configuration);
        }

        /// <summary>
        /// Logs the enabled flag and then each sub-section in turn. Notification, Finishing, Job
        /// and Smtp are each null-checked, so a missing section logs its "No ..." line and the
        /// method carries on with the rest.
        /// </summary>
        private static void LogSafeQConfiguration(Logger logger, IConfiguration configuration)
        {
            logger.Info("Configuration - MPS enabled: [{0}]", configuration.IsEnabled);

            if (configuration.Notification != null)
            {
                logger.Info("Configuration - Notification settings: admin [{0}], from [{1}]", configuration.Notification.Admin, configuration.Notification.From);
            }
            else
            {
                logger.Info("Configuration - No notification settings");
            }

            if (configuration.Finishing != null)
            {
                logger.Info("Configuration - Finishing settings: bw [{0}], duplex [{1}]", configuration.Finishing.ForceBw, configuration.Finishing.ForceDuplex);
            }
            else
            {
                logger.Info("Configuration - No finishing settings");
            }

            // The job line also carries SourceCheckInterval and IgnoreMailBody from the top-level
            // configuration. Those two values therefore appear here only when Job is non-null.
            if (configuration.Job != null)
            {
                logger.Info("Configuration - Job settings: enableAnonymous [{0}], sourceCheckInterval [{1}], ignoreMailBody [{2}], prefix [{3}]", configuration.Job.EnableAnonymous, configuration.SourceCheckInterval, configuration.IgnoreMailBody, configuration.Job.Prefix);
            }
            else
            {
                logger.Info("Configuration - No job settings");
            }

            // Null handling for message settings happens inside LogEmailMessages, not here.
            LogEmailMessages(logger, configuration.EmailMessage);

            if (configuration.Smtp != null)
            {
                // Only host, login, ssl flag and port are written. The Smtp object's other members
                // are not logged.
                logger.Info("Configuration - Smtp settings: host [{0}], login [{1}], ssl [{2}], port [{3}]", configuration.Smtp.Host, configuration.Smtp.Login, configuration.Smtp.Ssl, configuration.Smtp.Port);
            }
            else
            {
                logger.Info("Configuration - No smtp settings");
            }
        }

        /// <summary>
        /// Logs every message text on its own line, or the single "No message settings" line when
        /// the whole message object is null.
        /// </summary>
        private static void LogEmailMessages(Logger logger, EmailMessageSettings message)
        {
            if (message != null)
            {
                // Error, Success and Unreachable are passed through without substitution. The
                // fields below replace null with the literal text "null", so an unset message
                // stays visible in the log.
                logger.Info("Configuration - Error message setting: [{0}]", message.Error);
                logger.Info("Configuration - Success message setting: [{0}]", message.Success);
                logger.Info("Configuration - Unreachable message setting: [{0}]", message.Unreachable);
                logger.Info("Configuration - Mail authentication failed message: [{0}]", message.MailAuthenticationFailed ?? "null");
                logger.Info("Configuration - Mail send failed message: [{0}]", message.MailSendFailed ?? "null");
                logger.Info("Configuration - Mail send ok message: [{0}]", message.MailSendOk ?? "null");
                logger.Info("Configuration - Mail duplicate address message: [{0}]", message.MailDuplicateAddress ?? "null");
                logger.Info("Configuration - Job success message: [{0}]", message.JobSuccess ?? "null");
                logger.Info("Configuration - Job conversion failed message: [{0}]", message.JobConversionFailed ?? "null");
                logger.Info("Configuration - Job processing failed message: [{0}]", message.JobProcessingFailed ?? "null");
                logger.Info("Configuration - Job send failed message: [{0}]", message.JobSendFailed ?? "null");
                logger.Info("Configuration - Finish options forced message: [{0}]", message.FinishOptionsForced ?? "null");
                logger.Info("Configuration - Finish option BW message: [{0}]", message.FinishOptionBw ?? "null");
                logger.Info("Configuration - Finish option Duplex message: [{0}]", message.FinishOptionDuplex ?? "null");
                logger.Info("Configuration - Mail header message: [{0}]", message.MailHeader ?? "null");
                logger.Info("Configuration - Joblist header message: [{0}]", message.JoblistHeader ?? "null");
                logger.Info("Configuration - Joblist footer message: [{0}]", message.JoblistFooter ?? "null");
            }
            else
            {
                logger.Info("Configuration - No message settings");
            }
        }

        /// <summary>
        /// Logs general values first, then one line per print server, folder source and email
        /// source.
        /// </summary>
        private static void LogMpsConfiguration(Logger logger, IConfiguration configuration)
        {
            logger.Info("Configuration - Ignore mail body: [{0}]", configuration.IgnoreMailBody);
            logger.Info("Configuration - General source check interval: [{0}]", configuration.SourceCheckInterval);
            // FailedFiles is dereferenced directly here, unlike the sections that are
            // null-checked.
            logger.Info("Configuration - Failed files: path [{0}], max. age [{1}]", configuration.FailedFiles.Path, configuration.FailedFiles.MaxAge);
            logger.Info("Configuration - Spool path: [{0}]", configuration.SpoolPath);

            // A null collection and an empty collection are treated alike. Both log the single "No
            // print server settings" line.
            if (configuration.PrintServers != null && configuration.PrintServers.Any())
            {
                foreach (var printServer in configuration.PrintServers)
                {
                    logger.Info("Configuration - Print server settings: ipAddress [{0}], port [{1}], webPort [{2}]", printServer.IpAddress, printServer.Port, printServer.WebPort);
                }
            }
            else
            {
                logger.Info("Configuration - No print server settings");
            }

            if (configuration.FolderSources != null && configuration.FolderSources.Any())
            {
                foreach (var folderSource in configuration.FolderSources)
                {
                    // Only host, path and user name are written for a folder source. Its password
                    // is not among the logged values.
                    logger.Info("Configuration - Folder source settings: host [{0}], path [{1}], userName [{2}]", folderSource.Host, folderSource.Path, folderSource.UserName);
                }
            }
            else
            {
                logger.Info("Configuration - No folder source settings");
            }

            if (configuration.EmailSources != null && configuration.EmailSources.Any())
            {
                foreach (var emailSource in configuration.EmailSources)
                {
                    // Type, host, port, user name and the two security settings are logged per
                    // email source. The password is not included.
                    logger.Info("Configuration - Email source settings: type[{0}], host [{1}], port [{2}], userName [{3}], secure [{4}], implicitSecurityMode [{5}]", emailSource.Type, emailSource.Host, emailSource.Port, emailSource.UserName, emailSource.Secure, emailSource.ImplicitSecurityMode);
                }
            }
            else
            {
                logger.Info("Configuration - No email source settings");
            }
        }
    }
}
