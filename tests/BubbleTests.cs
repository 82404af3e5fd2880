using System.Threading;
using Xunit;

namespace OutlookAddIn2010.Tests
{
    public class BubbleTests
    {
        /// <summary>
        /// Gives each call a unique temporary path with no file at it, because the file that
        /// GetTempFileName creates is deleted at once.
        /// </summary>
        private static string Store()
        {
            string store = System.IO.Path.GetTempFileName();
            System.IO.File.Delete(store);
            return store;
        }

        [Fact]
        public void MailCreatesABubbleWithItsPeopleAndAMailWithoutSubjectSendsNothing()
        {
            using (var client = new ClientProcess())
            {
                string host = HostSession.RunProcess(Store(), "add mail Subject=Kickoff; SenderName=Ann; SenderEmailAddress=ann@corp.example; To=bob@corp.example, carl@corp.example",
                    "add mail SenderName=Ann; SenderEmailAddress=ann@corp.example; To=bob@corp.example",
                    "wait 3", "select 1", "wait 1", "ribbon", "click ALEBtnTabMailBubble", "answer OK", "wait 1", "select 2", "wait 1", "ribbon",
                    "click ALEBtnTabMailBubble", "answer OK", "answer OK", "wait 1");
                Thread.Sleep(500);
                Assert.Contains("dialog \"Rainbow\": The item has no subject", host);
                Assert.Contains("received action CREATE_BUBBLE param= data={\"subject\":\"Kickoff\"", client.Output);
                // The recipients come first and the sender last: bob, then carl, then ann.
                Assert.Contains("\"emails\":[\"bob@corp.example\",\"carl@corp.example\",\"ann@corp.example\"]", client.Output);
                // Splitting on the action text gives one more part than there are matches, so 2
                // means only the first mail's click reached the client; the mail with no subject
                // sent nothing.
                Assert.Equal(2, client.Output.Split(new[] { "received action CREATE_BUBBLE" }, System.StringSplitOptions.None).Length);
            }
        }

        [Fact]
        public void MeetingBubbleIsInsertedJoinedUpdatedAndDeletedButNotInThePast()
        {
            using (var client = new ClientProcess())
            {
                string host = HostSession.RunProcess(Store(), "folder calendar",
                    "add appointment Subject=Weekly; Start=2099-03-01 10:00; End=2099-03-01 11:00; MeetingStatus=Meeting; Attendees=bob@corp.example",
                    "add appointment Subject=Old; Start=2001-03-01 10:00; End=2001-03-01 11:00; MeetingStatus=Meeting; Attendees=bob@corp.example",
                    "wait 3", "open 2", "ribbon inspector", "close", "open 1", "ribbon inspector", "click ALEBtnTabAppointmentInsertBubble", "wait 2", "list",
                    "ribbon inspector", "click ALEBtnTabAppointmentJoinBubble", "edit Subject=Weekly (moved)", "save", "wait 1", "delete 1", "answer Yes", "wait 1");
                Thread.Sleep(500);
                // The 2001 appointment is opened first, and its Insert button must show as
                // disabled with the reason in its tip.
                Assert.Contains("button ALEBtnTabAppointmentInsertBubble \"Insert a bubble\" (disabled) tip: You cannot insert a bubble: -the meeting must not take place in the past", host);
                Assert.Contains("1: appointment \"Weekly\" 03/01/2099 10:00:00 - 03/01/2099 11:00:00 olMeeting body:  | Join the Rainbow bubble: https://chat.example/meeting/room1", host);
                Assert.Contains("received action INSERT_BUBBLE param= data={\"subject\":\"Weekly\"", client.Output);
                Assert.Contains("received action JOIN_BUBBLE param= data={\"subject\":\"\",\"timestampIdentifier\":\"\",\"url\":null,\"roomId\":\"room1\"", client.Output);
                Assert.Contains("received action UPDATE_BUBBLE param= data={\"subject\":\"Weekly (moved)\"", client.Output);
                // Deleting the item and answering Yes sends the same room id that the insert
                // returned.
                Assert.Contains("received action DELETE_BUBBLE param= data={\"roomId\":\"room1\"", client.Output);
            }
        }

        [Fact]
        public void ABubbleGetsItsLinkWhenItsWindowIsLeftOrClosedBeforeTheAnswer()
        {
            using (var client = new ClientProcess())
            {
                string host = HostSession.RunProcess(Store(), "folder calendar",
                    "add appointment Subject=Review; Start=2099-04-01 10:00; End=2099-04-01 11:00; MeetingStatus=Meeting; Attendees=bob@corp.example",
                    "add appointment Subject=Retro; Start=2099-04-02 10:00; End=2099-04-02 11:00; MeetingStatus=Meeting; Attendees=bob@corp.example",
                    "wait 3", "open 1", "ribbon inspector", "click ALEBtnTabAppointmentInsertBubble", "open 2", "wait 2", "close",
                    "ribbon inspector", "click ALEBtnTabAppointmentInsertBubble", "close", "wait 2", "list");
                Assert.Contains("\"Review\" 04/01/2099 10:00:00 - 04/01/2099 11:00:00 olMeeting body:  | Join the Rainbow bubble: https://chat.example/meeting/room1", host);
                Assert.Contains("\"Retro\" 04/02/2099 10:00:00 - 04/02/2099 11:00:00 olMeeting body:  | Join the Rainbow bubble: https://chat.example/meeting/room2", host);
            }
        }
    }
}
