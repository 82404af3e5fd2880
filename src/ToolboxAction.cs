/*
 * Connects the Outlook add-in to an external application over a PipeClient and keeps the add-in's
 * shared static state on ThisAddIn in step with what the pipe reports. The constructor hooks every
 * pipe notification and creates one of two contact-sync engines, chosen by useSmartSync. Incoming
 * status, session and permission events rewrite ThisAddIn.connectionStatus, ThisAddIn.userStatus
 * and ThisAddIn.permissionsReceived, then raise ConnectionChanged or re-raise the user events.
 * Every outgoing request, including those from the sync engines, goes through PerformAction.
 * PerformAction refuses all but Connect and Disconnect unless the status is Connected, builds the
 * message with PipeMessage.GetActionMessage and the current sessionID, and sends it.
 */
using System;
using System.Collections.Generic;
using System.Text;

using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

/*******************************************
 * This class provides method to allow Outlook
 * to interact with Rainbow
 * 
 * This is a meta-question class between Outlook's plugin and Rainbow
 * Note that it works as a singleton.
 * 
 * It relies on a PipeClient class to interact with the Rainbow part (PipeClient in the existing Rainbox API)
 * 
 * @see		PipeClient class
 * 
 *******************************************/

namespace OutlookAddIn2010
{
    /// <summary>
    /// This class provides direct action in Rainbow
    /// </summary>
    public class ToolboxAction
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ToolboxAction));

        /// <summary>
        /// Session identifier stamped into every outgoing message; it stays empty until the pipe
        /// raises SessionIDChanged, and is replaced each time that event fires.
        /// </summary>
        private string sessionID = "";
        /// <summary>
        /// Single channel for all traffic in both directions; created once in the constructor and
        /// never reassigned, so the event subscriptions made there last for the life of this
        /// instance.
        /// </summary>
        private PipeClient pipeClient = null;
        // Contact sync
        private SynchroContact synchroContact = null;
        /// <summary>
        /// The constructor creates only one of synchroContact and smartSynchroContact, picked by
        /// useSmartSync; the other stays null, so InitContactSynchronisation and
        /// StopContactSynchronisation must test the same flag to reach the engine that exists.
        /// </summary>
        private SmartSynchroContact smartSynchroContact = null;

        /// <summary>
        /// Requests accepted by PerformAction. Most map to one pipe action type. Connect and
        /// Disconnect only act locally, MakeVideoCall is refused, and ConnectAuto has no case, so
        /// it sends nothing and returns true when connected.
        /// </summary>
        public enum Type
        {
            Connect,
            ConnectAuto,
            Disconnect,
            AskNumberOfOutlookContacts,
            ClearOutlookContacts,
            AskUsersList,
            GiveUsersUpdated,
            GiveUsersRemoved,
            StartIm,
            MakeCall,
            MakeCallByEmail,
            MakeVideoCallByEmail,
            MakeVideoCall,
            MakeSharingOnly,
            MakeSharingWithAudio,
            CreateBubble,
            InsertBubble,
            UpdateBubble,
            DeleteBubble,
            JoinBubble
        }

        /// <summary>
        /// Carries no data: subscribers are expected to read ThisAddIn.connectionStatus and
        /// ThisAddIn.userStatus. It is raised after every user-status change and again once
        /// permissions are processed.
        /// </summary>
        public event EventHandler ConnectionChanged;

        /// <summary>
        /// Last raw status read from the pipe, written only in PipeClient_UserStatusChanged; it is
        /// separate from the shared ThisAddIn.userStatus object that holds permissions and call
        /// flags.
        /// </summary>
        private PipeMessage.UserStatus userStatus = PipeMessage.UserStatus.USER_STATUS_UNKNOWN;

        /// <summary>
        /// Both user events re-raise the pipe's IdEventArgs unchanged, but with this instance as
        /// sender instead of the PipeClient.
        /// </summary>
        public event EventHandler<IdEventArgs> RainbowUserUpdated;
        public event EventHandler<IdEventArgs> RainbowUserCreated;

        /// <summary>
        /// SmartSync allows you to avoid unsync the all outlook contacts each time you change any contact
        /// When SmartSync is used outlook contact syncing is much faster.
        /// If there is coding problem with SmartSync you may set this var. to false to support Legacy sync mode.
        /// </summary>
        private bool useSmartSync = true;

        /// <summary>
        /// constructor
        /// </summary>
        public ToolboxAction()
        {
            // The constructor does not connect the pipe itself; it only wires handlers, and
            // connecting happens later through PerformAction(Connect) or
            // CheckPipeConnectionFromExplorer.
            log.Debug("[ToolboxAction] constructor");

            // Each handler is subscribed exactly once here and none is ever unsubscribed in this
            // class.
            this.pipeClient = new PipeClient();
            this.pipeClient.PermissionsChanged += PipeClient_PermissionsChanged;
            this.pipeClient.UserStatusChanged += PipeClient_UserStatusChanged;
            this.pipeClient.SessionIDChanged += PipeClient_SessionIDChanged;
            this.pipeClient.UsersListChanged += PipeClient_UsersListChanged;

            this.pipeClient.UserUpdated += PipeClient_UserUpdated;
            this.pipeClient.UserCreated += PipeClient_UserCreated;

            // Field initializers run before the constructor body, so useSmartSync already holds
            // its declared value when this branch is chosen.
            if (useSmartSync)
            {
                // The count reply is only consumed by the smart engine, so the pipe handler for it
                // is attached only in this branch.
                this.pipeClient.OutlookUsersCountReceived += PipeClient_OutlookUsersCountReceived;
                // Smart sync init
                this.smartSynchroContact = new SmartSynchroContact();

                // The smart engine raises four requests: clear, count, create and delete. Create
                // and delete share their handlers with the legacy engine.
                this.smartSynchroContact.MessageClearOutlookContactsInRainbowDB += SynchroContact_MessageClearOutlookContactsInRainbowDB;
                this.smartSynchroContact.MessageGetNbOfOLContactsInRainbowDB += SynchroContact_MessageGetNumberOfOutlookContacts;
                this.smartSynchroContact.MessageCreateContacts += SynchroContact_MessageCreateContacts;
                this.smartSynchroContact.MessageDeleteContacts += SynchroContact_MessageDeleteContacts;
            }
            else { 
                //Contact sync init
                this.synchroContact = new SynchroContact();
                // The legacy engine only raises create and delete requests; it has no clear or
                // count callbacks.
                this.synchroContact.MessageCreateContacts += SynchroContact_MessageCreateContacts;
                this.synchroContact.MessageDeleteContacts += SynchroContact_MessageDeleteContacts;
            }
        }

        //-----
        // Actions from SynchroContact class
        //-----
        
        /// <summary>
        /// Delete all Outlook contacts from Rainbow db
        /// </summary>
        private void SynchroContact_MessageClearOutlookContactsInRainbowDB()
        {
            // Each sync callback checks the connection itself, so a request raised while
            // disconnected is dropped quietly without reaching PerformAction's warning log.
            if (ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.Connected)
            {
                // Clearing needs no payload, so the data argument is empty and rawData keeps its
                // default.
                PerformAction(ToolboxAction.Type.ClearOutlookContacts,
                    "");
            }
        }

        /// <summary>
        /// Builds the removal payload by hand as a JSON object holding one string array and sends
        /// it as USER_REMOVED.
        /// </summary>
        private void SynchroContact_MessageDeleteContacts(List<string> contactsIDList)
        {
            if (ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.Connected)
            {
                // The opening text is 16 characters long, which is what the length test below
                // compares against.
                StringBuilder sbContactsIDs = new StringBuilder("{\"contactsID\": [");
                foreach (string contactID in contactsIDList)
                {
                    // The comma is added once the builder has grown past the prefix. Worked
                    // through for IDs "abc" and "def": at the first ID the length is 16, so no
                    // comma is added and the length becomes 21; at the second ID 21 > 20 adds the
                    // comma, giving {"contactsID": ["abc","def"]}.
                    if (sbContactsIDs.Length > 20)
                        sbContactsIDs.Append(",");

                    sbContactsIDs.Append("\"");
                    sbContactsIDs.Append(contactID);
                    sbContactsIDs.Append("\"");
                }
                // An empty list still produces {"contactsID": []} and is still sent.
                sbContactsIDs.Append("]}");
                // The JSON goes in the rawData slot, not in dataNotEncoding, which is left empty.
                PerformAction(ToolboxAction.Type.GiveUsersRemoved,
                    "",
                    sbContactsIDs.ToString());
            }
        }

        /// <summary>
        /// Asks the pipe how many Outlook contacts it holds; the answer comes back asynchronously
        /// through PipeClient_OutlookUsersCountReceived.
        /// </summary>
        private void SynchroContact_MessageGetNumberOfOutlookContacts()
        {
            if (ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.Connected)
            {
                PerformAction(ToolboxAction.Type.AskNumberOfOutlookContacts,
                    "");
            }
        }

        private void SynchroContact_MessageCreateContacts(List<Contact> contactsList)
        {
            if (ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.Connected)
            {
                // Camel-case names are applied to every property Newtonsoft writes, so a property
                // named DisplayName would be emitted as displayName.
                var serializerSettings = new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                };

                // The list is written as a JSON array; an empty list gives "[]", which is still
                // sent.
                string contactListData = JsonConvert.SerializeObject(contactsList, serializerSettings);

                // Like the delete path, the JSON travels as rawData with an empty dataNotEncoding.
                PerformAction(ToolboxAction.Type.GiveUsersUpdated,
                    "",
                    contactListData);
            }
        }


        //-----
        // Actions toward Rainbow
        //-----

        /// <summary>
        /// send a connect/disconnect message
        /// </summary>
        private void SendConnectionMessage()
        {
            // The version label gets a number only when outlookVersion is positive: a value of 16
            // gives "OUTLOOK 16", while zero or less gives "OUTLOOK" alone.
            string outlookVersionString = "";
            if (ThisAddIn.outlookVersion > 0)
                outlookVersionString = "OUTLOOK " + ThisAddIn.outlookVersion.ToString();
            else
                outlookVersionString = "OUTLOOK";

            // The null-conditional operator passes null for the SMTP address when no current
            // account is set, instead of throwing.
            String connectionMessage = PipeMessage.GetConnectionMessage(
                sessionID,
                outlookVersionString,
                ThisAddIn.currentAccount?.SmtpAddress,
                ThisAddIn.userEmailAddress,
                ThisAddIn.assemblyVersion);

            // The email is masked through ToolboxUtil.LogEmail before logging, while
            // currentAccount is written through its own ToString.
            log.DebugFormat("[sendConnectionMessage] - sessionID:{0} - outlookVersion:{1} - currentAccount:{2} - userEmailAddress:{3} - assemblyVersion:{4}", 
                sessionID, outlookVersionString, ThisAddIn.currentAccount, ToolboxUtil.LogEmail(ThisAddIn.userEmailAddress), ThisAddIn.assemblyVersion);

            // Unlike PerformAction, this send has no connection or shutdown check, which lets it
            // go out on both LOGIN and LOGOUT.
            pipeClient.SendMessage(connectionMessage);
        }

        /// <summary>
        /// Reply to the OUTLOOK_USERS_COUNT request made by
        /// SynchroContact_MessageGetNumberOfOutlookContacts; the count is handed to the smart
        /// engine when that engine exists.
        /// </summary>
        private void PipeClient_OutlookUsersCountReceived(object sender, int nbContacts)
        {
            log.DebugFormat("[PipeClient_OutlookUsersCountReceived] user counts received = [{0}]", nbContacts);

            if (this.smartSynchroContact != null)
                this.smartSynchroContact.NbOfOLContactsInRainbowDBUpdated(nbContacts);
        }

        //-----
        // Actions from Rainbow
        //-----

        private void PipeClient_UsersListChanged(object sender, EventArgs e)
        {
            // nothing yet
        }

        private void PipeClient_UserUpdated(object sender, IdEventArgs e)
        {
            this.RaiseUserUpdated(e);
        }
        private void PipeClient_UserCreated(object sender, IdEventArgs e)
        {
            this.RaiseUserCreated(e);
        }

        /// <summary>
        /// Messages built after this point carry the new session ID; any built before it carry the
        /// previous value.
        /// </summary>
        private void PipeClient_SessionIDChanged(object sender, EventArgs e)
        {
            this.sessionID = pipeClient.GetSessionID();

            log.Info("[PipeClient_SessionIDChanged] - sessionID:" + sessionID);
        }

        /// <summary>
        /// Maps each status reported by the pipe onto ThisAddIn state, and raises ConnectionChanged
        /// after every branch, including unhandled statuses.
        /// </summary>
        private void PipeClient_UserStatusChanged(object sender, EventArgs e)
        {
            userStatus = pipeClient.GetUserStatus();

            switch (userStatus)
            {
                case PipeMessage.UserStatus.LOGIN:
                    {
                        log.Debug("[PipeClient_UserStatusChanged] - status changed to LOGIN");
                        // Connected is set before the connection message and before
                        // ConnectionChanged fires, so PerformAction calls made by that event's
                        // handlers pass the connection check.
                        ThisAddIn.connectionStatus = ThisAddIn.ConnectionStatus.Connected;
                        SendConnectionMessage();
                        break;
                    }
                case PipeMessage.UserStatus.LOGOUT:
                    {
                        log.Debug("[PipeClient_UserStatusChanged] - status changed to LOGOUT");
                        // Started means the peer is running but nobody is logged in; from now on
                        // PerformAction rejects everything except Connect and Disconnect.
                        ThisAddIn.connectionStatus = ThisAddIn.ConnectionStatus.Started;
                        SendConnectionMessage();
                        break;
                    }
                case PipeMessage.UserStatus.USER_STATUS_UNKNOWN:
                    {
                        log.Debug("[PipeClient_UserStatusChanged] - status changed to USER_STATUS_UNKNOWN");
                        // With no usable status, whether the peer process is running decides
                        // between Started and NotStarted.
                        if (ToolboxUtil.RainbowIsRunning())
                            ThisAddIn.connectionStatus = ThisAddIn.ConnectionStatus.Started;
                        else
                            ThisAddIn.connectionStatus = ThisAddIn.ConnectionStatus.NotStarted;
                        break;
                    }
                case PipeMessage.UserStatus.CLOSING:
                    {
                        log.Debug("[PipeClient_UserStatusChanged] - status changed to CLOSING");
                        // The status is set to NotStarted before the pipe check runs, so any
                        // action attempted meanwhile is refused.
                        ThisAddIn.connectionStatus = ThisAddIn.ConnectionStatus.NotStarted;
                        // close the pipe and try to reconnect (or start rainbow)
                        log.Debug("[PipeClient_UserStatusChanged] - we close the pipe and try to reconnect");
                        pipeClient.CheckRainbowAndPipeConnection(null);
                        break;
                    }
                case PipeMessage.UserStatus.IN_CONVERSATION_AUDIO:
                    {
                        log.Debug("[PipeClient_UserStatusChanged] - status changed to IN_CONVERSATION_AUDIO");
                        // Each in-call status sets only its own flag, and only NOT_IN_CONVERSATION
                        // clears them, so several flags can be true together.
                        ThisAddIn.userStatus.InAudioCall = true;
                        break;
                    }
                case PipeMessage.UserStatus.IN_CONVERSATION_WEB_RTC_AUDIO:
                    {
                        log.Debug("[PipeClient_UserStatusChanged] - status changed to IN_CONVERSATION_WEB_RTC_AUDIO");
                        ThisAddIn.userStatus.InAudioWebRTCCall = true;
                        break;
                    }
                case PipeMessage.UserStatus.IN_CONVERSATION_WEB_RTC_VIDEO:
                    {
                        log.Debug("[PipeClient_UserStatusChanged] - status changed to IN_CONVERSATION_WEB_RTC_VIDEO");
                        ThisAddIn.userStatus.InVideoWebRTCCall = true;
                        break;
                    }
                case PipeMessage.UserStatus.IN_CONFERENCE_WEB_RTC:
                    {
                        log.Debug("[PipeClient_UserStatusChanged] - status changed to IN_CONFERENCE_WEB_RTC");
                        ThisAddIn.userStatus.InConferenceWebRTCCall = true;
                        break;
                    }
                case PipeMessage.UserStatus.NOT_IN_CONVERSATION:
                    {
                        log.Debug("[PipeClient_UserStatusChanged] - status changed to NOT_IN_CONVERSATION");
                        ThisAddIn.userStatus.InAudioCall = false;
                        ThisAddIn.userStatus.InAudioWebRTCCall = false;
                        ThisAddIn.userStatus.InVideoWebRTCCall = false;
                        ThisAddIn.userStatus.InConferenceWebRTCCall = false;
                        break;
                    }
                case PipeMessage.UserStatus.NOT_ALLOWED:
                    {
                        log.Debug("[PipeClient_UserStatusChanged] - status changed to NOT_ALLOWED");
                        // NOT_ALLOWED still counts as Connected, so non-media actions stay
                        // possible, but the add-in's media permission flag is turned off.
                        ThisAddIn.connectionStatus = ThisAddIn.ConnectionStatus.Connected;
                        ThisAddIn.withMediaPermissions = false;
                        break;
                    }
                default:
                    {
                        // Other statuses change no state, but the ConnectionChanged event below is
                        // still raised for them.
                        log.Debug("[PipeClient_UserStatusChanged] - NOT HANDLED SPECIFICALLY - status:" + userStatus.ToString());
                        break;
                    }
            }

            this.RaiseConnectionChanged();
        }

        /// <summary>
        /// Copies the permission set reported by the pipe into ThisAddIn.userStatus, builds a log
        /// summary of it, and marks permissions as received.
        /// </summary>
        private void PipeClient_PermissionsChanged(object sender, EventArgs e)
        {
            string permissionDescription = "[PipeClient_PermissionsChanged] - Permissions:\r\n";
            Dictionary<PipeMessage.ActionType, bool> permissions = pipeClient.GetPermissions();
            bool domainRestriction = pipeClient.GetDomainRestriction();
            // The domains are flattened into one semicolon-separated string, so ["a.com","b.com"]
            // becomes "a.com;b.com" for both AddDomains and the log.
            String domainList = String.Join(";", pipeClient.GetDomainsList());
            bool userRestriction = pipeClient.GetUserRestriction();

            //Iterate the permission dictionnary in order to update the UserStatus
            //The UserStatus class is a singleton
            foreach (var p in permissions)
            {
                PipeMessage.ActionType action = p.Key;
                // Only five action types change a flag. Other keys are only logged, and a flag
                // whose action is missing from the dictionary keeps its previous value.
                switch (action)
                {
                    case PipeMessage.ActionType.START_IM:
                        {
                            ThisAddIn.userStatus.Im = p.Value;
                            break;
                        }
                    case PipeMessage.ActionType.START_AUDIO:
                        {
                            ThisAddIn.userStatus.PabxCall = p.Value;
                            break;
                        }
                    case PipeMessage.ActionType.START_WEB_RTC_AUDIO:
                        {
                            ThisAddIn.userStatus.Call = p.Value;
                            break;
                        }
                    case PipeMessage.ActionType.START_WEB_RTC_VIDEO:
                        {
                            ThisAddIn.userStatus.VideoCall = p.Value;
                            break;
                        }
                    case PipeMessage.ActionType.CREATE_BUBBLE:
                        {
                            ThisAddIn.userStatus.CreateBubble = p.Value;
                            break;
                        }
                }

                // Each entry adds one tab-indented "key:value" line to the summary.
                permissionDescription = permissionDescription + "\t" + p.Key + ":" + p.Value + "\r\n";
            }

            //update userStatus
            ThisAddIn.userStatus.DomainRestriction = domainRestriction;
            permissionDescription = permissionDescription + "\tdomainRestriction:" + domainRestriction + "\r\n";
            // The domains are handed over as the single joined string built above.
            ThisAddIn.userStatus.AddDomains(domainList);
            permissionDescription = permissionDescription + "\tdomainsList:" + domainList + "\r\n";
            ThisAddIn.userStatus.UserRestriction = userRestriction;
            permissionDescription = permissionDescription + "\tuserRestriction:" + userRestriction;

            //If there is user restriction the user need to build a least one user (so he can call him)
            //then we need the users list
            if (ThisAddIn.userStatus.UserRestriction)
            {
                // Under a user restriction the add-in needs the users list, so it asks for it
                // here. PerformAction refuses the request unless the status is already Connected,
                // and when it goes ahead it first empties ThisAddIn.usersPool.
                PerformAction(ToolboxAction.Type.AskUsersList, "");
            }

            // Set only after every userStatus field above is written, so a reader that sees the
            // flag also sees the full permission state.
            ThisAddIn.permissionsReceived = true;

            //event could have been raised in PipeClient_UserStatusChanged but at this time user status is
            //not accurate since we don't have permissions yet. It's why the event is raised at the end of the method.
            this.RaiseConnectionChanged();
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ToolboxAction()
        {
        }

        public void Close()
        {
        }

        /// <summary>
        /// Reconnects the pipe only when PipeClient reports it is down; otherwise the call does
        /// nothing.
        /// </summary>
        public void CheckPipeConnectionFromExplorer()
        {
            if (pipeClient.IsConnected() == false)
            {
                // cos of ivws.exe (explorer plugin) restart conversation is lost because pipes session is broken
                pipeClient.Connect();
            }
        }

        /// <summary>
        /// called by CheckConnexion (indirect call at AddIn.startup)
        /// </summary>
        public void InitContactSynchronisation()
        {
            // Tests the same flag as the constructor, so it calls the engine that was actually
            // created.
            if (useSmartSync)
                this.smartSynchroContact.InitSynchronization();
            else
                this.synchroContact.InitSynchronization("");
        }

        /// <summary>
        /// Stop contacts synchronization
        /// </summary>
        public void StopContactSynchronisation()
        {
            // Mirrors InitContactSynchronisation and stops whichever engine the flag selected.
            if (useSmartSync)
                this.smartSynchroContact.StopSynchro();
            else
                this.synchroContact.StopSynchronization();
        }

        /// <summary>
        /// Perform an action
        /// </summary>
        /// <param name="type">Action type</param>
        /// <param name="dataNotEncoding">Data used by the action (data is send in base64 encoded)</param>
        /// <param name="rawData">data raw not encoded</param>
        /// <returns>false if problem occurs</returns>
        public bool PerformAction(ToolboxAction.Type type, String dataNotEncoding, String rawData = "")
        {
            // Order of work: a shutdown check, then the connection gate, then per-type message
            // building, then a send only if a message was built. Any exception on the way is
            // logged and turned into false.
            try
            {
                // Once the add-in is shutting down every request returns false, including Connect,
                // and nothing is logged.
                if (ThisAddIn.shutDown)
                    return false;

                // Connect and Disconnect are the only requests allowed while not Connected, since
                // they are what change that state.
                if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected &&
                    type != ToolboxAction.Type.Connect && type != ToolboxAction.Type.Disconnect)
                {
                    log.WarnFormat("[PerformAction] - asking to perform action BUT we are not connected - Type:{0}", type);
                    return false;
                }

                // The message stays empty for Disconnect, Connect and ConnectAuto, so those send
                // nothing through the pipe below.
                string messageToSend = "";

                switch (type)
                {
                    case ToolboxAction.Type.Disconnect:
                        {
                            // Disconnect only empties the local users pool; no message is sent.
                            ThisAddIn.usersPool.Clear();
                            break;
                        }
                    case ToolboxAction.Type.Connect:
                        {
                            // The users pool is emptied before the connection is forced.
                            ThisAddIn.usersPool.Clear();
                            log.Debug("[PerformAction] - Connect");
                            pipeClient.ForceRainbowAndPipeConnection();
                            break;
                        }
                    case ToolboxAction.Type.MakeCall:
                        {
                            // MakeCall passes a phone number, so its log goes through
                            // ToolboxUtil.LogPhoneNumber, while the email-based cases below use
                            // ToolboxUtil.LogEmail.
                            log.DebugFormat("[PerformAction] - START_AUDIO - param:[{0}]", ToolboxUtil.LogPhoneNumber(dataNotEncoding));
                            messageToSend = PipeMessage.GetActionMessage(sessionID,
                                PipeMessage.ActionType.START_AUDIO, dataNotEncoding);
                            break;
                        }
                    case ToolboxAction.Type.MakeCallByEmail:
                        {
                            log.DebugFormat("[PerformAction] - START_WEB_RTC_AUDIO - param:[{0}]", ToolboxUtil.LogEmail(dataNotEncoding));
                            messageToSend = PipeMessage.GetActionMessage(sessionID,
                                PipeMessage.ActionType.START_WEB_RTC_AUDIO, dataNotEncoding);
                            break;
                        }
                    case ToolboxAction.Type.MakeVideoCall:
                        {
                            // MakeVideoCall returns false before anything is built or sent; video
                            // calls are made through MakeVideoCallByEmail.
                            log.Warn("[PerformAction] - asking to perform MakeVideoCall");
                            //this class supports only audio call by email. Video call may be added later on 
                            return false;
                        }
                    case ToolboxAction.Type.MakeVideoCallByEmail:
                        {
                            log.DebugFormat("[PerformAction] - START_WEB_RTC_VIDEO - param:[{0}]", ToolboxUtil.LogEmail(dataNotEncoding));
                            messageToSend = PipeMessage.GetActionMessage(sessionID,
                                PipeMessage.ActionType.START_WEB_RTC_VIDEO, dataNotEncoding);
                            break;
                        }
                    case ToolboxAction.Type.MakeSharingOnly:
                        {
                            log.DebugFormat("[PerformAction] - START_WEB_RTC_SHARING_ONLY - param:[{0}]", ToolboxUtil.LogEmail(dataNotEncoding));
                            messageToSend = PipeMessage.GetActionMessage(sessionID,
                                PipeMessage.ActionType.START_WEB_RTC_SHARING_ONLY, dataNotEncoding);
                            break;
                        }
                    case ToolboxAction.Type.MakeSharingWithAudio:
                        {
                            log.DebugFormat("[PerformAction] - START_WEB_RTC_SHARING_WITH_AUDIO - param:[{0}]", ToolboxUtil.LogEmail(dataNotEncoding));
                            messageToSend = PipeMessage.GetActionMessage(sessionID,
                                PipeMessage.ActionType.START_WEB_RTC_SHARING_WITH_AUDIO, dataNotEncoding);
                            break;
                        }
                    case ToolboxAction.Type.StartIm:
                        {
                            log.DebugFormat("[PerformAction] - START_IM - param:[{0}]", ToolboxUtil.LogEmail(dataNotEncoding));
                            messageToSend = PipeMessage.GetActionMessage(sessionID,
                                PipeMessage.ActionType.START_IM, dataNotEncoding);
                            break;
                        }
                    case ToolboxAction.Type.ClearOutlookContacts:
                        {
                            log.Debug("[PerformAction] - CLEAR_OUTLOOK_USERS");
                            messageToSend = PipeMessage.GetActionMessage(sessionID, PipeMessage.ActionType.CLEAR_OUTLOOK_USERS, "");
                            break;
                        }
                    case ToolboxAction.Type.AskNumberOfOutlookContacts:
                        {
                            log.Debug("[PerformAction] - OUTLOOK_USERS_COUNT");
                            messageToSend = PipeMessage.GetActionMessage(sessionID, PipeMessage.ActionType.OUTLOOK_USERS_COUNT, "");
                            break;
                        }
                    case ToolboxAction.Type.AskUsersList:
                        {
                            log.Debug("[PerformAction] - USERS_LIST");
                            // The local pool is emptied before the request goes out, so no earlier
                            // entries remain once the reply arrives.
                            ThisAddIn.usersPool.Clear();
                            // dataNotEncoding is the list filter here, and the last argument is
                            // always empty.
                            messageToSend = PipeMessage.GetActionMessage(
                                sessionID,
                                PipeMessage.ActionType.USERS_LIST,
                                dataNotEncoding, // filter = ""
                                ""
                            );
                            break;
                        }
                    case ToolboxAction.Type.GiveUsersUpdated:
                        {
                            log.Debug("[PerformAction] - USERS_UPDATED");
                            // Enum names and wire names differ: GiveUsersUpdated becomes
                            // USER_UPDATED and GiveUsersRemoved becomes USER_REMOVED.
                            messageToSend = PipeMessage.GetActionMessage(
                                sessionID,
                                PipeMessage.ActionType.USER_UPDATED,
                                dataNotEncoding, // NO DATA encoded
                                rawData // new data
                            );
                            break;
                        }
                    case ToolboxAction.Type.GiveUsersRemoved:
                        {
                            log.Debug("[PerformAction] - USER_REMOVED");
                            messageToSend = PipeMessage.GetActionMessage(
                                sessionID,
                                PipeMessage.ActionType.USER_REMOVED,
                                dataNotEncoding, // NO DATA encoded
                                rawData // new data
                            );
                            break;
                        }
                    case ToolboxAction.Type.CreateBubble:
                        {
                            log.Debug("[PerformAction] - CREATE_BUBBLE");
                            // Every bubble operation passes both payload slots through unchanged,
                            // so the caller decides what goes in each.
                            messageToSend = PipeMessage.GetActionMessage(
                                sessionID,
                                PipeMessage.ActionType.CREATE_BUBBLE,
                                dataNotEncoding,
                                rawData
                            );
                            break;
                        }
                    case ToolboxAction.Type.InsertBubble:
                        {
                            log.Debug("[PerformAction] - INSERT BUBBLE");
                            messageToSend = PipeMessage.GetActionMessage(
                                sessionID,
                                PipeMessage.ActionType.INSERT_BUBBLE,
                                dataNotEncoding,
                                rawData);
                            break;
                        }
                    case ToolboxAction.Type.UpdateBubble:
                        {
                            log.Debug("[PerformAction] - UPDATE BUBBLE");
                            messageToSend = PipeMessage.GetActionMessage(
                                sessionID,
                                PipeMessage.ActionType.UPDATE_BUBBLE,
                                dataNotEncoding,
                                rawData);
                            break;
                        }
                    case ToolboxAction.Type.DeleteBubble:
                        {
                            log.Debug("[PerformAction] - DELETE BUBBLE");
                            messageToSend = PipeMessage.GetActionMessage(
                                sessionID,
                                PipeMessage.ActionType.DELETE_BUBBLE,
                                dataNotEncoding,
                                rawData);
                            break;
                        }
                    case ToolboxAction.Type.JoinBubble:
                        {
                            log.Debug("[PerformAction] - JOIN BUBBLE");
                            messageToSend = PipeMessage.GetActionMessage(
                                sessionID,
                                PipeMessage.ActionType.JOIN_BUBBLE,
                                dataNotEncoding,
                                rawData);
                            break;
                        }
                }

                // The full message, payload included, is written at debug level.
                log.DebugFormat("[PerformAction] message to be sent : {0}", messageToSend);
                // Only a non-empty message is sent, so the local-only cases reach true without any
                // pipe traffic.
                if (!string.IsNullOrEmpty(messageToSend))
                {
                    pipeClient.SendMessage(messageToSend);
                }
                // True means the request passed the checks and was handed to the pipe or done
                // locally; it does not mean the peer acted on it.
                return true;
            }
            //here we put the big global try catch, so each event concerning this control can not launch Exception
            catch (Exception ex)
            {
                // Exceptions from message building or sending are logged here and turn into a
                // false result, so callers never see them.
                log.ErrorFormat("[PerformAction] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            return false;
        }

        /// <summary>
        /// Pulls a quoted value out of a JSON-like string by plain text search, without parsing.
        /// For s = {"name":"Bob"} and token = "name": (7 characters), the token is found at index 1
        /// and the value starts at 1+7+1 = 9. The next quote is at 12, so Substring(9, 3) returns
        /// Bob.
        /// </summary>
        public static String GetValueOfToken(String token, String s)
        {
            try
            {
                String value = null;
                if (s != null)
                {
                    int i = s.IndexOf(token);
                    if (i >= 0)
                    {
                        // The extra one skips the opening quote of the value, so the token is
                        // expected to end right before that quote.
                        i += token.Length + 1; //+1 for '"'
                        int end = s.IndexOf("\"", i);
                        try
                        {
                            // When no closing quote follows, end is -1, so Substring throws; the
                            // inner catch swallows this and the method returns null.
                            value = s.Substring(i, end - i);
                        }
                        catch
                        {
                        }
                    }
                }
                // Null is returned when s is null or the token is not found.
                return value;
            }
            //here we put the big global try catch, so each event concerning this control can not launch Exception
            catch (Exception ex)
            {
                log.ErrorFormat("[GetValueOfToken] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            // The empty string is reached only through the outer catch, for example when token is
            // null and IndexOf throws ArgumentNullException; this makes it distinct from the null
            // results above.
            return "";
        }

        /// <summary>
        /// Notify that the status may have been update and may need to be taken into account
        /// </summary>
        private void RaiseConnectionChanged()
        {
            // Subscribers run synchronously on whichever thread raised the triggering pipe event;
            // with no subscribers the call does nothing.
            this.ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseUserUpdated(IdEventArgs e)
        {
            this.RainbowUserUpdated?.Invoke(this, e);
        }
        private void RaiseUserCreated(IdEventArgs e)
        {
            this.RainbowUserCreated?.Invoke(this, e);
        }
    }
}
