/*
 * Unit tests call PipeMessage's static methods directly. IsValidMessage splits pipe text into one
 * complete message (valid) and leftover text (buffer), both passed by ref. Other methods read
 * events, sessions and trailing data from a message, and merge a permission string into ref state.
 * JSON parsing of meetings and of the users list is also covered; the users list fills the static
 * ThisAddIn.usersPool.
 */
using System.Collections.Generic;
using Xunit;
using ActionType = OutlookAddIn2010.PipeMessage.ActionType;

namespace OutlookAddIn2010.Tests
{
    public class PipeMessageTests
    {
        [Fact]
        public void FramingTakesOneMessageAndBuffersTheRest()
        {
            string valid = "", buffer = "";
            string first = "<message><event type=\"STATUS\" param=\"LOGIN\"/></message>";
            // The complete first message goes to valid and the start of the next one to buffer, so
            // the call returns true.
            Assert.True(PipeMessage.IsValidMessage(first + "<message><event", "", ref valid, ref buffer));
            Assert.Equal(first, valid);
            Assert.Equal("<message><event", buffer);

            // an unfinished message is kept whole, a ping is framed but not valid, garbage is dropped
            Assert.False(PipeMessage.IsValidMessage("<message><event", "", ref valid, ref buffer));
            // The unfinished message stays in buffer whole and is not appended to.
            Assert.Equal("<message><event", buffer);
            // A partial start tag is kept as well.
            Assert.False(PipeMessage.IsValidMessage("<mess", "", ref valid, ref buffer));
            Assert.Equal("<mess", buffer);
            // A message with no content is framed and cleared from buffer, yet is not reported as
            // valid.
            Assert.False(PipeMessage.IsValidMessage("<message></message>", "", ref valid, ref buffer));
            Assert.Equal("", buffer);
            // Text that does not begin a message is dropped, and valid is emptied too.
            Assert.False(PipeMessage.IsValidMessage("garbage<message>", "", ref valid, ref buffer));
            Assert.Equal("", valid);
            Assert.Equal("", buffer);
        }

        [Fact]
        public void FramingRestartsAtASecondStartBeforeTheEnd()
        {
            string valid = "", buffer = "";
            // A second start tag before any end tag restarts framing there; the fragment before it
            // is discarded.
            Assert.True(PipeMessage.IsValidMessage("<message><ev<message><event type=\"STATUS\" param=\"LOGIN\"/></message>", "", ref valid, ref buffer));
            Assert.Equal("<message><event type=\"STATUS\" param=\"LOGIN\"/></message>", valid);
        }

        [Fact]
        public void EventsSessionsAndDataAreRead()
        {
            ActionType action = ActionType.ACTION_UNKNOWN;
            string param = "", session = "", domain = "";
            Assert.True(PipeMessage.IsActionResultOrEventMessage("<message><event type=\"STATUS\" param=\"LOGIN\"/></message>", ref action, ref param));
            Assert.Equal(ActionType.STATUS, action);
            Assert.Equal("LOGIN", param);
            // An unknown event type returns false and sets action to ACTION_UNKNOWN.
            Assert.False(PipeMessage.IsActionResultOrEventMessage("<message><event type=\"NO_SUCH\" param=\"x\"/></message>", ref action, ref param));
            Assert.Equal(ActionType.ACTION_UNKNOWN, action);

            Assert.True(PipeMessage.IsSessionMessage("<message><session sessionID=\"s1\" domainName=\"d.example\"/></message>", ref session, ref domain));
            Assert.Equal("s1", session);
            Assert.Equal("d.example", domain);
            // A session element without sessionID is rejected.
            Assert.False(PipeMessage.IsSessionMessage("<message><session domainName=\"d\"/></message>", ref session, ref domain));

            // The data is the text after the event element and before the closing tag.
            Assert.Equal("[1,2]", PipeMessage.GetMessageData("<message><event type=\"USERS_LIST\" param=\"\"/>[1,2]</message>"));
        }

        [Fact]
        public void PermissionsSetEachMediaAndTheRestrictions()
        {
            // START_WEB_RTC_VIDEO starts true but is absent from the string below, and it ends
            // false.
            var permissions = new Dictionary<ActionType, bool>
            {
                { ActionType.START_AUDIO, true }, { ActionType.START_IM, false }, { ActionType.START_WEB_RTC_VIDEO, true }
            };
            // userRestriction starts true; the first string has no token for it, and it ends
            // false.
            bool withMedia = false, domainRestriction = false, userRestriction = true;
            List<string> domains = null;
            PipeMessage.ParsePermissions("START_AUDIO:false;START_IM:true;domainsList:[a.example;b.example;a.example];", ref permissions,
                ref withMedia, ref domainRestriction, ref domains, ref userRestriction);

            Assert.False(permissions[ActionType.START_AUDIO]);
            Assert.True(permissions[ActionType.START_IM]);
            Assert.False(permissions[ActionType.START_WEB_RTC_VIDEO]);
            Assert.True(withMedia);
            Assert.True(domainRestriction);
            Assert.False(userRestriction);
            // The repeated a.example is dropped and first-seen order is kept: [a;b;a] gives a, b.
            Assert.Equal(new[] { "a.example", "b.example" }, domains);

            // Explicit restriction tokens are applied, and with only START_AUDIO:false present,
            // withMedia ends false.
            PipeMessage.ParsePermissions("START_AUDIO:false;userRestriction:true;domainRestriction:false;", ref permissions,
                ref withMedia, ref domainRestriction, ref domains, ref userRestriction);
            Assert.False(withMedia);
            Assert.False(domainRestriction);
            Assert.True(userRestriction);

            // an empty field is empty, not the text after it
            Assert.Equal("", PipeMessage.GetValueOfPermissionToken("domainRestriction:;userRestriction:true;", "domainRestriction", "true"));
        }

        [Fact]
        public void AMeetingWithoutItsSectionsIsInvalid()
        {
            // Each JSON lacks a section that IsValid checks: conference, details, or the passcode
            // contents.
            Assert.False(JsonExtensions.FromJson<ScheduledMeeting>("{\"jid\":\"j1\"}").IsValid());
            Assert.False(JsonExtensions.FromJson<ScheduledMeeting>("{\"jid\":\"j1\",\"conference\":{\"confEndpointId\":\"c1\"}}").IsValid());
            Assert.False(JsonExtensions.FromJson<ScheduledMeeting>("{\"jid\":\"j1\",\"conference\":{\"confEndpointId\":\"c1\"},\"details\":{\"passCodes\":[{}]}}").IsValid());
        }

        [Fact]
        public void UsersListFillsThePoolAndRefusesOtherJson()
        {
            // usersPool is static and shared, so it is cleared to keep earlier tests' users out.
            ThisAddIn.usersPool.Clear();
            Assert.True(PipeMessage.ParseUsersList("[{\"id\":\"u1\",\"loginEmail\":\"ann@d.example\",\"phonePro\":\"+33 1 23\"}]"));
            Assert.True(ThisAddIn.usersPool.IsEmailKnown("ann@d.example"));
            // A single object rather than an array is refused, as is text that is not JSON.
            Assert.False(PipeMessage.ParseUsersList("{\"id\":\"u2\"}"));
            Assert.False(PipeMessage.ParseUsersList("not json"));
            Assert.Equal(3, PipeMessage.ParseOutlookUsersCount("{\"nbOutlookContacts\":3}"));
            // Unparsable text gives a count of 0.
            Assert.Equal(0, PipeMessage.ParseOutlookUsersCount("oops"));
        }
    }
}
