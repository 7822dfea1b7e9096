/*
 * Runs a named pipe server on "zentavik_relations" and turns each JSON message from its clients
 * into state fields and events. The singleton is created lazily, and its constructor starts the
 * server, so the first access to Instance opens the pipe. AddLine dispatches on the "action"
 * property: "status" fills the profile, user and device fields and raises StartConnect, while
 * "tokenSet", "counter", "auth" and "notifi" raise their own events. Any message may also carry
 * login profile data or a uid. Every message refreshes a countdown that isConnect uses up one step
 * per call, and outgoing JSON goes to the clients through pushToZentavik.
 */
namespace ixdaTia
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows;
    using NamedPipeWrapper;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Windows.Forms;

    public class ZentavikConnect
    {
        private readonly NamedPipeServer<string> _server;
        /// <summary>
        /// Each of these events is invoked inside AddLine without a null check, so it needs at
        /// least one subscriber before a message with its action arrives.
        /// </summary>
        public event Action<bool> AuthComplite;

        public event Action<string> CountComp;

        public event Action<string> StartConnect;

        public event Action<string> StartAuth;

        public event Action<string> SendNotifi;

        /// <summary>
        /// Number of isConnect calls that will still report the link as alive. It is reset to 220
        /// on every received message and to 0 on disconnect.
        /// </summary>
        private int sec2Disconnect;
        private static ZentavikConnect instance;

        /// <summary>
        /// Creates the single instance the first time it is accessed and returns the same one
        /// afterwards.
        /// </summary>
        public static ZentavikConnect Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ZentavikConnect();
                }
                return instance;
            }
        }

        /// <summary>
        /// Names of the pipe clients currently connected; as a set, a repeated name is stored only
        /// once.
        /// </summary>
        private readonly ISet<string> _clients = new HashSet<string>();
        public string ZentavikBlockMode = "";
        public string ZentavikLogin = "";
        public string ZentavikUserName = "";
        public string ZentavikAge = "";
        public string ZentavikSubscriptionTill = "";
        public string ZentavikProfileSrc = "";
        public string ZentavikStatus = "1";
        public string DeviceName = "";
        public string ProfileName = "";
        /// <summary>
        /// Auth flag kept as a string. App sets it to "false" at startup, and AddLine later sets it
        /// to "yes" or "no".
        /// </summary>
        public string isAuth = "Yes";

        /// <summary>
        /// Client id last reported by the peer. ZentavikModel.auth sends it as clientId when it is
        /// not empty.
        /// </summary>
        public string uid = "";


        public ZentavikConnect()
        {

            // Creates the server, hooks the connect, disconnect and message handlers, and only
            // then starts it, so messages that arrive right away are already handled.
            _server =
                new NamedPipeServer<string>("zentavik_relations");
            _server.ClientConnected += OnClientConnected;
            _server.ClientDisconnected += OnClientDisconnected;
            _server.ClientMessage += delegate (NamedPipeConnection<string, string> client, string message)
            {
                AddLine(message);

            };
            _server.Start();
        }

        public void OnClientConnected(NamedPipeConnection<string,string> connection)
        {
            _clients.Add(connection.Name);
        }

        /// <summary>
        /// Pushes {"action":"getStatus"} to the clients. The other ZentavikMess properties are
        /// unset and serialize as null values.
        /// </summary>
        public void getStatusFromZentavik()
        {
            var myObject = new ZentavikMess { action = "getStatus" };
            string jsonString = JsonConvert.SerializeObject(myObject, Formatting.Indented);
            pushToZentavik(jsonString);
        }

        private void OnClientDisconnected(NamedPipeConnection<string, string> connection)
        {
            // Zeroing the countdown makes the very next isConnect call report false.
            sec2Disconnect = 0;
            _clients.Remove(connection.Name);

        }

        public void setConnect()
        {
            // With 220, the link counts as alive for the next 220 isConnect calls even if no new
            // message arrives.
            sec2Disconnect = 220;
        }

        /// <summary>
        /// Each call uses up one step. Example: after setConnect, calls 1 to 220 return true and
        /// call 221 returns false, unless a new message resets the count in between.
        /// </summary>
        public bool isConnect()
        {
            if (sec2Disconnect > 0)
            {
                sec2Disconnect--;
                return true;
            }
            else
            {
                return false;
            }
        }

        private void AddLine(string json)
        {
            // Any message counts as activity, even one that fails to parse, because setConnect
            // runs before parsing.
            setConnect();
            JObject jo = null;
            try
            {
                // Malformed JSON is logged and the message is dropped.
                jo = JObject.Parse(json);
            }
            catch (Exception ex)
            {
                ZentavikLogger.appINFO.Debug(ex.ToString());
                return;
            }

            if (jo != null)
            {
                var action = (string)jo["action"];
                if (action != null)
                {
                    // The whole status block sits in one try. If "profile" or "userData" is
                    // missing, or the "org" flag is absent, the index or cast throws, and the
                    // fields already assigned keep their new values.
                    if (action == "status")
                    {
                        try
                        {
                            JObject ep = (JObject)jo["profile"];
                            ZentavikAge = (string)ep["age"];
                            var prof = (string)ep["name"];
                            ZentavikBlockMode = (string)ep["blockMode"];
                            ZentavikProfileSrc = (string)ep["profileSrc"];
                            var devn = (string)jo["deviceName"];
                            // A missing profile name falls back to the default label, and a
                            // missing device name falls back to empty.
                            ProfileName = prof != null ? prof : "По умолчанию";
                            DeviceName = devn != null ? devn : "";

                            JObject eu = (JObject)jo["userData"];
                            ZentavikSubscriptionTill = (string)eu["subscriptionTill"];
                            ZentavikLogin = (string)eu["email"];
                            ZentavikUserName = (string)eu["name"];

                            // Organisation accounts replace the personal name set just above with
                            // the organisation name.
                            if ((bool)eu["org"] == true)
                            {
                                ZentavikUserName = (string)eu["organization"];
                            }
                            else
                            {
                                ZentavikUserName = (string)eu["name"];
                            }

                            ZentavikStatus = (string)jo["serviceStatus"];
                        }


                        catch
                        {

                        }

                    }

                    // Reports success with true; the model's AuthComplite handler does not read
                    // the flag.
                    if (action == "tokenSet")
                    {
                        AuthComplite(true);

                    }
                    if (action == "counter")
                    {
                        var mess = (string)jo["mess"];
                        CountComp(mess);
                    }


                    // Runs after the fields above are parsed. Only the exact token value "yes"
                    // marks the user as authorised and resets the model status. StartConnect fires
                    // for every status message and passes its "mess" text, which is null when
                    // absent.
                    if (action == "status")
                    {

                        var mess = (string)jo["mess"];

                        if (!string.IsNullOrEmpty((string)jo["accessToken"]))
                        {
                            if ((string)jo["accessToken"] == "yes")
                            {
                                ZentavikModel.setStatus("status");
                                isAuth = "yes";
                            }
                        }
                        StartConnect(mess);
                    }
                    if (action == "auth")
                    {

                        var mess = (string)jo["mess"];
                        // Any token value other than the empty string sets isAuth to "no",
                        // including a missing token, which reads as null.
                        if ((string)jo["token"] != "")
                        {
                            isAuth = "no";
                        }
                        StartAuth(mess);
                    }
                    if (action == "notifi")
                    {
                        var mess = (string)jo["mess"];
                        SendNotifi(mess);
                    }
                }

                // Checked whatever the action is. A message with a login property copies the
                // current profile's name and block mode, so "curProfile" has to come with it or
                // the indexing throws.
                if ((string)jo["login"] != null)
                {
                    JObject cp = (JObject)jo["curProfile"];
                    ZentavikLogin = (string)cp["name"];
                    ZentavikBlockMode = (string)cp["blockMode"];


                }

                // A uid in any message replaces the stored one; a message without a uid keeps the
                // old value.
                var id = (string)jo["uid"];
                if (id != null)
                {
                    uid = id;
                }

            }

        }


        public void pushToZentavik(string json)
        {
            // Sends the JSON to the pipe clients through the server's PushMessage.
            _server.PushMessage(json);
        }

        private void OnServerMessage(NamedPipeConnection<string, string> connection, string message)
        {
        }

        public void serverStop()
        {
            _server.Stop();
        }
    }

    /// <summary>
    /// Shape of the outgoing pipe commands. Properties left unset are written as null.
    /// </summary>
    class ZentavikMess
    {
        public string action { get; set; }
        public string refreshToken { get; set; }
        public string accessToken { get; set; }
        public string uid { get; set; }
        public string deviceName { get; set; }
        public string mess { get; set; }
    }
}
