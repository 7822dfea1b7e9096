using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ixdaTia.Tests
{
    /// <summary>
    /// Sign-in and the online check against AccountServer stand-ins on the addresses in App.config.
    /// </summary>
    public class BackendTests
    {
        private static AccountServer.AccountServer Backend(string prefix)
        {
            var server = new AccountServer.AccountServer(prefix, new Dictionary<string, string> { { "anna", "secret1" } });
            server.Start();
            return server;
        }

        [Fact]
        public void RightPasswordPushesTheTokensToTheService()
        {
            // The uid comes from the service side and must come back in setToken, so the test
            // waits until ZentavikConnect has stored it before signing in.
            ServiceLink.Send(@"{""uid"":""client-7""}");
            ServiceLink.WaitFor(() => ZentavikConnect.Instance.uid == "client-7");
            var backend = Backend("http://127.0.0.1:18085/");
            try
            {
                ZentavikModel.auth("anna", "secret1", "desk-1");
            }
            finally
            {
                // Stopping in finally frees port 18085 for the next test even if auth throws;
                // LastAnswer can still be read afterwards.
                backend.Stop();
            }

            JObject pushed;
            // Other pushed messages are skipped until setToken arrives; each take waits up to 10 s
            // and fails the test if nothing comes.
            do
            {
                string message;
                Assert.True(ServiceLink.Received.TryTake(out message, 10000));
                pushed = JObject.Parse(message);
            } while ((string)pushed["action"] != "setToken");
            var answer = JObject.Parse(backend.LastAnswer);
            Assert.Equal((string)answer["accessToken"], (string)pushed["accessToken"]);
            Assert.Equal((string)answer["refreshToken"], (string)pushed["refreshToken"]);
            Assert.Equal("client-7", (string)pushed["uid"]);
        }

        [Fact]
        public void WrongPasswordOrNoBackendShowsTheError()
        {
            var backend = Backend("http://127.0.0.1:18085/");
            // Resetting the status first means a status left over from another test cannot satisfy
            // the assertion.
            ZentavikModel.setStatus("auth");
            ZentavikModel.auth("anna", "wrong", "desk-1");
            Assert.Equal("authError", ZentavikModel.getStatus());

            // With no listener on the port, even the right password must end in authError.
            backend.Stop();
            ZentavikModel.setStatus("auth");
            ZentavikModel.auth("anna", "secret1", "desk-1");
            Assert.Equal("authError", ZentavikModel.getStatus());
        }

        [Fact]
        public void OnlineCheckFallsBackToPlainHttp()
        {
            var main = Backend("http://127.0.0.1:18085/");
            var fallback = Backend("http://127.0.0.1:18086/");
            // The test expects HTTPS to be reported while the first address answers, plain HTTP
            // once only 18086 answers, and offline once neither does.
            ServiceLink.WaitFor(() => ZentavikModel.Instance.getOnline() && ZentavikModel.Instance.getIsHTTPS(), ZentavikModel.zentavikOnline);

            main.Stop();
            ServiceLink.WaitFor(() => ZentavikModel.Instance.getOnline() && !ZentavikModel.Instance.getIsHTTPS(), ZentavikModel.zentavikOnline);

            fallback.Stop();
            ServiceLink.WaitFor(() => !ZentavikModel.Instance.getOnline(), ZentavikModel.zentavikOnline);
        }
    }
}
