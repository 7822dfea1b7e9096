/*
 * Sends JSON over the pipe as the local service would and polls until ZentavikConnect and
 * ZentavikModel show the result. The tests run one at a time on the shared ServiceLink, so each
 * sets the model status it starts from.
 */
using Xunit;

namespace ixdaTia.Tests
{
    public class ServiceLinkTests
    {
        [Fact]
        public void StatusMessageFillsTheClientState()
        {
            // Starting from "auth" means the later "status" can only come from this message.
            ZentavikModel.setStatus("auth");
            // The test expects login to come from email and ZentavikUserName from organization,
            // not from the user's name.
            ServiceLink.Send(@"{""action"":""status"",""profile"":{""age"":""12+"",""name"":""Kids"",""blockMode"":""deny"",""profileSrc"":""group""},
                ""userData"":{""subscriptionTill"":""2030-01-01"",""email"":""anna@example.org"",""org"":true,""organization"":""School 5"",""name"":""Anna""},
                ""deviceName"":""desk-1"",""serviceStatus"":""1"",""accessToken"":""yes""}");

            ServiceLink.WaitFor(() => ZentavikModel.getStatus() == "status");
            var connect = ZentavikConnect.Instance;
            Assert.Equal("anna@example.org", connect.ZentavikLogin);
            Assert.Equal("School 5", connect.ZentavikUserName);
            Assert.Equal("12+", connect.ZentavikAge);
            Assert.Equal("Kids", connect.ProfileName);
            Assert.Equal("deny", connect.ZentavikBlockMode);
            Assert.Equal("group", connect.ZentavikProfileSrc);
            Assert.Equal("2030-01-01", connect.ZentavikSubscriptionTill);
            Assert.Equal("desk-1", connect.DeviceName);
            Assert.Equal("1", connect.ZentavikStatus);
            Assert.Equal("yes", connect.isAuth);
        }

        [Fact]
        public void ActionsReachTheModelAndThePopup()
        {
            ZentavikModel.setStatus("status");
            // An auth action with an empty token moves the model back to the sign-in state.
            ServiceLink.Send(@"{""action"":""auth"",""token"":""""}");
            ServiceLink.WaitFor(() => ZentavikModel.getStatus() == "auth");

            // The counter text reaches the model unchanged and can be read back with getProp.
            ServiceLink.Send(@"{""action"":""counter"",""mess"":""42""}");
            ServiceLink.WaitFor(() => ZentavikModel.getProp("counter") == "42");

            ServiceLink.Send(@"{""action"":""notifi"",""mess"":""Site blocked""}");
            ServiceLink.WaitFor(() => { lock (ServiceLink.Notifications) return ServiceLink.Notifications.Contains("Site blocked"); });

            // Its getProfile call then reaches the Service Control Manager, which Mono lacks.
            ServiceLink.Send(@"{""action"":""tokenSet""}");
            // The test expects tokenSet alone to return the model to "status".
            ServiceLink.WaitFor(() => ZentavikModel.getStatus() == "status");
        }

        [Fact]
        public void TextThatIsNotJsonIsIgnored()
        {
            // Text that is not JSON must leave the reader running: the counter message after it
            // still arrives, and "7" differs from the "42" another test may have left.
            ServiceLink.Send("not json {");
            ServiceLink.Send(@"{""action"":""counter"",""mess"":""7""}");
            ServiceLink.WaitFor(() => ZentavikModel.getProp("counter") == "7");
        }
    }
}
