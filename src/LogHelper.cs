/*
 * Static helpers send Info messages to two named log4net loggers, "CsvResults" and "MacUnused";
 * the log4net configuration decides where their output goes.
 */
using log4net;

namespace FirmUpdate
{
    public class LogHelper
    {
        private static ILog logCsvRslt = LogManager.GetLogger("CsvResults");
        private static ILog logMacUnused = LogManager.GetLogger("MacUnused");

        public static void csvInfo(string message)
        {
            logCsvRslt.Info(message);
        }

        public static void macUnusedInfo(string message)
        {
            logMacUnused.Info(message);
        }
    }
}
