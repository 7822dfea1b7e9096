// Stand-in for the filter backend, which can't be had here. An HttpListener on the prefix given as
// the first argument (default http://127.0.0.1:8085/), with accounts given as login:password
// arguments. GET on any path answers 200 with a non-empty body; a form POST with action=auth
// answers authOK with fresh tokens and the posted clientId (or a new one) when login and password
// match an account, otherwise authError.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace AccountServer
{
    public class AccountServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly IDictionary<string, string> _accounts;

        /// <summary>The body of the last sign-in answer.</summary>
        public string LastAnswer { get; private set; }

        public AccountServer(string prefix, IDictionary<string, string> accounts)
        {
            _listener.Prefixes.Add(prefix);
            _accounts = accounts;
        }

        public void Start()
        {
            _listener.Start();
            var thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var post = context.Request.HttpMethod == "POST";
                var bytes = Encoding.UTF8.GetBytes(post ? Answer(context.Request) : "online");
                context.Response.ContentType = post ? "application/json" : "text/plain";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Answer(HttpListenerRequest request)
        {
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            var form = HttpUtility.ParseQueryString(text);
            string password;
            if (form["action"] != "auth" || form["login"] == null
                || !_accounts.TryGetValue(form["login"], out password) || password != form["password"])
            {
                return JsonConvert.SerializeObject(new { status = "authError" });
            }
            LastAnswer = JsonConvert.SerializeObject(new
            {
                status = "authOK",
                accessToken = Guid.NewGuid().ToString("N"),
                refreshToken = Guid.NewGuid().ToString("N"),
                clientId = form["clientId"] ?? Guid.NewGuid().ToString()
            });
            return LastAnswer;
        }

        static void Main(string[] args)
        {
            var prefix = args.Length > 0 && args[0].StartsWith("http") ? args[0] : "http://127.0.0.1:8085/";
            var accounts = args.Where(a => !a.StartsWith("http") && a.Contains(":"))
                .ToDictionary(a => a.Substring(0, a.IndexOf(':')), a => a.Substring(a.IndexOf(':') + 1));
            new AccountServer(prefix, accounts).Start();
            Console.WriteLine("Listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
