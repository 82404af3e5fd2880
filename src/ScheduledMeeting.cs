using log4net;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using System;

namespace OutlookAddIn2010
{
    /// <summary>
    /// schedulesmeeting JSON model
    /// </summary>
    [DataContract]
    public class ScheduledMeeting
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ScheduledMeeting));

        /// <summary>
        /// jabber-id 
        /// </summary>
        [DataMember]
        public string jid;
        /// <summary>
        /// V2 - dreams meeting id
        /// </summary>
        [DataMember]
        public string dbId;        
        /// <summary>
        /// name of the schedules meeting
        /// </summary>
        [DataMember]
        public string name;
        /// <summary>
        /// description of the meeting 
        /// </summary>
        [DataMember]
        public string desc;
        /// <summary>
        /// host location
        /// </summary>
        [DataMember]
        public string currentLocationCode;
        /// <summary>
        /// conference section
        /// </summary>
        [DataMember]
        public Conference conference;
        /// <summary>
        /// determines if the current user is the owner of the meeting
        /// </summary>
        [DataMember]
        public bool owner;
        /// <summary>
        /// list of users invited to the meeting. 
        /// format type J for a jabber-id, V2 for a dreams User id and E for an email address
        /// </summary>
        [DataMember]
        public List<string> users;
        /// <summary>
        /// rean only - meeting connection details. Refrech needed
        /// </summary>
        [DataMember]
        public Details details;
        /// <summary>
        /// date of last synchronization with the gatekeeper ws
        /// </summary>
        [DataMember]
        public DateTime lastUpdate;
        /// <summary>
        /// Read only - Link used to join a personal meeting
        /// </summary>
        [DataMember]
        public string link;
     
        #region METHODS

        /// <summary>
        /// Indicate if the sheduled meeting is a personal meeting
        /// </summary>
        /// <returns>true if personal meeting</returns>
        public bool IsPersonalMeeting()
        {
            // Only the presence of a link marks a personal meeting. Clear() empties the link, so a
            // cleared meeting is never reported as personal.
            return !string.IsNullOrEmpty(link);
        }

        /// <summary>
        /// check if ScheduledMeeting has the minimum data needed
        /// </summary>
        /// <returns>true if valid o/p</returns>
        public bool IsValid()
        {
            // Checks run in order and stop at the first failure, so the debug log names only the
            // first missing field.
            if (string.IsNullOrEmpty(jid)){
                log.DebugFormat("Invalid ScheduledMeeting - jid is empty");
                return false;
            }            
            // A missing conference or details section, or a missing array, counts as empty.
            if (string.IsNullOrEmpty(conference?.confEndpointId))
            {
                log.DebugFormat("Invalid ScheduledMeeting - conference.confEndpointId is empty");
                return false;
            }
            if ((details?.passCodes?.Count() ?? 0) == 0)
            {
                log.DebugFormat("Invalid ScheduledMeeting - details.passCodes is empty");
                return false;
            }
            if ((details.phoneNumbers?.Count() ?? 0) == 0)
            {
                log.DebugFormat("Invalid ScheduledMeeting - details.phoneNumbers is empty");
                return false;
            }            
            return true;
        }

        /// <summary>
        /// clear the jabber-Id
        /// </summary>
        public void Clear()
        {
            // Identifiers are set to empty strings rather than null. Afterwards IsValid returns
            // false and IsPersonalMeeting returns false until new identifiers are assigned.
            this.jid = "";
            this.link = "";
            // conference is checked for null here and in IsValid, unlike in ToLogString.
            if(conference!=null)
                this.conference.confEndpointId = "";
        }

        /// <summary>
        /// add the current OL user in the list of users
        /// </summary>
        public void AddCurrentOLUser()
        {                        
            // users must be non-null. Contains uses case-sensitive string equality, so the same
            // address in different casing is added again. The check keeps at most one exact copy,
            // which is what ToJsonString relies on.
            if (!users.Contains(ThisAddIn.userEmailAddress))
                users.Add(ThisAddIn.userEmailAddress);
        }

        
        #endregion


        /// <summary>
        /// toString from the OL perspective
        /// </summary>
        /// <returns>a nice string</returns>
        public string ToLogString()
        {
            string s = "";
            // jid and confEndpointId are written as is, while name, desc and users go through the
            // masking helpers.
            s += "\tjid:["+jid+"]\n";
            s += "\tname:[" + ToolboxUtil.LogFirstAndLastCharacter(name) + "]\n";
            s += "\tdesc:[" + ToolboxUtil.LogFirstAndLastCharacter(desc) + "]\n";
            // Throws if conference is null.
            s += "\tconfEndpointId:[" + this.conference.confEndpointId + "]\n";            
            s += "\tstartDate:[" + conference.scheduledStartDate + "]\n";
            s += "\tendDate:[" + conference.scheduledEndDate + "]\n";
            s += "\tlastUpdate:[" + lastUpdate + "]\n";
            s += "\tusers:[" + ToolboxUtil.LogEmails(users) + "]\n";
            return s;
        }

        /// <summary>
        /// to be sure, the OL User is not part of the meeting, sends the ParticipantsList 
        /// to Android device, remove the current User
        /// </summary>
        /// <returns>Users list without current OL user</returns>
        public string ToJsonString()
        {
            // This mutates this instance: after serialising, users no longer holds the current
            // user, and AddCurrentOLUser must be called again if it is needed locally. Remove
            // deletes only the first exact match, which is enough while entries are only added
            // through AddCurrentOLUser. Throws if users is null.
            if (users.Contains(ThisAddIn.userEmailAddress))
                users.Remove(ThisAddIn.userEmailAddress);
            // Every [DataMember] field is serialised, including details and link, which come from
            // the gatekeeper.
            return JsonExtensions.ToJson<ScheduledMeeting>(this);
        }

        #region DATACONTRACT

        /// <summary>
        /// json - conference
        /// </summary>
        [DataContract]
        public class Conference
        {
            /// <summary>
            /// Shell Id
            /// </summary>
            [DataMember]
            public string confEndpointId;
            /// <summary>
            /// scheduled start date, format UTC. Used in combination with the timeZone (in details) to know when the meeting will start on the host device
            /// </summary>
            [DataMember]
            public DateTime scheduledStartDate;
            /// <summary>
            /// scheduled end date, format UTC. Used in combination with the timeZone (in details) to know when the meeting will end on the host device
            /// </summary>
            [DataMember]
            public DateTime scheduledEndDate;
            /// <summary>
            /// meeting type - always set to video
            /// </summary>
            [DataMember]
            public string mediaType; //"video"            
        }

        /// <summary>
        /// json - delegate type
        /// </summary>
        [DataContract]
        public class Details
        {
            [DataContract]
            public class PassCode
            {
                [DataMember]
                public string name;
                [DataMember]
                public string value;
            }

            [DataContract]
            public class PhoneNumber
            {
                [DataMember]
                public string locationcode;
                [DataMember]
                public string location;
                [DataMember]
                public string number;
            }

            [DataMember]
            public PassCode[] passCodes;
            [DataMember]
            public PhoneNumber[] phoneNumbers;            
        }



        #endregion
    }

}
