/*
 * Gives access to named log4net loggers held in static fields, plus a lazily built singleton whose
 * constructor registers a Windows event log source. The loggers can be used without ever creating
 * the instance. XmlConfiguratorConfigure loads the log4net settings from the application
 * configuration; until it runs, the loggers have no configured appenders.
 */
using System.Diagnostics;


namespace ixdaTia
{
    using log4net;
    using log4net.Appender;
    using log4net.Layout;
    using log4net.Repository.Hierarchy;

    public class ZentavikLogger
    {
        public EventLog mainLog = new EventLog();
        private static ZentavikLogger instance;
        /// <summary>
        /// Readonly and initialised to true, so writeApp always logs at Info level.
        /// </summary>
        private readonly bool loggerON = true;

        public static readonly log4net.ILog appINFO = log4net.LogManager.GetLogger("appINFO");
        public static readonly log4net.ILog netDEBUG = log4net.LogManager.GetLogger("netDEBUG");
        public static readonly log4net.ILog blockLOG = log4net.LogManager.GetLogger("blockLOG");
        public static readonly log4net.ILog accessLOG = log4net.LogManager.GetLogger("accessLOG");
        public static readonly log4net.ILog profileLOG = log4net.LogManager.GetLogger("profileLOG");
        public static readonly log4net.ILog redirectLOG = log4net.LogManager.GetLogger("redirectLOG");

        public ZentavikLogger() {
            // Registers the source only when it is missing. Creating an event source on Windows
            // requires administrative rights.
            if (!EventLog.SourceExists("Zentavik"))
            {
                EventLog.CreateEventSource("Zentavik",
                    "ZentavikLog");
            }
        }

        public void XmlConfiguratorConfigure()
        {
            log4net.Config.XmlConfigurator.Configure();
        }

       /// <summary>
       /// Another name for appINFO.
       /// </summary>
       public static log4net.ILog Log
        {
            get { return appINFO; }
        }

        public static ZentavikLogger Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ZentavikLogger();
                }
                return instance;
            }
        }

        public void writeApp(string logtext)
        {
            if (loggerON)
            {
                appINFO.Info(logtext);
            }
        }
    }
}
