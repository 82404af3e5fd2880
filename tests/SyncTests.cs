/*
 * One test runs the host twice against the same store while a ClientProcess records what reaches
 * it. The first run adds contacts in two folders. The second run must send only the new, changed
 * and deleted contacts.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace OutlookAddIn2010.Tests
{
    public class SyncTests
    {
        [Fact]
        public void ContactsOfAllFoldersReachTheClientAndFollowEachChangeButAreNotSentAgainAfterARestart()
        {
            // The temp file is deleted so the first run starts with no store.
            string store = Path.GetTempFileName();
            File.Delete(store);
            using (var client = new ClientProcess())
            {
                // The Picture field leads to the photo URL asserted below. The final wait gives
                // the sync time to finish before the host exits.
                HostSession.RunProcess(store, "folder contacts", "add contact FirstName=Ann; LastName=Lee; FullName=Ann Lee; Email1Address=ann@corp.example; Picture=JPEG",
                        "add contact FullName=Bob Ray; Email1Address=bob@corp.example", "newfolder Work", "folder contacts/Work",
                        "add contact FullName=Carl Oz; Email1Address=carl@corp.example; MobileTelephoneNumber=+44 77", "wait 14");
                Thread.Sleep(500);
                Assert.Contains("client: holds 3 contact(s)", client.Output);
                Assert.Contains("\"photo\":\"file:///", client.Output);
                // Output up to this offset belongs to the first run, so the second run's asserts
                // ignore it.
                int firstRun = client.Output.Length;

                // The new contact gets ID 4. Changing contact 1 is sent as USER_UPDATED, and
                // deleting contact 2 as USER_REMOVED, taking the count from 4 to 3.
                HostSession.RunProcess(store, "wait 14", "folder contacts", "add contact FullName=Dan New; Email1Address=dan@corp.example", "wait 1",
                        "change 1 MobileTelephoneNumber=+33 7 00", "wait 1", "delete 2", "wait 1");
                Thread.Sleep(500);
                // Stripping \r lets the \n-joined expectations below match on either line ending.
                string secondRun = client.Output.Substring(firstRun).Replace("\r", "");
                Assert.Contains("received action OUTLOOK_USERS_COUNT param=\nreceived action USER_UPDATED param= data=[{\"contactID\":\"0000000000000004\"", secondRun);
                Assert.Contains("client: holds 4 contact(s)\nreceived action USER_UPDATED param= data=[{\"contactID\":\"0000000000000001\"", secondRun);
                Assert.Contains("\"mobilePhone\":\"+33 7 00\"", secondRun);
                Assert.Contains("received action USER_REMOVED param= data={\"contactsID\": [\"0000000000000002\"]}\nclient: holds 3 contact(s)", secondRun);
            }
        }
    }
}
