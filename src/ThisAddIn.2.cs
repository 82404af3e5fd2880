using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Tools.Outlook;
using System.DirectoryServices;

using log4net;
using log4net.Config;


namespace OutlookAddIn2010
{
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        public partial class Status
        {
            public Status(string s)
            {
                label = "";
                label = s;
            }
        }

        public partial class ButtonsStatus
        {
            public ButtonsStatus()
            {
                paramToPlayVoiceMessage = string.Empty;
                //calles depending on context
                contextMenuContactCardButtons = ButtonsGlobalStatus.CreateDefaultButtonsStatus("contextMenuContactCardButtons");
                contextMenuExplorerButtons = ButtonsGlobalStatus.CreateDefaultButtonsStatus("contextMenuExplorerButtons");
                inpectorButtons = ButtonsGlobalStatus.CreateDefaultButtonsStatus("inspector");
            }
        }

        #region MyRegion

        public class Phone
        {
            public static Char separator = '|';
            string number = "";
            public DeviceType type = DeviceType.OtherPhone;

            public Phone(string number, DeviceType type)
            {
                // Whitespace is removed before storing, so "+1 555 0100" is kept as "+15550100".
                this.number = ToolboxUtil.RemoveWhitespace(number);
                this.type = type;
            }

            // For Interco contacts, phones are in fact email Addresses
            public Phone(string emailAddress, string userName)
            // emailAddress + userName toujours en ANSI (pas besoin utf8)
            {
                // The address and the name are stored in one string joined by the separator. An
                // address that contains '|' would therefore be split at the wrong place by Number
                // and emailAddress.
                this.number = emailAddress + separator + userName;
                this.type = DeviceType.ByName;
            }

            public string Number
            {
                get
                {
                    string s = null;
                    if (type == DeviceType.ByName)
                    {
                        try
                        {
                            s = number.Substring(number.IndexOf(separator) + 1);
                        }
                        catch (ArgumentOutOfRangeException) // separator not found
                        {
                            s = null;
                        }
                    }
                    else
                    {
                        return number;
                    }
                    return s;
                }
                set
                {
                    // The setter writes the raw string. For a ByName phone, the value must keep
                    // the "address|name" form, or the getters lose the address.
                    this.number = value;
                }
            }

            // return only if device is "ByName"
            public string emailAddress
            {
                get
                {
                    if (type != DeviceType.ByName)
                        return null;

                    try
                    {
                        return number.Substring(0, number.IndexOf(separator));
                    }
                    catch (ArgumentOutOfRangeException) // separator not found
                    {
                        return null;
                    }

                }
            }
        }



        public class PhonesAndUserContext
        {
            private List<Phone> phonesList;
            public List<Phone> PhonesList
            {
                get { return phonesList; }
                set { phonesList = value; }
            }

            private string smtpAddress;
            public string SmtpAddress
            {
                get { return smtpAddress; }
                set { smtpAddress = value; }
            }

            private string imAddress;
            public string ImAddress
            {
                get { return imAddress; }
                set { imAddress = value; }
            }

            private bool contactCardContext;
            public bool ContactCardContext
            {
                get { return contactCardContext; }
                set { contactCardContext = value; }
            }

            private bool contactContext;
            public bool ContactContext
            {
                get { return contactContext; }
                set { contactContext = value; }
            }

