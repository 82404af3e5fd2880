using System.IO;
using System.Threading;
using Xunit;

namespace OutlookAddIn2010.Tests
{
    public class CallTests
    {
        /// <summary>
        /// Ann has both a business and a mobile number; the expected labels and calls show them
        /// without spaces, so +33 1 23 45 67 becomes +331234567.
        /// </summary>
        private const string Ann = "add contact FirstName=Ann; LastName=Lee; FullName=Ann Lee; Email1Address=ann@corp.example; BusinessTelephoneNumber=+33 1 23 45 67; MobileTelephoneNumber=+33 6 11 22 33";

        [Fact]
        public void CallMenuListsEachPhoneAndEachEntryCallsItsNumber()
        {
            using (var client = new ClientProcess())
            {
                string host = HostSession.RunProcess(null, "folder contacts", Ann, "add contact FullName=Bob Nobody", "wait 3", "select 1", "wait 1", "ribbon",
                    "click ALEMenuTabContactsCall_btn1", "click ALEMenuTabContactsCall_btn2", "click ALEBtnTabContactsIM", "menu",
                    "click ALECMMenuTabContactsCall_btn2", "card ann@corp.example", "click ALECCVideoCall", "select 2", "wait 1", "ribbon", "wait 1");
                Thread.Sleep(500);
                Assert.Contains("button ALEMenuTabContactsCall_btn1 \"Business (+331234567)\"", host);
                Assert.Contains("button ALEMenuTabContactsCall_btn2 \"Mobile (+336112233)\"", host);
                // Console.WriteLine may end lines with \r\n, so removing \r lets one expected text
                // hold on any platform; the \n after each number shows that the param ended there.
                Assert.Contains("received action START_AUDIO param=+331234567\n", client.Output.Replace("\r", ""));
                // The mobile entry, IM, the context menu's mobile entry and the card's video call
                // must reach the client in exactly this order.
                Assert.Contains("received action START_AUDIO param=+336112233\nreceived action START_IM param=ann@corp.example\nreceived action START_AUDIO param=+336112233\nreceived action START_WEB_RTC_VIDEO param=ann@corp.example\n", client.Output.Replace("\r", ""));
                // a contact with no phone: no call entry
                Assert.EndsWith("menu ALEBtnTabContactsCall_menu (hidden)", host.Substring(0, host.LastIndexOf("button ALEBtnTabContactsVideoCall")).TrimEnd());
            }
        }

        [Fact]
        public void ASendersMailInTheInboxListsTheirPhonesAfterTheirMailWasShownInDeletedItems()
        {
            using (var client = new ClientProcess())
            {
                string host = HostSession.RunProcess(null, "folder contacts", Ann, "folder mail",
                    "add mail Subject=Old; SenderName=Ann Lee; SenderEmailAddress=ann@corp.example; To=me@corp.example",
                    "add mail Subject=New; SenderName=Ann Lee; SenderEmailAddress=ann@corp.example; To=me@corp.example",
                    "delete 1", "wait 3", "folder deleted", "select 1", "menu", "wait 1", "folder mail", "select 1", "wait 1", "ribbon");
                // Only the text from the last "folder " on is searched, so what was printed while
                // the mail was shown in Deleted Items does not count.
                Assert.Contains("button ALEMenuTabMailCall_btn1 \"Business (+331234567)\"", host.Substring(host.LastIndexOf("folder ")));
            }
        }

        [Fact]
        public void UserUpdateFromTheClientRefreshesTheShownPersonsButtons()
        {
            string users = Path.GetTempFileName();
            File.WriteAllText(users, "[]");
            using (var client = new ClientProcess("--users", users, "--permissions", "\"START_AUDIO:true;START_IM:true;START_WEB_RTC_AUDIO:true;START_WEB_RTC_VIDEO:true;CREATE_BUBBLE:true;userRestriction:true;\""))
            {
                string host;
                using (var session = new HostSession())
                {
                    // WaitFor holds until the contacts ribbon has been printed, so the user update
                    // comes after that first ribbon.
                    session.Run("folder contacts", Ann, "wait 3", "select 1", "wait 1", "ribbon").WaitFor("launcher ALEGroupTabContactsLauncher");
                    client.Send("user {\"id\":\"u1\",\"loginEmail\":\"ann@corp.example\",\"status\":\"online\"}");
                    session.Run("wait 8", "ribbon").Dispose();
                    host = session.Output;
                }
                // This is the index of the second "tab TabContacts". The text before it is the
                // ribbon printed before the update, and the text after it is the one printed after
                // "wait 8".
                int update = host.IndexOf("tab TabContacts", host.IndexOf("tab TabContacts") + 1);
                Assert.Contains("button ALEBtnTabContactsVideoCall \"Video call\" (disabled)", host.Substring(0, update));
                Assert.Contains("button ALEBtnTabContactsVideoCall \"Video call\" tip", host.Substring(update));
            }
        }

        [Fact]
        public void AUsersListLongerThanOneReadKeepsTheAccentedAddressThatTheReadCuts()
        {
            string before = "<message><event type=\"USERS_LIST\" param=\"\"/>", zoe = "{\"id\":\"z\",\"status\":\"online\",\"phonePro\":\"+33 1 23 45 67\",\"loginEmail\":\"zo";
            var users = new System.Text.StringBuilder("[");
            // Adds colleagues u1, u2 and so on until the prefix and the array reach 1900
            // characters.
            for (int i = 1; before.Length + users.Length < 1900; i++) users.Append("{\"id\":\"u" + i + "\",\"loginEmail\":\"colleague" + i + "@corp.example\"},");
            // the last colleague's name is as long as it takes for the add-in's first 2048-byte read to end inside the é
            string last = "{\"id\":\"u0\",\"displayName\":\"\"},";
            // Insert at Length - 3 lands inside u0's empty displayName quotes. The padding makes
            // before, the array so far and zoe add up to 2047 ASCII characters, and é is two bytes
            // in UTF-8, so byte 2048 of the message is é's first byte and byte 2049 its second.
            users.Append(last.Insert(last.Length - 3, new string('a', 2047 - before.Length - users.Length - last.Length - zoe.Length)));
            string file = Path.GetTempFileName();
            // Closes Zoé's address with the é and ends the array, so the file holds one JSON
            // array.
            File.WriteAllText(file, users + zoe + "\u00e9@corp.example\"}]");
            // Users are not restricted at first; the permissions command below turns the
            // restriction on.
            using (var client = new ClientProcess("--users", file, "--permissions", "\"START_AUDIO:true;CREATE_BUBBLE:false;domainRestriction:false;\""))
            {
                string host;
                using (var session = new HostSession())
                {
                    // The contact's address holds the same é that the read splits, so the
                    // assertion below can only pass if that character arrives whole.
                    session.Run("folder contacts", "add contact FullName=Zo\u00e9 Roy; Email1Address=zo\u00e9@corp.example", "wait 4", "list").WaitFor("1: contact");
                    // the add-in asks for the users list, alone on the pipe, once users are restricted
                    client.Send("permissions START_AUDIO:true;CREATE_BUBBLE:true;domainRestriction:false;userRestriction:true;");
                    session.Run("wait 1", "select 1", "wait 1", "ribbon").Dispose();
                    host = session.Output;
                }
                // the pool knows her by her address, so her phone number can be called
                Assert.Contains("button ALEBtnTabContactsCall \"Phone call   \" tip", host);
            }
        }
    }
}
