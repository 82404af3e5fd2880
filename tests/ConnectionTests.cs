/*
 * Two end-to-end tests drive the mail host through HostSession and check what the host and a
 * client process print. The first starts a ClientProcess with a permission string, then reads the
 * ribbon the host prints. The second registers the client program, clicks Connect so the host
 * starts it, then types commands one at a time. It kills the client's processes and disposes the
 * host in a finally block.
 */
using System.Diagnostics;
using System.Text;
using System.Threading;
using Xunit;

namespace OutlookAddIn2010.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void AddInConnectsToTheRunningClientAndShowsTheButtonsItsPermissionsAllow()
        {
            // The asserts below pair START_IM:true with a visible Chat button and
            // START_WEB_RTC_VIDEO:false with a hidden video-call button.
            using (var client = new ClientProcess("--permissions", "\"START_AUDIO:true;START_IM:true;START_WEB_RTC_AUDIO:true;START_WEB_RTC_VIDEO:false;CREATE_BUBBLE:true;\""))
            {
                // RunProcess closes the host's input and waits for it to exit, so the returned
                // text is complete. The wait comes before the ribbon is printed.
                string host = HostSession.RunProcess(null, "wait 7", "ribbon");
                Thread.Sleep(500);
                Assert.Contains("received connection: client=OUTLOOK 2016 account=me@corp.example email=me@corp.example", client.Output);
                Assert.Contains("button ALEBtnTabMailConnect (hidden)", host);
                Assert.Contains("button ALEBtnTabMailIM \"Chat\"", host);
                Assert.Contains("button ALEBtnTabMailVideoCall (hidden)", host);
            }
        }

        [Fact]
        public void ConnectStartsTheRegisteredClientAndTheMailProgramKeepsItsTypedCommands()
        {
            // Waiting for exit finishes registration before the host starts. Its output goes to a
            // StringBuilder that is never read.
            HostSession.StartMono(typeof(Rainbow.Program), "--register", new StringBuilder()).WaitForExit();
            var host = new HostSession();
            try
            {
                // WaitFor polls for up to a minute and does not fail on timeout; the Assert after
                // it does.
                host.Run("ribbon", "click ALEBtnTabMailConnect").WaitFor("received connection");
                Assert.Contains("received connection: client=OUTLOOK 2016 account=me@corp.example", host.Output);
                // Typed one at a time once the client runs, as a user types them.
                for (int i = 1; i <= 4; i++) host.Run("newfolder F" + i).WaitFor("folder F" + i + " added");
                Assert.Contains("folder F4 added", host.Output);
                Assert.DoesNotContain("commands: status NAME", host.Output);
            }
            finally
            {
                // Killing by process name also ends any process of that name that the test did not
                // start.
                foreach (Process p in Process.GetProcessesByName("Rainbow")) p.Kill();
                host.Dispose();
            }
        }
    }
}