            /// <summary>
            /// This is true as soon as one phone is of type ByName, which identifies an
            /// address-based contact. A null or empty list gives false.
            /// </summary>
            public bool IsPhoneByNameAvailable()
            {
                if (phonesList != null && phonesList.Count() > 0)
                {
                    foreach (Phone p in phonesList)
                    {
                        if (p.type == DeviceType.ByName)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            private bool webRtc;
            public bool WebRTCAvailable
            {
                get { return webRtc; }
                set { webRtc = value; }
            }

            private bool sharingAvailable;
            public bool SharingAvailable
            {
                get { return sharingAvailable; }
                set { sharingAvailable = value; }
            }

            /// <summary>
            /// Numbers and addresses go through ToolboxUtil's log helpers, so this text can be
            /// written to logs.
            /// </summary>
            public override string ToString()
            {
                string myString = "";

                // phon number in myString are hidden for privacy [xxxxxxxxxxx]
                if (phonesList != null && phonesList.Count() > 0)
                {

                    myString += ToolboxUtil.logPhonesObjectsList(PhonesList);

                }
                if (SmtpAddress != null)
                {
                    myString = myString + "\r\nSmtpAddress:" + ToolboxUtil.logEmail(SmtpAddress);
                }
                if (ImAddress != null)
                {
                    myString = myString + "\r\nImAddress:" + ToolboxUtil.logEmail(ImAddress);
                }
                myString = myString + "\r\nContactCardContext:" + ContactCardContext;
                myString = myString + "\r\nContactContext:" + ContactContext;
                myString = myString + "\r\nIsPhoneByNameAvailable:" + IsPhoneByNameAvailable();
                myString = myString + "\r\nWebRtcAvailable:" + WebRTCAvailable;
                myString = myString + "\r\nSharingAvailable:" + SharingAvailable;

                return myString;
            }

            /// <summary>
            /// Addresses start empty rather than null, so String.IsNullOrEmpty checks treat a new
            /// context as having no address.
            /// </summary>
            public PhonesAndUserContext()
            {
                smtpAddress = "";
                imAddress = "";
            }
        }

        #endregion

        #region Members
        public static readonly ILog log = LogManager.GetLogger(typeof(OutlookAddIn2010.ThisAddIn));
        private static BackgroundWorker contextMenuBackgroundWorker = null;
        private static BackgroundWorker incomingCallBackgroundWorker = null;

        private static System.Threading.Timer connectionTimer = null;
        private static DateTime lastDateTimePipeCheck;
        public static bool shutDown = false;
        public static bool initDone = false;
        private static string rootPath = null;
        private static bool extensionsEnabled = true;
        private static bool synchroOnly = false;
        private static bool withMediaPermissions = true;
        private static bool permissionsReceived = false;
        public static int IMessengerMode = -1;
        public static ConnectionStatus connectionStatus = ConnectionStatus.NeedConnection;
        public static bool connectionAsked = false;
        public static UserStatus userStatus = new UserStatus();

        public static UserOptions userOptions = new UserOptions();

        public static PhonesAndUserContext inspectorPhonesAndUserContext = new PhonesAndUserContext();
        public static PhonesAndUserContext contextMenuContactCardPhonesAndUserContext = new PhonesAndUserContext();
        public static PhonesAndUserContext contextMenuExplorerPhonesAndUserContext = new PhonesAndUserContext();

        public static ButtonsStatus buttonsStatus = null;

        public static int outlookVersion = 0;
        public static string assemblyVersion = "";

        public static bool isExtendedSearch = false;

        public static DialogBoxForm dialogBoxForm = null;

        public static string userEmailAddress = null;

        public static Outlook.Account currentAccount = null;

        /// <summary>
        /// Liste des wrappers que l'on connaît et que l'on maintient à jour
        /// </summary>
        List<ExplorerWrapper> explorerWrappers;
        List<EmailInspectorWrapper> emailInspectorWrappers;
        List<ContactInspectorWrapper> contactInspectorWrappers;
        List<CalendarInspectorWrapper> calendarInspectorWrappers;

        public static ButtonsGlobalStatus buttonsGlobalStatus = null;

        /// <summary>
        /// Pour stocker les noms des contacts enregistrés en local pour pouvoir
        /// retrouver les contacts en fonction de leur nom lors d'un appel par exemple
        /// </summary>
        public static UsersPool usersPool = new UsersPool();

        /// <summary>
        /// True when individual Skype4b.dll component is installed and running
        /// </summary>
        public static bool isS4BContext = false;

        /// <summary>
        /// True if scheduledMeetings have been checked once (so that calendar monitoring can be stopped)
        /// </summary>
        public static bool scheduledMeetingsAsked = false;

        public static string serverDomainName = "web.openrainbow.com";

        #endregion

        #region InitialisationAddIn
        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            // Exception handlers are registered first, so errors during the rest of startup are
            // logged.
            RegisterToExceptionEvents();

            // Logging is configured before the first log call that matters. Earlier calls would go
            // to an unconfigured log4net.
            initLogs();

            // The ribbon is built by CreateRibbonExtensibilityObject and may still be null here,
            // so images are skipped with a warning.
            if (ribbon != null)
            {
                ribbon.initImages();
            }
            else
            {
                log.Warn("Cannot init images (phone icons) !!! ");
            }

            shutDown = false;

            // Without an email account nothing else is initialised, and the extension stays
            // inactive.
            if (ToolboxOutlook.HasEmailAccount())
            {
                ToolboxOutlook.logEmailAccountsUsed();
                
                //impacts automatic header when sending an email
                userEmailAddress = ToolboxOutlook.getEmailAddressOfCurrentUser();

                // In synchronisation-only mode the version is logged but initExtension never runs,
                // and the extensions stay disabled.
                if (synchroOnly)
                {
                    outlookVersion = ToolboxOutlook.getOutlookVersion();
                    log.Warn("Outlook version=[" + outlookVersion + "] (if \"Outlook version=[0]\" means that this Outlook version is not supported)");
                    // disconnection to to put everything in "start-stop" mode because : 
                    // X  In synchro only mode, no notification or sip/call will never occur, so no "disconnection" will have to be done.
                    extensionsEnabled = false;
                }
                else
                {
                    initExtension();

                    // Invalidation after initExtension makes the ribbon ask again for states that
                    // were read before initialisation.
                    InvalidateAllRibbonGroups();
                }

            } 
        }
        #endregion

        #region RainbowApplicationRelatedFunctions

        /// <summary>
        /// Checks if Rainbow is running and connects to it when a connection is needed.
        /// </summary>
        /// <param name="state"></param>
        void CheckIfRainbowIsRunning(object state)
        {
            //if rainbow is running
            if (ToolboxUtil.RainbowIsRunning())
            { 
                // The && short-circuits, so Connect is only tried in the two states that need it.
                // The listeners are notified only when Connect returns true.
                if ((connectionStatus == ConnectionStatus.NeedConnection || connectionStatus == ConnectionStatus.NotStarted) && Action.PerformAction(ToolboxAction.Type.Connect, "", ""))
                {
                    RainbowConnectionChanged(null, null);
                    return;
                }
            }
            else
            {
                // Rainbow has stopped running (needs callkit initialization)
                if (connectionStatus != ConnectionStatus.NotStarted)
                {
                    connectionStatus = ConnectionStatus.NotStarted;
                    RainbowConnectionChanged(null, null);
                }
            }
        }

        /// <summary>
        /// Peut être déclenché par la déconnexion de l'utilisateur
        /// </summary>
        void DisconnectFromRainbow()
        {
            // Disconnect is sent only when the connect button is hidden, which means the
            // connection is complete and permissions are settled.
            if (!Globals.ThisAddIn.ConnectButtonVisible())
                Action.PerformAction(ToolboxAction.Type.Disconnect, "", "");
        }


        #endregion

        #region OutlookFunctions
        #region Explorer related.
        private void Explorers_NewExplorer(Outlook.Explorer Explorer)
        {
            // The lookup prevents a second wrapper, and a second set of handlers, for an explorer
            // that is already tracked.
            if (FindExplorerWrapper(Explorer) == null)
            {
                ExplorerWrapper newExplorerWrapper;
                newExplorerWrapper = new ExplorerWrapper(Explorer);
                newExplorerWrapper.ExplorerInvalidateControl += Explorer_InvalidateControl;
                newExplorerWrapper.ExplorerClose += Explorer_Close;
                explorerWrappers.Add(newExplorerWrapper);
            }
        }

        private void Explorer_Close(object sender, EventArgs e)
        {
            log.Info("Explorer_Close - START");
            ExplorerWrapper wrapper;
            wrapper = (ExplorerWrapper)sender;
            // Handlers are detached before removal, so the closed wrapper holds no reference back
            // to the add-in and raises nothing more into it.
            wrapper.ExplorerClose -= Explorer_Close;
            wrapper.ExplorerInvalidateControl -= Explorer_InvalidateControl;
            explorerWrappers.Remove(wrapper);
            wrapper = null;
            log.InfoFormat("Explorer_Close - nb wrapper=[{0}]", explorerWrappers.Count);
            // The last explorer closing sets shutDown. Closing an inspector never does.
            if (explorerWrappers.Count == 0)
            {
                shutDown = true;
            }
        }

        private void Explorer_InvalidateControl(object sender, IdEventArgs e)
        {
            if (ribbon != null && ribbon.RibbonUI != null)
            {
                ribbon.RibbonUI.InvalidateControl(e.ID);
                log.Debug("Explorer wrapper - invalidate control [" + e.ID + "]");
            }
            // The pipe check runs at most once every 2 seconds, however many invalidations arrive.
            // With a check at t=0, calls at t=1.5 are skipped and a call at t=2.1 checks again.
            // The field starts at DateTime.MinValue, so the first call always checks.
            if (lastDateTimePipeCheck.AddSeconds(2) < DateTime.Now)
            {
                lastDateTimePipeCheck = DateTime.Now;
                if (ToolboxUtil.RainbowIsRunning())
                {
                    log.Debug("Explorer wrapper - check pipe connection");
                    Action.CheckPipeConnectionFromExplorer();
                }

            }
        }
        #endregion

        #region Inspector related.
        private void Inspectors_NewInspector(Outlook.Inspector Inspector)
        {
            log.Debug("Inspectors_NewInspector - START");
            //Check if this object is an email message
            if (Inspector.CurrentItem is Microsoft.Office.Interop.Outlook.MailItem)
            {
                if (FindEmailInspectorWrapper(Inspector) == null)
                {
                    #region Email Inspector
                    EmailInspectorWrapper newEmailInspectorWrapper;
                    newEmailInspectorWrapper = new EmailInspectorWrapper(Inspector);
                    newEmailInspectorWrapper.EmailInspectorClose += Inspector_EmailInspectorClose;
                    newEmailInspectorWrapper.EmailInspectorInvalidateControl += Inspector_EmailInspectorInvalidateControl;
                    emailInspectorWrappers.Add(newEmailInspectorWrapper);
                    newEmailInspectorWrapper.UpdateEmailInspectorRibbon();
                    #endregion
                }
            }
            else if (Inspector.CurrentItem is Microsoft.Office.Interop.Outlook.ContactItem)
            {
                if (FindContactInspectorWrapper(Inspector) == null)
                {
                    #region Contact Inspector
                    log.InfoFormat("{0}", "Contact wrapper - create");
                    ContactInspectorWrapper newContactInspectorWrapper;
                    newContactInspectorWrapper = new ContactInspectorWrapper(Inspector);
                    newContactInspectorWrapper.ContactInspectorInvalidateControl += Inspector_ContactInspectorInvalidateControl;
                    newContactInspectorWrapper.ContactInspectorClose += Inspector_ContactInspectorClose;
                    contactInspectorWrappers.Add(newContactInspectorWrapper);
                    newContactInspectorWrapper.UpdateContactInspectorRibbon();
                    #endregion
                }
            }
            else if (Inspector.CurrentItem is Microsoft.Office.Interop.Outlook.AppointmentItem)
            {
                if (FindCalendarInspectorWrapper(Inspector) == null)
                {
                    #region Calendar Inspector
                    log.InfoFormat("{0}", "Calendar wrapper - create");
                    CalendarInspectorWrapper newCalendarInspectorWrapper;
                    newCalendarInspectorWrapper = new CalendarInspectorWrapper(Inspector);
                    newCalendarInspectorWrapper.CalendarInspectorInvalidateControl += Inspector_CalendarInspectorInvalidateControl;
                    newCalendarInspectorWrapper.CalendarInspectorClose += Inspector_CalendarInspectorClose;
                    calendarInspectorWrappers.Add(newCalendarInspectorWrapper);
                    #endregion

                }
            }
            log.Debug("Inspectors_NewInspector - END");
        }

        #region Contacts
        private void Inspector_ContactInspectorInvalidateControl(object sender, IdEventArgs e)
        {
            if (ribbon != null && ribbon.RibbonUI != null)
            {
                ribbon.RibbonUI.InvalidateControl(e.ID);
                log.Debug("Contact wrapper - invalidate control [" + e.ID + "]");
            }
        }

        private void Inspector_ContactInspectorClose(object sender, EventArgs e)
        {
            ContactInspectorWrapper wrapper;
            wrapper = (ContactInspectorWrapper)sender;
            log.InfoFormat("{0}", "Contact wrapper - close");
            wrapper.ContactInspectorInvalidateControl -= Inspector_ContactInspectorInvalidateControl;
            wrapper.ContactInspectorClose -= Inspector_ContactInspectorClose;
            contactInspectorWrappers.Remove(wrapper);
            wrapper = null;
        }
        #endregion

        #region Emails
        private void Inspector_EmailInspectorInvalidateControl(object sender, IdEventArgs e)
        {
            if (ribbon != null && ribbon.RibbonUI != null)
            {
                ribbon.RibbonUI.InvalidateControl(e.ID);
                log.Debug("Email wrapper - invalidate control [" + e.ID + "]");
            }
        }

        private void Inspector_EmailInspectorClose(object sender, EventArgs e)
        {
            EmailInspectorWrapper wrapper;
            wrapper = (EmailInspectorWrapper)sender;
            log.InfoFormat("{0}", "Email wrapper - close");
            wrapper.EmailInspectorClose -= Inspector_EmailInspectorClose;
            wrapper.EmailInspectorInvalidateControl -= Inspector_EmailInspectorInvalidateControl;
            emailInspectorWrappers.Remove(wrapper);
            wrapper = null;
            GC.Collect();
        }
        #endregion

        #region Calendar
        private void Inspector_CalendarInspectorInvalidateControl(object sender, IdEventArgs e)
        {
            if (ribbon != null && ribbon.RibbonUI != null)
            {
                ribbon.RibbonUI.InvalidateControl(e.ID);
                log.Debug("Calendar wrapper - invalidate control [" + e.ID + "]");
            }
        }

        private void Inspector_CalendarInspectorClose(object sender, EventArgs e)
        {
            CalendarInspectorWrapper wrapper;
            wrapper = (CalendarInspectorWrapper)sender;
            log.InfoFormat("{0}", "Calendar wrapper - close");
            wrapper.CalendarInspectorClose -= Inspector_CalendarInspectorClose;
            wrapper.CalendarInspectorInvalidateControl -= Inspector_CalendarInspectorInvalidateControl;
            calendarInspectorWrappers.Remove(wrapper);
            wrapper = null;
        }
        #endregion
        #endregion

        #region Context menu related.

        private void Application_ContextMenuClose(Outlook.OlContextMenu ContextMenu)
        {
            if (connectionStatus != ConnectionStatus.Connected)
                return;

            log.Debug("Application ContextMenuClose");
        }

        private void Application_ItemContextMenuDisplay(Office.CommandBar CommandBar, Outlook.Selection Selection)
        {
            if (connectionStatus != ConnectionStatus.Connected)
                return;

            log.Debug("Application ItemContextMenuDisplay");

            ManageItemContextMenuDisplay(Selection);
        }
        #endregion

        #region Option pages related.

        private void Application_OptionsPagesAdd(Outlook.PropertyPages Pages)
        {
            // Abandoned in 4.6
        }

        #endregion
        #region Email related (closed since 4.6)
        private void Application_ItemSend(object Item, ref bool Cancel)
        {
        }
        #endregion
        #endregion

        #region Call or Meeting context menu
        /// <summary>
        /// Only calls availability depending on user status and outlook the outlook environment : type of call (user only in contacts)
        /// </summary>
        public static void ManageItemContextMenuDisplay(Outlook.Selection Selection)
        {
            log.Debug("ManageItemContextMenuDisplay");
            // The voice message parameter is cleared for each new context menu, so a previous
            // selection's value is never reused.
            buttonsStatus.paramToPlayVoiceMessage = string.Empty;

            //set all the contextMenu buttons with default status
            bool connectButtonVisible = Globals.ThisAddIn.ConnectButtonVisible();

            Status statusCall = buttonsStatus.contextMenuExplorerButtons["Call"];
            Status statusCallMenu = buttonsStatus.contextMenuExplorerButtons["CallMenu"];
            Status statusVideoCall = buttonsStatus.contextMenuExplorerButtons["VideoCall"];
            Status statusSharing = buttonsStatus.contextMenuExplorerButtons["Sharing"];
            Status statusIM = buttonsStatus.contextMenuExplorerButtons["Im"];
            Status statusBubble= buttonsStatus.contextMenuExplorerButtons["Bubble"];

            // Each button starts visible only when the connect button is hidden and the user's
            // rights allow that feature, but always starts disabled. The background search enables
            // buttons later for the selected item. These Status objects are the dictionary entries
            // themselves, so changing them changes what the ribbon reads.
            statusCall.isVisible = !connectButtonVisible && (userStatus.Call || userStatus.PabxCall);
            statusCall.isEnabled = false;
            statusCallMenu.isVisible = false;
            statusCallMenu.isEnabled = false;
            statusVideoCall.isVisible = !connectButtonVisible && userStatus.VideoCall;
            statusVideoCall.isEnabled = false;
            statusSharing.isVisible = !connectButtonVisible && userStatus.VideoCall;
            statusSharing.isEnabled = false;
            statusIM.isVisible = !connectButtonVisible  && userStatus.Im;
            statusIM.isEnabled = false;
            statusBubble.isVisible = !connectButtonVisible && userStatus.CreateBubble;
            statusBubble.isEnabled = false;

            //if Rainbow application is not connected stop here
            if (connectionStatus != ConnectionStatus.Connected)
            {
                log.Debug("ManageItemContextMenuDisplay - not connected");
                return;
            }

            //if it is a bad store stop here (Not handled by the addIn)
            if (ToolboxOutlook.InBadItemsStoreEx(null))
            {
                log.Debug("In bad items store !");
                return;
            }
            // if one object is selected
            if (Selection != null &&  Selection.Count > 0)
            {
                if (Selection.Count == 1)
                {
                    // Outlook's Selection is a COM collection indexed from 1, not 0.
                    if ((Selection[1] is Outlook.MailItem))
                    {
                        buttonsStatus.paramToPlayVoiceMessage = "";
                    }

                    findContextMenuPhonesList(Selection[1]); // object Outlook
                }
                else
                {
                    // A null item stands for a multi-selection.
                    ThisAddIn.findContextMenuPhonesList(null); //type MULTI SELECTION
                }
            }

        }

        public static void findContextMenuPhonesList(Object item)
        {
            log.Info("findContextMenuPhonesList");

            // A BackgroundWorker cannot be started again while IsBusy is true, so a new instance
            // replaces it on every selection. CancelAsync only sets CancellationPending, so the
            // old DoWork may still run to the end. Its handlers are detached first, so its late
            // result never reaches the ribbon and cannot overwrite the buttons for the newer
            // selection. The field starts as null and must be assigned before the first call.
            if (contextMenuBackgroundWorker.IsBusy)
            {
                contextMenuBackgroundWorker.CancelAsync();
            }
            //unregister prev events
            contextMenuBackgroundWorker.DoWork -= ToolboxOutlook.FindPhonesAndUserContextBackgroundWorker_DoWork;
            contextMenuBackgroundWorker.RunWorkerCompleted -= contextMenuBackgroundWorker_RunWorkerCompleted;
            //reconstruct variable
            contextMenuBackgroundWorker = null;
            contextMenuBackgroundWorker = new BackgroundWorker();
            // register events again
            contextMenuBackgroundWorker.DoWork += ToolboxOutlook.FindPhonesAndUserContextBackgroundWorker_DoWork;
            contextMenuBackgroundWorker.RunWorkerCompleted += contextMenuBackgroundWorker_RunWorkerCompleted;
            contextMenuBackgroundWorker.WorkerSupportsCancellation = true;

            contextMenuBackgroundWorker.RunWorkerAsync(item);
        }

        /// <summary>
        /// When DoWork threw, reading e.Result rethrows that error wrapped in another exception,
        /// and the catch below logs it. A cancelled run leaves the buttons in the disabled defaults
        /// set by ManageItemContextMenuDisplay.
        /// </summary>
        private static void contextMenuBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                log.Info("findContextMenuPhonesList - RunWorkerCompleted");
                if (!e.Cancelled)
                {
                    PhonesAndUserContext phonesAndUserContext = (PhonesAndUserContext)e.Result;
                    contextMenuContactCardPhonesAndUserContext = phonesAndUserContext;

                    // The context "CM" builds the submenu names "ALECMMenuTabMailCall_btn" and
                    // "ALECMMenuTabContactsCall_btn". These match the ids ending in 1 to 5 that
                    // InvalidateContextMenuRibbonButtons refreshes. "CM" also makes isMail true.
                    ThisAddIn.UpdateRibbonCallButtonsStatus(buttonsStatus.contextMenuExplorerButtons, phonesAndUserContext, "CM");

                    ThisAddIn.InvalidateContextMenuRibbonButtons();
                }

            }
            catch (Exception ex)
            {
                log.ErrorFormat("contextMenuBackgroundWorker_RunWorkerCompleted - Global try/catch:\r\n{0}", ex.SerializeException());
            }
        }


