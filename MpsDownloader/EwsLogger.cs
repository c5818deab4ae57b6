/*
 * Forwards EWS trace output to NLog at Trace level, prefixing each entry with its trace type.
 */
using Microsoft.Exchange.WebServices.Data;
using NLog;

namespace MpsDownloader
{
    public class EwsLogger : ITraceListener
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public void Trace(string traceType, string traceMessage)
        {
            logger.Trace($"{traceType} : {traceMessage}");
        }
    }
}
