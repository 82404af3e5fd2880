using System.Threading;
using Xunit;

namespace OutlookAddIn2010.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void AddInConnectsToTheRunningClientAndShowsTheButtonsItsPermissionsAllow()
        {
            using (var client = new ClientProcess("--permissions", "\"START_AUDIO:true;START_IM:true;START_WEB_RTC_AUDIO:true;START_WEB_RTC_VIDEO:false;CREATE_BUBBLE:true;\""))
            {
                string host = HostSession.RunProcess(null, "wait 7", "ribbon");
                Thread.Sleep(500);
                Assert.Contains("received connection: client=OUTLOOK 2016 account=me@corp.example email=me@corp.example", client.Output);
                Assert.Contains("button ALEBtnTabMailConnect (hidden)", host);
                Assert.Contains("button ALEBtnTabMailIM \"Chat\"", host);
                Assert.Contains("button ALEBtnTabMailVideoCall (hidden)", host);
            }
        }
    }
}
