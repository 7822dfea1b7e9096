/*
 * Looks for a Windows service named zentavik or Zentavik among the installed services and checks
 * or controls it through ServiceController. getZentavikStatus reports a status string, and
 * sendStart starts the service when it is stopped. sendCustom and getProfile send custom control
 * codes 133 and 144 when the service is not stopped. App calls sendCustom at startup, and
 * ZentavikModel calls getProfile once a token is set.
 */
using System.ServiceProcess;

namespace ixdaTia
{
    class ZentavikService
    {
        /// <summary>
        /// Windows accepts custom service control codes only from 128 to 255, and every value here
        /// lies in that range.
        /// </summary>
        public enum SimpleServiceCustomCommands
        {

            // Stop : 128 : hex 80
            StopWorker = 128,

            // Restart : 129 : hex 81
            RestartWorker = 129,

            // Check : 130 : hex 82
            CheckWorker = 130,

            Custom = 133,

            Profile = 144
        }

        private static ZentavikService instance;

        public static ZentavikService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ZentavikService();
                }
                return instance;
            }
        }
        /// <summary>
        /// Last reported status text. It starts as the running label, and App overwrites it at
        /// startup.
        /// </summary>
        public string zentavikStatus = "Работает";

        public ZentavikService()
        {
        }

        public string getZentavikStatus()
        {
            foreach (ServiceController sc2 in ServiceController.GetServices())
            {

                // Either spelling matches, and the matched name is opened again to read its
                // current status.
                if (sc2.ServiceName == "zentavik" || sc2.ServiceName == "Zentavik")
                {
                    ServiceController sc = new ServiceController(sc2.ServiceName);
                    // A stopped service returns at once. Otherwise the running label is set and
                    // the scan goes on, so if both spellings were present a stopped one would
                    // decide the result.
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        zentavikStatus = "Остановлена";
                        return zentavikStatus;
                    }
                    zentavikStatus = "Работает";
                }
            }
            return zentavikStatus;
        }

        public void sendCustom()
        {
            foreach (ServiceController sc2 in ServiceController.GetServices())
            {

                if (sc2.ServiceName == "zentavik" || sc2.ServiceName == "Zentavik")
                {
                    // Opens the service by the lowercase name even when the match was "Zentavik";
                    // Windows treats service names case-insensitively.
                    ServiceController sc = new ServiceController("zentavik");
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        try
                        {
                            // Any failure to deliver the command is ignored.
                            sc.ExecuteCommand((int)SimpleServiceCustomCommands.Custom);
                        }
                        catch
                        {

                        }
                    }
                }
            }
        }

        public void sendStart()
        {
            foreach (ServiceController sc2 in ServiceController.GetServices())
            {

                if (sc2.ServiceName == "zentavik" || sc2.ServiceName == "Zentavik")
                {
                    ServiceController sc = new ServiceController("zentavik");
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        // Start returns without waiting for the running state, and exceptions from
                        // it reach the caller.
                        sc.Start();
                    }
                    
                }
            }
        }

        public void getProfile()
        {

            foreach (ServiceController sc2 in ServiceController.GetServices())
            {

                if (sc2.ServiceName == "zentavik" || sc2.ServiceName == "Zentavik")
                {
                    ServiceController sc = new ServiceController("zentavik");
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        try {
                            // A failure is logged as a lost connection instead of being rethrown.
                            sc.ExecuteCommand((int)SimpleServiceCustomCommands.Profile);
                        } catch {
                            ZentavikLogger.appINFO.Debug("Lost service connection");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ignores serviceName and returns null.
        /// </summary>
        public static string GetPathOfService(string serviceName)
        {
            return null;
        }

    }
}
