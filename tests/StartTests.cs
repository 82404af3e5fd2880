/*
 * One test starts the host with the add-in, adds and opens a contact, and prints both ribbons. It
 * then checks the mail group and its Connect button, the hidden contact group, and that no error
 * text was printed.
 */
using Xunit;

namespace OutlookAddIn2010.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartedAddInShowsTheConnectButtonAndWrapsAnOpenedContact()
        {
            string output = HostSession.RunProcess(null, "ribbon", "folder contacts", "add contact FullName=Ann Lee; Email1Address=ann@corp.example",
                "open 1", "ribbon inspector", "close");
            Assert.DoesNotContain("is not a public method", output);
            Assert.Contains("group ALEGroupTabMail \"Rainbow\"", output);
            Assert.Contains("button ALEBtnTabMailConnect \"Connect\"", output);
            Assert.Contains("group ALEGroupTabContact (hidden)", output);
            Assert.DoesNotContain("error:", output);
        }
    }
}