        #endregion

        #region User context menu data
        public static void UpdateRibbonCallButtonsStatus(Dictionary<string, Status> buttons, PhonesAndUserContext phonesAndUserContext, string context)
        {
            try
            {
                if (phonesAndUserContext == null)
                {
                    log.Info("UpdateRibbonCallButtonsStatus - but PhonesAndUserContext is NULL");
                    return;
                }

                log.Info("UpdateRibbonCallButtonsStatus");

                ButtonsEnvironment buttonsEnvironnement = new ButtonsEnvironment();
                buttonsEnvironnement.NbSelected = 1;
                buttonsEnvironnement.PhonesAndUserContext = phonesAndUserContext;
                // An empty list replaces a null PhonesList on the caller's own object. Later code
                // can then iterate it without a null check, and the caller sees the change too.
                if (buttonsEnvironnement.PhonesAndUserContext.PhonesList == null)
                    buttonsEnvironnement.PhonesAndUserContext.PhonesList = new List<Phone>();
                // The context is placed between "ALE" and the rest of the id. For example, "CC"
                // gives "ALECCMenuTabMailCall_btn". The result has to match the control ids
                // declared for the ribbon, or the submenu entries are never found.
                buttonsEnvironnement.CallSubMenuName = "ALE" + context + "MenuTabMailCall_btn";
                buttonsEnvironnement.CallSubMenu2Name = "ALE" + context + "MenuTabContactsCall_btn";
                buttonsEnvironnement.CallButtonsOnly = false;
                //no more VM management in OT
                buttonsEnvironnement.VoiceMessage = false;
                buttonsEnvironnement.CalendarView = false;


                // Only the "CM" and "CC" contexts count as mail, and the comparison is
                // case-sensitive.
                bool isMail =  ((context.Equals("CM") || context.Equals("CC")));

                buttonsGlobalStatus.SetButtonsStatus(buttonsEnvironnement, ref buttons, isMail);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("UpdateRibbonCallButtonsStatus - Global try/catch:\r\n{0}", ex.SerializeException());
            }
        }
        #endregion

