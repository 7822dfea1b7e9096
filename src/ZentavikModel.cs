/*
 * Holds app state shared by the UI and the pipe connection, mostly in static fields: the current
 * status word, the last counter value, and the online and auth flags. ZentavikConnect's events
 * drive CountShow, StartAuth and AuthComplite, which update the status or pass a counter change on
 * through ModelChange. zentavikOnline probes the configured base URL and then a fallback URL to
 * set isOnline and isHTTPS. auth posts the credentials to the base URL, reads the tokens from the
 * JSON reply and pushes them to the pipe clients as a setToken message. Along the way the status
 * takes values such as "authProccess", "authError", "auth" and "status".
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using Newtonsoft.Json;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Windows.Forms;

namespace ixdaTia
{
    class ZentavikModel
    {
        /// <summary>
        /// Status word returned by getStatus; auth, StartAuth, AuthComplite and setStatus write it.
        /// </summary>
        static string status = "status";
        static string workCounter = "0";
        public static bool isServicesInit = false;
        public static bool isServicesConnect = false;

        public string zentavikTitle { get; set; }
        public string ZentavikLoginBox { get; set; }
        public string ZentavikDeviceNameBox { get; set; }
        /// <summary>
        /// Both URLs are read from appSettings when the class is first used; a missing key yields
        /// null.
        /// </summary>
        static string baseUrl = ConfigurationManager.AppSettings["baseUrl"];
        static string fallbackUrl = ConfigurationManager.AppSettings["fallbackUrl"];
        /// <summary>
        /// Raised by CountShow with a ZentavikMess as the sender. It is invoked without a null
        /// check, so it needs a subscriber before a counter arrives while the link is alive.
        /// </summary>
        public event EventHandler ModelChange;
        /// <summary>
        /// A single HttpClient shared by every online probe.
        /// </summary>
        static HttpClient client = new HttpClient();
        private static bool isAuth { get; set; }
        private static bool isRegistering { get; set; }

        private static bool isOnline = false;
        private static bool isHTTPS = false;

        private static ZentavikModel instance;

        public static ZentavikModel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ZentavikModel();
                }
                return instance;
            }
        }

        /// <summary>
        /// Filled from the clientId in the auth reply.
        /// </summary>
        private string uid = "";
        public string teststring = "1";
        public string deviceName = "";

        public ZentavikModel()
        {
            // The field initializer has just set deviceName to empty, so this always replaces it
            // with the computer name.
            if(deviceName == "")
            {
                deviceName = SystemInformation.ComputerName;
            }
        }

        public bool getOnline()
        {
            return isOnline;
        }

        public bool getIsHTTPS()
        {
            return isHTTPS;
        }

        public void servicesInit()
        {

            isServicesInit = true;
        }

        public void CountShow(string counter)
        {
            // The counter is passed on only while the pipe countdown is alive, and this check
            // itself uses up one countdown step. workCounter is updated either way.
            if (ZentavikConnect.Instance.isConnect())
            {
                isServicesConnect = true;
                ZentavikMess em = new ZentavikMess();
                em.action = "changecounter";
                em.mess = counter;

                ModelChange(em, EventArgs.Empty);
            }
            workCounter = counter;
        }

        public void StartAuth(string mess)
        {
            status = "auth";
        }

        public void AuthComplite(bool on)
        {
            status = "status";
            // Once the token is confirmed, asks the Windows service for the profile through its
            // custom command.
            ZentavikService.Instance.getProfile();
        }

        public void StartConnectZentavik(string mess)
        {
        }

        /// <summary>
        /// Returns the last counter whatever prop is; the argument is not read.
        /// </summary>
        public static string getProp(string prop)
        {
            return workCounter;
        }

        public static string getStatus()
        {
            return status;
        }

        public static void setStatus(string newStatus)
        {
            status = newStatus;
        }

        /// <summary>
        /// Returns true regardless of the isAuth property.
        /// </summary>
        public static bool isUserAuth()
        {
            return true;
        }

        ~ZentavikModel()
        {
            ZentavikLogger.appINFO.Debug("ZentavikModel");
        }
        /// <summary>
        /// Being async void, it cannot be awaited, so isOnline and isHTTPS change some time after
        /// the call returns.
        /// </summary>
        static public async void zentavikOnline()
        {
            // Sets the process-wide default number of connections per host to 2.
            ServicePointManager.DefaultConnectionLimit = 2;
            ZentavikLogger.appINFO.Debug("zentavikOnline");
            try
            {
                HttpResponseMessage response = await client.GetAsync(baseUrl);
                response.EnsureSuccessStatusCode();
                var str = await response.Content.ReadAsStringAsync();
                // Any non-empty success body means the base URL is reachable, recorded as isHTTPS
                // true. An empty body counts as offline.
                if (str != "")
                {
                    isOnline = true;
                    isHTTPS = true;
                }
                else
                {
                    isOnline = false;
                    isHTTPS = false;
                }
            }
            catch (Exception e)
            {
                ZentavikLogger.appINFO.Debug(e);
                ZentavikLogger.appINFO.Debug(e.Message);
                // On this failure isHTTPS keeps its previous value until the fallback probe below
                // sets it.
                isOnline = false;
            }

            // Example: the base URL times out, so isOnline is false; the fallback then returns a
            // non-empty 200, giving isOnline true and isHTTPS false.
            if (isOnline == false)
            {
                try
                {
                    HttpResponseMessage response = await client.GetAsync(fallbackUrl);
                    response.EnsureSuccessStatusCode();
                    var str = await response.Content.ReadAsStringAsync();
                    if (str != "")
                    {
                        isOnline = true;
                        isHTTPS = false;
                    }
                    else
                    {
                        isOnline = false;
                        isHTTPS = false;
                    }

                }
                catch (Exception e)
                {
                    ZentavikLogger.appINFO.Debug(e);
                    ZentavikLogger.appINFO.Debug(e.Message);
                    isOnline = false;
                    return;
                }

            }
            return;
        }

        public static bool getIsRegistering()
        {
            return isRegistering;
        }

        public static void setIsRegistering(bool status)
        {
            isRegistering = status;
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, posting form fields with WebClient; the
        /// status reads "authProccess" while it runs.
        /// </summary>
        public static void auth(string login, string pass, string deviceName = "")
        {
            using (var wb = new WebClient())
            {
                isRegistering = true;
                status = "authProccess";

                var data = new NameValueCollection();
                data["action"] = "auth";
                data["login"] = login;
                data["password"] = pass;
                // An explicit device name is sent and also replaces the model's stored device
                // name.
                if (deviceName != "")
                {
                    data["deviceName"] = deviceName;
                    Instance.deviceName = deviceName;
                }

                // The pipe peer's uid, when known, is sent as clientId.
                if (ZentavikConnect.Instance.uid != "")
                {
                    data["clientId"] = ZentavikConnect.Instance.uid;
                }

                string authResp = "noOk";
                byte[] response =null;
                try
                {
                    // On a network failure the response stays null. Decoding it below then throws,
                    // and that catch also sets authResp to "error".
                    response = wb.UploadValues(baseUrl, "POST", data);
                }
                catch(Exception e)
                {
                    ZentavikLogger.appINFO.Debug(e);
                    authResp = "error";
                }



                string accessToken = "";
                string refreshToken = "";
                try
                {
                    // The reply bytes are decoded as ASCII, so any non-ASCII character becomes
                    // '?'.
                    JObject jResult = JObject.Parse(Encoding.ASCII.GetString(response));
                    authResp = (string)jResult["status"];
                     accessToken = (string)jResult["accessToken"];
                     refreshToken = (string)jResult["refreshToken"];
                    // The model's uid is overwritten with the reply's clientId, or with null if
                    // the reply has none.
                    Instance.uid = (string)jResult["clientId"];

                }
                catch(Exception e)
                {
                    authResp = "error";
                    ZentavikLogger.appINFO.Debug(response);
                    ZentavikLogger.appINFO.Debug(e);

                }

                // Any result other than "authOK" clears isAuth and sets "authError": an error, a
                // rejection status or a missing status.
                if (authResp == "error")
                {
                    isAuth = false;
                    status = "authError";
                    return;
                }




                if (authResp != "authOK")
                {
                    isAuth = false;
                    status = "authError";
                    return;
                }

                if (authResp == "authOK")
                {
                    // The tokens and uid go to the pipe clients as a setToken message. A tokenSet
                    // reply later triggers AuthComplite and the profile request.
                    var myObject = new ZentavikMess { action = "setToken", accessToken = accessToken, refreshToken = refreshToken, uid = Instance.uid };
                    string jsonString = JsonConvert.SerializeObject(myObject, Formatting.Indented);
                    ZentavikLogger.appINFO.Debug(myObject.action);
                    ZentavikConnect.Instance.pushToZentavik(jsonString);
                    isAuth = true;
                }
                ZentavikLogger.appINFO.Debug(status);
            }
        }







    }
}