        #region User Presence related.
        /// <summary>
        /// Called after each connection status change.
        /// Update all ribbons in explorers and inspectors
        /// </summary>
        public void RainbowConnectionChanged(Object o, EventArgs e)
        {
            log.InfoFormat("[RainbowConnectionChanged]");

            // When connected, contact synchronisation starts, and calendar monitoring starts only
            // if the user's rights include scheduled meetings. Any other status clears cached
            // meetings and stops synchronisation, so no stale meeting data survives a
            // disconnection.
            if (connectionStatus == ConnectionStatus.Connected)
            {
                Action.InitContactSynchronisation();

                // Case of calendar monitor .
                if (userStatus.ScheduledMeeting)
                {
                    // monitoring calendar for meeting notification
                     ToolboxMeeting.MonitorCalendarFolder();
                }
                
            }
            else
            {
                // other status : disconnected, unlogged, ...
                ToolboxMeeting.clearInternalMeetings(); 
                ToolboxMeeting.clearPersonalMeeting();
                Action.StopContactSynchronisation();
            }

            try
            {
                // The shared status is refreshed before any wrapper redraws its ribbon.
                ThisAddIn.buttonsGlobalStatus.UpdateStaticStatus();

                // ToList iterates over a copy, so a wrapper closing during the update cannot break
                // the loop. Each wrapper has its own try, so one failing ribbon does not stop the
                // others.
                foreach (ExplorerWrapper explorerWrapper in explorerWrappers.ToList())
                {
                    try
                    {
                        if (explorerWrapper != null)
                        {
                            explorerWrapper.UpdateExplorerRibbon(true);                       
                        }
                    }
                    catch
                    {
                    }
                }
                foreach (EmailInspectorWrapper wrapper in emailInspectorWrappers.ToList())
                {
                    try
                    {
                        if (wrapper != null)
                        {
                            wrapper.UpdateEmailInspectorRibbon();
                        }
                    }
                    catch
                    {
                    }
                }
                foreach (ContactInspectorWrapper wrapper in contactInspectorWrappers.ToList())
                {
                    try
                    {
                        if (wrapper != null)
                        {
                            wrapper.UpdateContactInspectorRibbon();
                        }
                    }
                    catch
                    {
                    }
                }
                foreach (CalendarInspectorWrapper wrapper in calendarInspectorWrappers.ToList())
                {
                    try
                    {
                        if (wrapper != null)
                        {
                            wrapper.UpdateCalendarInspectorRibbon();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {

                log.ErrorFormat("RainbowConnectionChanged - Global try/catch:\r\n{0}", ex.SerializeException());
            }

        }

        /// <summary>
        /// Called when :
        ///     * a user is updated with Rainbow "userUpdated" event
        ///     * a user is created with Rainbow "userCreated" event
        /// </summary>
        /// <param name="id"></param>
        public void RainbowUserUpdatedOrCreated(string id)
        {
            UserDetails userDetails = usersPool.GetUserDetailsBasedOnId(id);
            // An id not found in usersPool refreshes nothing.
            if (userDetails == null) return;       

            // case of email inspector window => update email inspector
            var emailAddress = inspectorPhonesAndUserContext.SmtpAddress;
            // Email and contact inspectors share the single inspectorPhonesAndUserContext. They
            // are all refreshed only when that address belongs to the updated user.
            if (!String.IsNullOrEmpty(emailAddress) && usersPool.IsUserIdRelatedToEmail(userDetails, emailAddress))
            {
                try
                {
                    foreach (EmailInspectorWrapper wrapper in emailInspectorWrappers.ToList())
                    {
                        if (wrapper != null)
                        {
                            wrapper.UpdateEmailInspectorRibbon();
                            log.InfoFormat("[RainbowUserUpdatedOrCreated] update Email Inspector RIBBON - relationship between SMTP[{0}] and id[{1}]", ToolboxUtil.logEmail(emailAddress), id);
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    foreach (ContactInspectorWrapper wrapper in contactInspectorWrappers.ToList())
                    {
                        if (wrapper != null)
                        {
                            wrapper.UpdateContactInspectorRibbon();
                            log.InfoFormat("[RainbowUserUpdatedOrCreated]  update Contact Inspector RIBBON - relationship between SMTP[{0}] and id[{1}]", ToolboxUtil.logEmail(emailAddress), id);
                        }
                    }
                }
                catch
                {
                }

            }

            // case of explorer (all the others : calendar, contact, email explorer) => update explorer  
            foreach (ExplorerWrapper explorerWrapper in explorerWrappers.ToList())
            {
                try
                {
                    if (explorerWrapper != null)
                    {
                        // Each explorer keeps its own context, so only explorers that show the
                        // updated user redraw.
                        emailAddress = explorerWrapper.phonesAndUserContext.SmtpAddress;
                        if (!String.IsNullOrEmpty(emailAddress) && usersPool.IsUserIdRelatedToEmail(userDetails, emailAddress))
                        {
                            log.InfoFormat("[RainbowUserUpdatedOrCreated] update Explorer RIBBON - relationship between SMTP[{0}] and id[{1}]", ToolboxUtil.logEmail(emailAddress), id);
                            explorerWrapper.UpdateExplorerRibbon(true);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void RainbowUserUpdated(Object o, IdEventArgs e)
        {
            RainbowUserUpdatedOrCreated(e.ID);
        }

        public void RainbowUserCreated(Object o, IdEventArgs e)
        {
            RainbowUserUpdatedOrCreated(e.ID);
        }

        public static void InvalidateExplorerCalendarRibbonButtons()
        {
            try
            {
                if (ribbon != null && ribbon.RibbonUI != null)
                {
                    ribbon.RibbonUI.InvalidateControl("ALEGroupTabCalendar");
                    log.Debug("InvalidateExplorerCalendarRibbonButtons");
                }
            }
            catch (Exception ex)
            {

                log.ErrorFormat("InvalidateExplorerRibbonButtons - Global try/catch:\r\n{0}", ex.SerializeException());
            }
        }
        #endregion

        #region RibbonsEnableDisable
        public static void InvalidateExplorerRibbonButtons()
        {
            try
            {
                if (ribbon != null && ribbon.RibbonUI != null)
                {
                    ribbon.RibbonUI.InvalidateControl("ALEGroupTabMail");
                    ribbon.RibbonUI.InvalidateControl("ALEGroupTabContacts");
                    ribbon.RibbonUI.InvalidateControl("ALEGroupTabCalendar");
                    log.Debug("InvalidateExplorerRibbonButtons");
                }
            }
            catch (Exception ex)
            {

                log.ErrorFormat("InvalidateExplorerRibbonButtons - Global try/catch:\r\n{0}", ex.SerializeException());
            }
        }

        private static void InvalidateInspectorRibbonButtons()
        {
            try
            {
                if (ribbon != null && ribbon.RibbonUI != null)
                {
                    ribbon.RibbonUI.InvalidateControl("ALEGroupTabReadMessage");
                    ribbon.RibbonUI.InvalidateControl("ALEGroupTabNewMailMessage");
                    ribbon.RibbonUI.InvalidateControl("ALEGroupTabContact");
                    ribbon.RibbonUI.InvalidateControl("ALEGroupTabAppointment");
                    log.Debug("InvalidateInspectorRibbonButtons");
                }
            }
            catch (Exception ex)
            {

                log.ErrorFormat("InvalidateInspectorRibbonButtons - Global try/catch:\r\n{0}", ex.SerializeException());
            }
        }

        /// <summary>
        /// Every control id in the mail, contact and calendar context menus is listed, including
        /// submenu entries 1 to 5. A control left off this list keeps showing its previous state.
        /// </summary>
        private static void InvalidateContextMenuRibbonButtons()
        {
            try
            {
                if (ribbon != null && ribbon.RibbonUI != null)
                {
                    //mail
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailPlay");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailWebCall");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailCall");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailCall_menu");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabMailCall_btn1");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabMailCall_btn2");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabMailCall_btn3");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabMailCall_btn4");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabMailCall_btn5");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailVideoCall");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailVideoCall_menu");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabMailVideoCall_btn1");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabMailVideoCall_btn2");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabMailVideoCall_btn3");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabMailVideoCall_btn4");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabMailVideoCall_btn5");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailIM");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailBubble");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailMeeting_menu");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailPersonalMeeting");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailNewMeeting");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailSharing_menu");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailSharingOnly");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabMailSharingWithAudio");

                    //contact
                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactWebCall");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactCall");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactCall_menu");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabContactsCall_btn1");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabContactsCall_btn2");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabContactsCall_btn3");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabContactsCall_btn4");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabContactsCall_btn5");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactVideoCall");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactVideoCall_menu");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabContactsVideoCall_btn1");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabContactsVideoCall_btn2");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabContactsVideoCall_btn3");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabContactsVideoCall_btn4");
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuTabContactsVideoCall_btn5");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactIM");

                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactSharing_menu");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactSharingOnly");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactSharingWithAudio");

                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactBubble");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactMeeting_menu");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactPersonalMeeting");
                    ribbon.RibbonUI.InvalidateControl("ALECMTabContactNewMeeting");

                    //calendar
                    ribbon.RibbonUI.InvalidateControl("ALECMMenuCalendarJoinMeeting");
                    ribbon.RibbonUI.InvalidateControl("ALECMCalendarViewMeeting_menu");
                    ribbon.RibbonUI.InvalidateControl("ALECMCalendarViewNewMeeting");
                    ribbon.RibbonUI.InvalidateControl("ALECMCalendarViewPersonalMeeting");
                    log.Debug("InvalidateContextMenuRibbonButtons");
                }
            }
            catch (Exception ex)
            {

                log.ErrorFormat("InvalidateContextMenuRibbonButtons - Global try/catch:\r\n{0}", ex.SerializeException());
            }
        }

        private static void InvalidateAllRibbonGroups()
        {
            try
            {
                // The same null check is repeated here so that no invalidation runs before the
                // ribbon UI exists.
                if (ribbon != null && ribbon.RibbonUI != null)
                {
                    InvalidateExplorerRibbonButtons();
                    InvalidateInspectorRibbonButtons();
                    InvalidateContextMenuRibbonButtons();
                }
            }
            catch (Exception ex)
            {

                log.ErrorFormat("InvalidateAllRibbonGroups - Global try/catch:\r\n{0}", ex.SerializeException());
            }
        }

        #endregion

        #region Connect button and wrappers
        public bool ConnectButtonVisible()
        {
            bool visible;
            if (connectionStatus == ConnectionStatus.Connected)
            {
                // When connected, the button is hidden only if media permissions are required and
                // have been received. If they are not required, !withMediaPermissions already
                // hides it. Every other status shows it.
                visible = !withMediaPermissions || !permissionsReceived;
            }
            else
            {
                visible = true;
            }
            log.Debug(string.Format("[ConnectButtonVisible] - visible:{0} - connectionStatus:{1} - withMediaPermissions:{2}", visible, connectionStatus, withMediaPermissions));
            return visible;
        }

        public bool ConnectButtonEnabled()
        {
            // Enabled in exactly the two states in which CheckIfRainbowIsRunning would try to
            // connect.
            bool enabled = connectionStatus == ConnectionStatus.NeedConnection || connectionStatus == ConnectionStatus.NotStarted;
            log.Debug(string.Format("[ConnectButtonEnabled] - enabled:{0} - connectionStatus:{1}", enabled, connectionStatus));
            return enabled;
        }

        public string ConnectButtonLabel()
        {
            string label = "";
            try
            {
                switch (connectionStatus)
                {
                    case ConnectionStatus.Started:
                        label = labels.GetProperty("LblInProgress");
                        break;
                    case ConnectionStatus.Connected:
                        // When connected without required media permissions, the label is empty.
                        // When permissions are still awaited, "in progress" is shown.
                        if (!withMediaPermissions)
                        {
                            label = "";
                        }
                        else
                        {
                            label = labels.GetProperty("LblInProgress");
                        }
                        break;
                    case ConnectionStatus.NeedConnection:
                    // NotStarted and any other status fall through to the "connect" label. A
                    // lookup failure is logged and leaves the label empty.
                    default:
                        label = labels.GetProperty("LblConnect");
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Warn("Exception getting connect button label: " + ex.Message);
            }
            return label;
        }

        public ExplorerWrapper FindCurrentExplorerWrapper()
        {
            return FindExplorerWrapper(Globals.ThisAddIn.Application.ActiveExplorer());
        }

        private ExplorerWrapper FindExplorerWrapper(Outlook.Explorer Explorer)
        {
            if (explorerWrappers == null)
                return null;

            foreach (ExplorerWrapper wrapper in explorerWrappers.ToList())
            {
                // The match is by reference against the COM object passed in. Returns null when
                // the list has not been created yet.
                if (wrapper.Explorer == Explorer)
                {
                    return wrapper;
                }
            }
            log.DebugFormat("FindExplorerWrapper - explorer wrapper NOT FOUND on [{0}] ExplorerWrapper ...", explorerWrappers.Count.ToString());
            return null;
        }

        private EmailInspectorWrapper FindEmailInspectorWrapper(Outlook.Inspector Inspector)
        {
            if (emailInspectorWrappers == null)
                return null;

            foreach (EmailInspectorWrapper wrapper in emailInspectorWrappers.ToList())
            {
                if (wrapper.Inspector == Inspector)
                {
                    return wrapper;
                }
            }
            return null;
        }

        private EmailInspectorWrapper FindEmailInspectorWrapperManagingRecord()
        {
            return null;
        }

        private ContactInspectorWrapper FindContactInspectorWrapper(Outlook.Inspector Inspector)
        {
            if (contactInspectorWrappers == null)
                return null;

            foreach (ContactInspectorWrapper wrapper in contactInspectorWrappers.ToList())
            {
                if (wrapper.Inspector == Inspector)
                {
                    return wrapper;
                }
            }
            return null;
        }

        public CalendarInspectorWrapper FindCalendarInspectorWrapper(Outlook.Inspector Inspector)
        {
            if (calendarInspectorWrappers == null)
                return null;

            foreach (CalendarInspectorWrapper wrapper in calendarInspectorWrappers.ToList())
            {
                if (wrapper.Inspector == Inspector)
                {
                    return wrapper;
                }
            }
            return null;
        }
        #endregion

        public void setCTPVisibilityOfEmailInspector(Microsoft.Office.Interop.Outlook.Inspector inspector, bool b)
        {
            try
            {
                if (FindEmailInspectorWrapper(inspector) != null)
                {
                    log.InfoFormat("setCTPVisibilityOfEmailInspector");
                }
            }
            catch (Exception ex)
            {

                log.ErrorFormat("setCTPVisibilityOfEmailInspector - Global try/catch:\r\n{0}", ex.SerializeException());
            }
        }

        public void AttachWavFileURLToEmail(string sURL)
        {
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            ribbon = new Ribbon();
            return ribbon;
        }

        private void initLogs()
        {
            // rootPath must be set first, because both the config lookup and InitLabels build
            // their paths from it.
            setRootPath();
            FileInfo fileInfo = null;
            try 
	            {
                    string fullpathName = rootPath + LOG4NET_XML_FILE_NAME;

                    if (ToolboxUtil.FileExists(fullpathName))
                    {
                        string path = ToolboxUtil.GetApplicationDataPath();
                        string outlookLog = path + "\\outlookExtensions-log.xml";

                        if (ToolboxUtil.CreateFolder(path))
                        {
                            // The copy is made only when none exists in the application data
                            // folder. An edited copy there survives restarts and overrides the one
                            // in the install folder.
                            if (!ToolboxUtil.FileExists(outlookLog))
                            {
                                ToolboxUtil.CopyFile(fullpathName, outlookLog, false);
                            }
                        }
                        if (ToolboxUtil.FileExists(outlookLog))
                        {
                            fileInfo = new FileInfo(outlookLog);
                        }
                        else
                        {
                            // If the copy could not be made, the config from the install folder is
                            // used. When the install config is missing, log4net is never
                            // configured, and any error here is swallowed so startup goes on.
                            fileInfo = new FileInfo(fullpathName);
                        }

		                if(fileInfo!=null)
		                   XmlConfigurator.Configure(fileInfo);
                    }
	            }
	            catch
	            {
                }
            //init log using Log4net using log4net.xml file
            log.Warn("===============================================================================================================================================================");
           
            if(synchroOnly)
                log.Warn("Outlook syncho contact started");
            else
                log.Warn("Outlook extension started");

            if (fileInfo != null)
            {
                log.WarnFormat("fileInfo.fullName={0}", fileInfo.FullName);
            }
            log.Warn("rootPath:" + rootPath);
        }

        void InitLabels()
        {
            FileStream fs = null;
            labels = new Kajabity.Tools.Java.JavaProperties();
            languageUsed = new System.Globalization.CultureInfo(Application.LanguageSettings
            [Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI]).Name;
            // For example, a French (France) UI language gives "fr-FR", which becomes "fr-fr" and
            // opens outlookExtensionLabels_fr-fr.properties.
            languageUsed = languageUsed.ToLower(); // attention, les fichiers des sont stockés en  minuscules

            log.Info("Language used by Outlook:[" + languageUsed + "]");

            try
            {
                fs = new FileStream(rootPath + @"languages\outlookExtensionLabels_" + languageUsed + ".properties", FileMode.Open, FileAccess.Read);
            }
            catch
            {
                log.Warn("Properties files not found for language:[" + languageUsed + "]");
                try
                {
                    // languageUsed is switched before the open, so later logs name the fallback
                    // language even if that file is missing too. With both files missing, labels
                    // stays empty.
                    languageUsed = DEFAULT_LANGUAGE;
                    fs = new FileStream(rootPath + @"languages\outlookExtensionLabels_en-us.properties", FileMode.Open, FileAccess.Read); 

                }
                catch
                {
                    log.Warn("Properties files not found for language:[" + languageUsed + "] (using the default language)");
                    fs = null;
                }
            }
            if (fs != null)
            {
                try
                {
                    if (fs.CanRead)
                    {
                        // Property files are read as UTF-8, so they must be saved in that encoding
                        // for accented labels to load correctly.
                        using (StreamReader reader = new StreamReader(fs, Encoding.UTF8))
                        {
                            labels.Load(reader);
                            log.Info("Labels has been loaded successfully using [" + languageUsed + "]");
                        }
                    }
                }
                finally
                {
                    fs.Close();
                }
            }
        }

        private void setRootPath()
        {
            UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            // CodeBase is a URI, so its path is unescaped to turn sequences such as "%20" back
            // into spaces. The trailing backslash lets callers append file names directly.
            rootPath = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)) + "\\";
        }

        private static void RegisterToExceptionEvents()
        {
            System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(ApplicationThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomainUnhandledException);
        }

        private static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleUnhandledException((Exception)e.ExceptionObject);
        }

        private static void ApplicationThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            HandleUnhandledException(e.Exception);
        }
                      
        /// <summary>
        /// Graal of exception logging
        /// </summary>
        /// <param name="exception"></param>
        //prevent firing logger multiple times if some shit happens with loggers
        static bool _handlingUnhandledException = false;
        private static void HandleUnhandledException(Exception exception)
        {
            // This guard stops recursion when logging itself raises an unhandled exception. The
            // flag is reset in finally, so the next independent exception is logged again.
            if (_handlingUnhandledException)
                return;

            try
            {
                _handlingUnhandledException = true;
                log.ErrorFormat("GLOBAL EXCEPTION FIRED: \r\n{0}", exception.SerializeException());
                
                // These exceptions are only logged here.
                return; // always ignoring exceptions
            }
            catch (Exception )
            {
               return; // ignoring exceptions when exception catching is not working properly
            }
            finally
            {
                _handlingUnhandledException = false;
            }
        }

        //datailled error
        private static void LogException(Exception e)
        {
            try
            {
                log.ErrorFormat("Source:[{0}] - Message:[{1}]", e.Source, e.Message);
                StackTrace stack = new StackTrace(e, true);
                // Get the first stack frame
                string fileName = stack.GetFrame(stack.FrameCount - 1).GetFileName();
                int line = stack.GetFrame(stack.FrameCount - 1).GetFileLineNumber();
                string method = stack.GetFrame(stack.FrameCount - 1).GetMethod().Name;

                log.ErrorFormat("Error in [{0}] - Method name:[{1}] - Line:[{2}]", fileName, method, line);

                if (e.InnerException != null)
                {
                    // Each inner exception is logged in turn, outermost first, until
                    // InnerException is null.
                    LogException(e.InnerException); //loop
                }
            }
            catch
            {
                // if exception happens during try catch : no matter, this is not affecting the logs execution anymore !
            }
        }

        #region   VSTO generated code


        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        [DebuggerNonUserCode]
        public ThisAddIn(Microsoft.Office.Tools.Outlook.Factory factory, IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            // Type.Missing is the value passed for optional parameters left out of COM interop
            // calls.
            missing = Type.Missing;
            Globals.Factory = factory;
        }

        [DebuggerNonUserCode]
        protected override void Initialize()
        {
            base.Initialize();
            Application = base.GetHostItem<Outlook.Application>(typeof(Outlook.Application), "Application");
            Globals.ThisAddIn = this;
            System.Windows.Forms.Application.EnableVisualStyles();
            InitializeCachedData();
            InitializeControls();
            InitializeComponents();
            InitializeData();
        }

        [DebuggerNonUserCode]
        protected override void FinishInitialization()
        {
            InternalStartup();
            this.OnStartup();
        }

        [DebuggerNonUserCode]
        protected override void InitializeDataBindings()
        {
            BeginInitialization();
            BindToData();
            EndInitialization();
        }

        [DebuggerNonUserCode]
        private void InitializeCachedData()
        {
            if (base.DataHost == null)
                return;

            if (base.DataHost.IsCacheInitialized)
            {
                base.DataHost.FillCachedData(this);
            }
        }

        [DebuggerNonUserCode]
        private void InitializeData()
        {
        }

        [DebuggerNonUserCode]
        private void BindToData()
        {
        }

        [DebuggerNonUserCode]
        private void StartCaching(string MemberName)
        {
            base.DataHost.StartCaching(this, MemberName);
        }

        [DebuggerNonUserCode]
        private void StopCaching(string MemberName)
        {
            base.DataHost.StopCaching(this, MemberName);
        }

        [DebuggerNonUserCode]
        private bool IsCached(string MemberName)
        {
            return base.DataHost.IsCached(this, MemberName);
        }

        [DebuggerNonUserCode]
        private void BeginInitialization()
        {
            this.BeginInit();
            CustomTaskPanes.BeginInit();
        }

        [DebuggerNonUserCode]
        private void EndInitialization()
        {
            CustomTaskPanes.EndInit();
            this.EndInit();
        }

        [DebuggerNonUserCode]
        private void InitializeControls()
        {
            CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
        }

        [DebuggerNonUserCode]
        private void InitializeComponents()
        {
        }

        [DebuggerNonUserCode]
        private bool NeedsFill(string MemberName)
        {
            return base.DataHost.NeedsFill(this, MemberName);
        }

        [DebuggerNonUserCode]
        protected override void OnShutdown()
        {
            CustomTaskPanes.Dispose();
            base.OnShutdown();
        }

        #endregion
    }
}
