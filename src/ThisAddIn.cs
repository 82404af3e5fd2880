using Kajabity.Tools.Java;
using log4net;
using log4net.Core;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Newtonsoft.Json;
using Office = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace OutlookAddIn2010
{
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObjectAttribute(0)]
    public sealed partial class ThisAddIn : OutlookAddInBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ThisAddIn));
        public static BackgroundWorker contextMenuBackgroundWorker = null;
        public static BackgroundWorker incomingCallBackgroundWorker = null;
        private static System.Threading.Timer connectionTimer = null;
        private static DateTime lastDateTimePipeCheck = default(DateTime);
        public static string log4netConfig = null;
        public static System.Windows.Forms.Control outlookDispatcher = null;
        public static bool shutDown = false;
        public static bool initDone = false;
        public static string rootPath = null;
        public static bool withMediaPermissions = true;
        public static bool permissionsReceived = false;
        public static ConnectionStatus connectionStatus = ConnectionStatus.NeedConnection;
        public static UserStatus userStatus = new UserStatus();
        public static UserOptions userOptions = new UserOptions();
        public static PhonesAndUserContext inspectorPhonesAndUserContext = new PhonesAndUserContext();
        public static PhonesAndUserContext contextMenuContactCardPhonesAndUserContext = new PhonesAndUserContext();
        public static PhonesAndUserContext contextMenuExplorerPhonesAndUserContext = new PhonesAndUserContext();
        public static ButtonsStatus buttonsStatus = null;
        public static int outlookVersion = 0;
        public static string assemblyVersion = "";
        public static bool isExtendedSearch = false;
        public static bool searchGAL = false;
        public static bool logPersonalInfo = false;
        public static string userEmailAddress = null;
        public static Account currentAccount = null;
        public static ButtonsGlobalStatus buttonsGlobalStatus = null;
        public static UsersPool usersPool = new UsersPool();
        public static string serverDomainName = "web.chat-service.example";
        public static bool insertBubbleWithParticipants = true;
        public static DialogBoxForm dialogBoxForm = null;
        private static bool extensionsEnabled = true;
        private static bool synchroOnly = false;
        public static int IMessengerMode = -1;
        public static bool connectionAsked = false;

        /// <summary>
        /// Liste des wrappers que l'on connaît et que l'on maintient à jour
        /// </summary>
        List<ExplorerWrapper> explorerWrappers;
        List<EmailInspectorWrapper> emailInspectorWrappers;
        List<ContactInspectorWrapper> contactInspectorWrappers;
        List<CalendarInspectorWrapper> calendarInspectorWrappers;

        /// <summary>
        /// True when individual Skype4b.dll component is installed and running
        /// </summary>
        public static bool isS4BContext = false;

        /// <summary>
        /// True if scheduledMeetings have been checked once (so that calendar monitoring can be stopped)
        /// </summary>
        public static bool scheduledMeetingsAsked = false;

        private const string LOG4NET_XML_FILE_NAME = "outlookExtensions-log.xml";
        private const string DEFAULT_LANGUAGE = "en-us";
        private const int CONNECTION_TIMER_PERIOD_MS = 5000;
        private static Ribbon ribbon;
        public static JavaProperties labels;
        private static string languageUsed;
        public static ToolboxAction Action;
        private Outlook.Explorers explorers;
        private Outlook.Inspectors inspectors;

        private object missing;

        public enum ConnectionStatus
        {
            NeedConnection,
            NotStarted,
            Started,
            Connected,
            NotAllowed
        }

        public enum DeviceType
        {
            BusinessPhone,
            HomePhone,
            MobilePhone,
            OtherPhone,
            InternalPhone,
            ByName
        }

        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ThisAddIn(Microsoft.Office.Tools.Outlook.Factory factory, IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            missing = Type.Missing;
            Globals.Factory = factory;
        }

        #region InitialisationAddIn
        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            // Exception handlers are registered first, so errors during the rest of startup are
            // logged.
            RegisterToExceptionEvents();

            // Logging is configured before the first log call that matters. Earlier calls would go
            // to an unconfigured log4net.
            InitLogs();

            shutDown = false;

            // Without an email account nothing else is initialised, and the extension stays
            // inactive.
            if (ToolboxOutlook.HasEmailAccount())
            {
                ToolboxOutlook.LogEmailAccountsUsed();
                
                //impacts automatic header when sending an email
                userEmailAddress = ToolboxOutlook.GetEmailAddressOfCurrentUser();

                // In synchronisation-only mode the version is logged but initExtension never runs,
                // and the extensions stay disabled.
                if (synchroOnly)
                {
                    outlookVersion = ToolboxOutlook.GetOutlookVersion();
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

        /// <summary>
        /// Sets up what the add-in reads once it runs: labels, settings, the connection data,
        /// button states, the wrappers and the Outlook events, the link to Rainbow and its timer.
        /// </summary>
        private void initExtension()
        {
            InitLabels();
            isExtendedSearch = ToolboxUtil.IsExtendedSearch();
            searchGAL = ToolboxUtil.SearchGAL();
            logPersonalInfo = ToolboxUtil.isPersonalInfoLog();
            outlookVersion = ToolboxOutlook.GetOutlookVersion();
            assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            foreach (Account account in Application.Session.Accounts)
            {
                currentAccount = account;
                break;
            }
            ToolboxOutlook.BuildBadItemsStoreCache();

            buttonsGlobalStatus = new ButtonsGlobalStatus();
            buttonsStatus = new ButtonsStatus();
            contextMenuBackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true };

            // Created on the Outlook thread, so that PostToOutlookThread can bring pipe callbacks back to it.
            outlookDispatcher = new System.Windows.Forms.Control();
            outlookDispatcher.CreateControl();

            explorerWrappers = new List<ExplorerWrapper>();
            emailInspectorWrappers = new List<EmailInspectorWrapper>();
            contactInspectorWrappers = new List<ContactInspectorWrapper>();
            calendarInspectorWrappers = new List<CalendarInspectorWrapper>();

            Action = new ToolboxAction();
            Action.ConnectionChanged += RainbowConnectionChanged;
            Action.RainbowUserUpdated += RainbowUserUpdated;
            Action.RainbowUserCreated += RainbowUserCreated;

            explorers = Application.Explorers;
            explorers.NewExplorer += Explorers_NewExplorer;
            inspectors = Application.Inspectors;
            inspectors.NewInspector += Inspectors_NewInspector;
            Application.ContextMenuClose += Application_ContextMenuClose;
            Application.OptionsPagesAdd += Application_OptionsPagesAdd;
            Application.ItemContextMenuDisplay += Application_ItemContextMenuDisplay;

            // NewExplorer and NewInspector are not raised for the windows open before the add-in started.
            foreach (Explorer explorer in explorers)
            {
                Explorers_NewExplorer(explorer);
            }
            foreach (Inspector inspector in inspectors)
            {
                Inspectors_NewInspector(inspector);
            }

            dialogBoxForm = new DialogBoxForm();
            connectionTimer = new System.Threading.Timer(CheckIfRainbowIsRunning, null, 0, CONNECTION_TIMER_PERIOD_MS);

            initDone = true;
        }
        #endregion

        #region INTERN FUNCTIONS

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            log.Debug("[ThisAddIn_Shutdown]");
            StopConnectionTimer();
            DisconnectFromRainbow();
        }

        private void StopConnectionTimer()
        {
            try
            {
                System.Threading.Timer timer = connectionTimer;
                connectionTimer = null;

                if (timer != null)
                {
                    timer.Dispose();
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[StopConnectionTimer] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        private void CheckIfRainbowIsRunning(Object state)
        {
            try
            {
                if (shutDown || Action == null)
                {
                    return;
                }

                if (ToolboxUtil.RainbowIsRunning())
                {
                    // Rainbow was not running - now running , auto-connect //
                    if (connectionStatus == ConnectionStatus.NeedConnection || connectionStatus == ConnectionStatus.NotStarted)
                    {
                        ToolboxAction toolboxAction = Action;
                        if (toolboxAction != null && toolboxAction.PerformAction(ToolboxAction.Type.Connect, "", ""))
                        {
                            RainbowConnectionChanged(null, null);
                        }
                    }
                }
                else
                {
                    // Rainbow was running - now not running //
                    if (connectionStatus != ConnectionStatus.NotStarted)
                    {
                        connectionStatus = ConnectionStatus.NotStarted;
                        RainbowConnectionChanged(null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[CheckIfRainbowIsRunning] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        private void DisconnectFromRainbow()
        {
            log.Info("[DisconnectFromRainbow]");

            if (!Globals.ThisAddIn.ConnectButtonVisible())
            {
                _ = Action.PerformAction(ToolboxAction.Type.Disconnect, "", "");
            }
        }
        #endregion

        #region MISSING
        private void Explorers_NewExplorer(Explorer Explorer)
        {
            if (FindExplorerWrapper(Explorer) == null)
            {
                ExplorerWrapper wrapper = new ExplorerWrapper(Explorer);
                wrapper.ExplorerInvalidateControl += Explorer_InvalidateControl;
                wrapper.ExplorerClose += Explorer_Close;
                explorerWrappers.Add(wrapper);
            }
        }

        private void Explorer_Close(object sender, System.EventArgs e)
        {
            log.Debug("[Explorer_Close] - START");

            ExplorerWrapper wrapper = (ExplorerWrapper)sender;
            wrapper.ExplorerClose -= Explorer_Close;
            wrapper.ExplorerInvalidateControl -= Explorer_InvalidateControl;
            explorerWrappers.Remove(wrapper);
            wrapper = null;
            log.DebugFormat("[Explorer_Close] - nb wrapper=[{0}]", explorerWrappers.Count);

            if(explorerWrappers.Count == 0)
            {
                shutDown = true;
            }
        }

        private void Explorer_InvalidateControl(object sender, IdEventArgs e)
        {
            if (ribbon != null && ribbon.RibbonUI != null)
            {
                ribbon.RibbonUI.InvalidateControl(e.ID);
                log.Debug("[Explorer_InvalidateControl] Explorer wrapper - invalidate control [" + e.ID + "]");
            }

            if (lastDateTimePipeCheck.AddSeconds(2) < DateTime.Now)
            {
                lastDateTimePipeCheck = DateTime.Now;
                if (ToolboxUtil.RainbowIsRunning())
                {
                    log.Debug("[Explorer_InvalidateControl] Explorer wrapper - check pipe connection");
                    Action.CheckPipeConnectionFromExplorer();
                }
            }
        }

        private void Inspectors_NewInspector(Inspector Inspector)
        {
            log.Debug("[Inspectors_NewInspector] - START");

            if (Inspector.CurrentItem is MailItem)
            {
                if (FindEmailInspectorWrapper(Inspector) == null)
                {
                    log.Debug("[Inspectors_NewInspector] Email wrapper - create");
                    EmailInspectorWrapper wrapper = new EmailInspectorWrapper(Inspector);
                    wrapper.EmailInspectorClose += Inspector_EmailInspectorClose;
                    wrapper.EmailInspectorInvalidateControl += Inspector_EmailInspectorInvalidateControl;
                    emailInspectorWrappers.Add(wrapper);
                    wrapper.UpdateEmailInspectorRibbon();
                }
            }

            else if (Inspector.CurrentItem is ContactItem)
            {
                if (FindContactInspectorWrapper(Inspector) == null)
                {
                    log.Debug("[Inspectors_NewInspector] Contact wrapper - create");
                    ContactInspectorWrapper wrapper = new ContactInspectorWrapper(Inspector);
                    wrapper.ContactInspectorInvalidateControl += Inspector_ContactInspectorInvalidateControl;
                    wrapper.ContactInspectorClose += Inspector_ContactInspectorClose;
                    contactInspectorWrappers.Add(wrapper);
                    wrapper.UpdateContactInspectorRibbon();
                }
            }

            else if (Inspector.CurrentItem is AppointmentItem)
            {
                if (FindCalendarInspectorWrapper(Inspector) == null)
                {
                    log.Debug("[Inspectors_NewInspector] Calendar wrapper - create");
                    CalendarInspectorWrapper wrapper = new CalendarInspectorWrapper(Inspector);
                    wrapper.CalendarInspectorInvalidateControl += Inspector_CalendarInspectorInvalidateControl;
                    wrapper.CalendarInspectorClose += Inspector_CalendarInspectorClose;
                    calendarInspectorWrappers.Add(wrapper);
                }
            }

            log.Debug("[Inspectors_NewInspector] - END");
        }

        private void Inspector_ContactInspectorInvalidateControl(object sender, IdEventArgs e)
        {
            if (ribbon != null && ribbon.RibbonUI != null)
            {
                ribbon.RibbonUI.InvalidateControl(e.ID);
                log.Debug("[Inspector_ContactInspectorInvalidateControl] Contact wrapper - invalidate control [" + e.ID + "]");
            }
        }

        private void Inspector_ContactInspectorClose(object sender, System.EventArgs e)
        {
            ContactInspectorWrapper wrapper = (ContactInspectorWrapper)sender;
            log.Debug("[Inspector_ContactInspectorClose] Contact wrapper - close");
            wrapper.ContactInspectorInvalidateControl -= Inspector_ContactInspectorInvalidateControl;
            wrapper.ContactInspectorClose -= Inspector_ContactInspectorClose;
            contactInspectorWrappers.Remove(wrapper);
            wrapper = null;
        }

        private void Inspector_EmailInspectorInvalidateControl(object sender, IdEventArgs e)
        {
            if (ribbon != null && ribbon.RibbonUI != null)
            {
                ribbon.RibbonUI.InvalidateControl(e.ID);
                log.Debug("[Inspector_EmailInspectorInvalidateControl] Email wrapper - invalidate control [" + e.ID + "]");
            }
        }

        private void Inspector_EmailInspectorClose(object sender, System.EventArgs e)
        {
            EmailInspectorWrapper wrapper = (EmailInspectorWrapper)sender;
            log.Debug("[Inspector_EmailInspectorClose] Email wrapper - close");
            wrapper.EmailInspectorClose -= Inspector_EmailInspectorClose;
            wrapper.EmailInspectorInvalidateControl -= Inspector_EmailInspectorInvalidateControl;
            emailInspectorWrappers.Remove(wrapper);
            wrapper = null;
            System.GC.Collect();
        }

        private void Inspector_CalendarInspectorInvalidateControl(object sender, IdEventArgs e)
        {
            if (ribbon != null && ribbon.RibbonUI != null)
            {
                ribbon.RibbonUI.InvalidateControl(e.ID);
                log.Debug("[Inspector_CalendarInspectorInvalidateControl] Calendar wrapper - invalidate control [" + e.ID + "]");
            }
        }

        private void Inspector_CalendarInspectorClose(object sender, System.EventArgs e)
        {
            CalendarInspectorWrapper wrapper = (CalendarInspectorWrapper)sender;
            log.Debug("[Inspector_CalendarInspectorClose] Calendar wrapper - close");
            wrapper.CalendarInspectorClose -= Inspector_CalendarInspectorClose;
            wrapper.CalendarInspectorInvalidateControl -= Inspector_CalendarInspectorInvalidateControl;
            calendarInspectorWrappers.Remove(wrapper);
            wrapper = null;
        }
        #endregion


        #region EVENTS FROM OUTLOOK
        void Application_ContextMenuClose(Microsoft.Office.Interop.Outlook.OlContextMenu ContextMenu)
        {
            if (connectionStatus != ConnectionStatus.Connected)
            {
                return;
            }

            log.Debug("[Application_ContextMenuClose]");
        }

        private void Application_OptionsPagesAdd(PropertyPages Pages)
        {
            OptionPropertyPage personnelPage = new OptionPropertyPage();
            Pages.Add(personnelPage, labels.GetProperty("LblGrpALE"));
        }

        private void Application_ItemContextMenuDisplay(Office.CommandBar CommandBar, Outlook.Selection Selection)
        {
            if (connectionStatus != ConnectionStatus.Connected)
                return;

            log.Debug("Application ItemContextMenuDisplay");

            ManageItemContextMenuDisplay(Selection);
        }

        private void Application_ItemSend(object Item, ref bool Cancel)
        {
        }
        #endregion

        #region STATIC FUNCTIONS

        public static void ManageItemContextMenuDisplay(Explorer explorer)
        {
            log.Debug("[ManageItemContextMenuDisplay]");

            bool connectButtonNOTvisible = Globals.ThisAddIn.ConnectButtonVisible();

            Status buttonContextMenuCall = buttonsStatus.contextMenuExplorerButtons["Call"];
            buttonContextMenuCall.isVisible = (!connectButtonNOTvisible && (userStatus.Call || userStatus.PabxCall));
            buttonContextMenuCall.isEnabled = false;

            Status buttonContextMenuCallMenu = buttonsStatus.contextMenuExplorerButtons["CallMenu"];
            buttonContextMenuCallMenu.isVisible = false;
            buttonContextMenuCallMenu.isEnabled = false;

            Status buttonContextMenuVideoCall = buttonsStatus.contextMenuExplorerButtons["VideoCall"];
            buttonContextMenuVideoCall.isVisible = !connectButtonNOTvisible && userStatus.VideoCall;
            buttonContextMenuVideoCall.isEnabled = false;

            Status buttonContextMenuSharing = buttonsStatus.contextMenuExplorerButtons["Sharing"];
            buttonContextMenuSharing.isVisible = !connectButtonNOTvisible && userStatus.VideoCall;
            buttonContextMenuSharing.isEnabled = false;

            Status buttonContextMenuIm = buttonsStatus.contextMenuExplorerButtons["Im"];
            buttonContextMenuIm.isVisible = !connectButtonNOTvisible && userStatus.Im;
            buttonContextMenuIm.isEnabled = false;

            Status buttonContextMenuBubble = buttonsStatus.contextMenuExplorerButtons["Bubble"];
            buttonContextMenuBubble.isVisible = !connectButtonNOTvisible && userStatus.CreateBubble;
            buttonContextMenuBubble.isEnabled = false;

            if (connectionStatus != ConnectionStatus.Connected)
            {
                // App is not connected //
                log.Debug("ManageItemContextMenuDisplay - not connected");
                return;
            }

            Selection selection = null;

            try
            {
                selection = explorer.Selection;
                if (selection != null && selection.Count > 0)
                {
                    if (selection.Count == 1)
                    {
                        FindContextMenuPhonesList(selection[1]);
                        // exactly one selected: check for phoneNumbers
                    }
                    else
                    {
                        FindContextMenuPhonesList(null);
                        // more than one selected
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[ManageItemContextMenuDisplay] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                selection.ReleaseComObject();
            }
        }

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
            if (ToolboxOutlook.InBadItemsStore(Globals.ThisAddIn.Application.ActiveExplorer()))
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

                    FindContextMenuPhonesList(Selection[1]); // object Outlook
                }
                else
                {
                    // A null item stands for a multi-selection.
                    ThisAddIn.FindContextMenuPhonesList(null); //type MULTI SELECTION
                }
            }

        }

        public void RainbowConnectionChanged(object o, System.EventArgs e)
        {
            log.DebugFormat("[RainbowConnectionChanged] connection status [{0}]", connectionStatus.ToString());

            if (shutDown)
            {
                return;
            }

            try
            {
                ToolboxAction toolboxAction = Action;
                if (toolboxAction != null)
                {
                    if (connectionStatus == ConnectionStatus.Connected)
                    {
                        toolboxAction.InitContactSynchronisation();
                        ToolboxMeeting.MonitorCalendarFolder();
                    }
                    else
                    {
                        toolboxAction.StopContactSynchronisation();
                    }
                }

                buttonsGlobalStatus.UpdateStaticStatus();
                foreach (ExplorerWrapper explorerWrapper in explorerWrappers.ToList())
                {
                    try
                    {
                        if (explorerWrapper != null)
                        {
                            explorerWrapper.UpdateExplorerRibbon(null);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("[RainbowConnectionChanged] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
                    }
                }

                foreach (EmailInspectorWrapper emailInspectorWrapper in emailInspectorWrappers.ToList())
                {
                    try
                    {
                        if (emailInspectorWrapper != null)
                        {
                            emailInspectorWrapper.UpdateEmailInspectorRibbon();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("[RainbowConnectionChanged] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
                    }
                }

                foreach (ContactInspectorWrapper contactInspectorWrapper in contactInspectorWrappers.ToList())
                {
                    try
                    {
                        if (contactInspectorWrapper != null)
                        {
                            contactInspectorWrapper.UpdateContactInspectorRibbon();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("[RainbowConnectionChanged] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
                    }
                }

                foreach (CalendarInspectorWrapper calendarInspectorWrapper in calendarInspectorWrappers.ToList())
                {
                    try
                    {
                        if (calendarInspectorWrapper != null)
                        {
                            calendarInspectorWrapper.UpdateCalendarInspectorRibbon(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("[RainbowConnectionChanged] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[RainbowConnectionChanged] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        public void RainbowUserUpdatedOrCreated(string id)
        {
            UserDetails userDetails = usersPool.GetUserDetailsBasedOnId(id);

            if (userDetails == null)
            { return; }

            string smtpAddress = inspectorPhonesAndUserContext.SmtpAddress;
            if (!string.IsNullOrEmpty(smtpAddress) && usersPool.IsUserIdRelatedToEmail(userDetails, smtpAddress))
            {
                // Email inspector window //
                try
                {

                    foreach (EmailInspectorWrapper emailInspectorWrapper in emailInspectorWrappers.ToList())
                    {
                        if (emailInspectorWrapper != null)
                        {
                            emailInspectorWrapper.UpdateEmailInspectorRibbon();
                            log.DebugFormat("[RainbowUserUpdatedOrCreated] update Email Inspector RIBBON - relationship between SMTP[{0}] and id[{1}]", ToolboxUtil.LogEmail(smtpAddress), id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("[RainbowUserUpdatedOrCreated] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
                }

                // Contact inspector window //
                try
                {
                    foreach (ContactInspectorWrapper contactInspectorWrapper in contactInspectorWrappers.ToList())
                    {
                        if (contactInspectorWrapper != null)
                        {
                            contactInspectorWrapper.UpdateContactInspectorRibbon();
                            log.DebugFormat("[RainbowUserUpdatedOrCreated]  update Contact Inspector RIBBON - relationship between SMTP[{0}] and id[{1}]", ToolboxUtil.LogEmail(smtpAddress), id);
                        }
                    }
                }

                catch (Exception ex)
                {
                    log.ErrorFormat("RainbowUserUpdatedOrCreated - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
                }
            }

            // Explorer window //
            foreach (ExplorerWrapper explorerWrapper in explorerWrappers.ToList())
            {
                try
                {
                    if (explorerWrapper != null && explorerWrapper.phonesAndUserContext != null)
                    {
                        smtpAddress = explorerWrapper.phonesAndUserContext.SmtpAddress;
                        if (!string.IsNullOrEmpty(smtpAddress) && usersPool.IsUserIdRelatedToEmail(userDetails, smtpAddress))
                        {
                            log.DebugFormat("[RainbowUserUpdatedOrCreated] update Explorer RIBBON - relationship between SMTP[{0}] and id[{1}]", ToolboxUtil.LogEmail(smtpAddress), id);
                            explorerWrapper.UpdateExplorerRibbon(null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("[RainbowUserUpdatedOrCreated] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
                }
            }
        }

        public void RainbowUserUpdated(object o, IdEventArgs e)
        {
            RainbowUserUpdatedOrCreated(e.ID);
        }

        public void RainbowUserCreated(object o, IdEventArgs e)
        {
            RainbowUserUpdatedOrCreated(e.ID);
        }

        public static void UpdateRibbonCallButtonsStatus(Dictionary<string, Status> buttons, PhonesAndUserContext phonesAndUserContext, string context)
        {
            try
            {
                if (phonesAndUserContext == null)
                {
                    log.Debug("[UpdateRibbonCallButtonsStatus] - but PhonesAndUserContext is NULL");
                    return;
                }
                log.Debug("[UpdateRibbonCallButtonsStatus]");

                ButtonsEnvironment buttonsEnvironment = new ButtonsEnvironment();
                buttonsEnvironment.NbSelected = 1;
                buttonsEnvironment.PhonesAndUserContext = phonesAndUserContext;

                if (buttonsEnvironment.PhonesAndUserContext.PhonesList == null)
                {
                    buttonsEnvironment.PhonesAndUserContext.PhonesList = new List<Phone>();
                }

                buttonsEnvironment.CallSubMenuName = "ALE" + context + "MenuTabMailCall_btn";
                buttonsEnvironment.CallSubMenu2Name = "ALE" + context + "MenuTabContactsCall_btn";
                buttonsEnvironment.CallButtonsOnly = false;
                buttonsEnvironment.CalendarView = false;

                buttonsGlobalStatus.SetButtonsStatus(buttonsEnvironment, ref buttons, ((context.Equals("CM") || context.Equals("CC"))));
            }

            catch (Exception ex)
            {
                log.ErrorFormat("[UpdateRibbonCallButtonsStatus] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        public static bool PostToOutlookThread(System.Action action)
        {
            if (action == null || shutDown)
            {
                return true;
            }

            var dispatcher = outlookDispatcher;
            if (dispatcher == null || !dispatcher.IsHandleCreated)
            {
                log.WarnFormat(
                    "[PostToOutlookThread] no dispatcher - currentThread:[{0}]",
                    Thread.CurrentThread.ManagedThreadId);
                return false;
            }

            if (!dispatcher.InvokeRequired)
            {
                action();
                return true;
            }

            log.DebugFormat(
                "[PostToOutlookThread] dispatching from thread:[{0}]",
                Thread.CurrentThread.ManagedThreadId);

            System.Action wrapped = () =>
            {
                if (shutDown)
                    return;
                try
                {
                    log.DebugFormat(
                        "[PostToOutlookThread] executing on thread:[{0}]",
                        Thread.CurrentThread.ManagedThreadId);
                    action();
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("[PostToOutlookThread] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
                }
            };

            try
            {
                dispatcher.BeginInvoke(wrapped);
                return true;
            }
            catch (Exception ex)
            {
                log.WarnFormat(
                    "[PostToOutlookThread] BeginInvoke failed - Exception:\r\n{0}",
                    ToolboxUtil.SerializeException(ex));
                return false;
            }
        }

        public static void InvalidateExplorerCalendarRibbonButtons()
        {
            try
            {
                if (ribbon != null)
                {
                    if (ribbon.RibbonUI != null)
                    {
                        ribbon.RibbonUI.InvalidateControl("ALEGroupTabCalendar");
                        log.Debug("[InvalidateExplorerCalendarRibbonButtons]");
                    }
                }
                else
                {
                    log.Warn("[InvalidateExplorerCalendarRibbonButtons] ribbon is null");
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[InvalidateExplorerCalendarRibbonButtons] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        public static void InvalidateExplorerRibbonButtons()
        {
            try
            {
                if (ribbon != null)
                {
                    if (ribbon.RibbonUI != null)
                    {
                        ribbon.RibbonUI.InvalidateControl("ALEGroupTabMail");
                        ribbon.RibbonUI.InvalidateControl("ALEGroupTabContacts");
                        ribbon.RibbonUI.InvalidateControl("ALEGroupTabCalendar");
                        log.Debug("[InvalidateExplorerRibbonButtons]");
                    }
                }
                else
                {
                    log.Warn("[InvalidateExplorerRibbonButtons] ribbon is null");
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[InvalidateExplorerRibbonButtons] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        public static void InvalidateInspectorRibbonButtons()
        {
            try
            {
                if (ribbon != null)
                {
                    if (ribbon.RibbonUI != null)
                    {
                        ribbon.RibbonUI.InvalidateControl("ALEGroupTabReadMessage");
                        ribbon.RibbonUI.InvalidateControl("ALEGroupTabNewMailMessage");
                        ribbon.RibbonUI.InvalidateControl("ALEGroupTabContact");
                        ribbon.RibbonUI.InvalidateControl("ALEGroupTabAppointment");

                        log.Debug("[InvalidateInspectorRibbonButtons]");
                    }
                }
                else
                {
                    log.Warn("[InvalidateInspectorRibbonButtons] ribbon is null");
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[InvalidateInspectorRibbonButtons] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        private static void InvalidateContextMenuRibbonButtons()
        {
            try
            {
                if (ribbon != null)
                {
                    if (ribbon.RibbonUI != null)
                    {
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

                        ribbon.RibbonUI.InvalidateControl("ALECMTabMailSharing_menu");
                        ribbon.RibbonUI.InvalidateControl("ALECMTabMailSharingOnly");
                        ribbon.RibbonUI.InvalidateControl("ALECMTabMailSharingWithAudio");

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

                        log.Debug("[InvalidateContextMenuRibbonButtons]");
                    }
                }
                else
                {
                    log.Warn("[InvalidateContextMenuRibbonButtons] ribbon is null");
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[InvalidateContextMenuRibbonButtons] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        private static void InvalidateAllRibbonGroups()
        {
            try
            {
                if (ribbon != null)
                {
                    if (ribbon.RibbonUI != null)
                    {
                        InvalidateExplorerRibbonButtons();
                        InvalidateInspectorRibbonButtons();
                        InvalidateContextMenuRibbonButtons();
                        log.Debug("[InvalidateAllRibbonGroups]");
                    }
                }
                else
                {
                    log.Warn("[InvalidateAllRibbonGroups] ribbon is null");
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[InvalidateAllRibbonGroups] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }
        #endregion // static

        #region RIBBON_CONTROLLER
        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            ribbon = new Ribbon();
            return ribbon;
        }
        #endregion // RIBBON_CONTROLLER

        #region LOG
        private void InitLogs()
        {
            SetRootPath();

            FileInfo fileInfo = null;
            try
            {
                string origLog4netConf = rootPath + LOG4NET_XML_FILE_NAME;

                if (ToolboxUtil.FileExists(origLog4netConf))
                {
                    string userLocalPath = ToolboxUtil.GetApplicationDataPath();
                    string userLog4netConfName = userLocalPath + "\\outlookExtensions-log.xml";

                    if (ToolboxUtil.CreateFolder(userLocalPath))
                    {
                        if (!ToolboxUtil.FileExists(userLog4netConfName))
                        {
                            ToolboxUtil.CopyFile(origLog4netConf, userLog4netConfName, false);
                        }
                    }

                    if (ToolboxUtil.FileExists(userLog4netConfName))
                    {
                        fileInfo = new FileInfo(userLog4netConfName);
                    }
                    else
                    {
                        fileInfo = new FileInfo(origLog4netConf);
                    }

                    if (fileInfo != null)
                    {
                        log4net.Config.XmlConfigurator.Configure(fileInfo);
                    }
                }
            }
            catch { }

            log.Warn("===============================================================================================================================================================");
            log.Warn("[InitLogs] Outlook extension started");
            if (fileInfo != null)
            {
                log4netConfig = fileInfo.FullName;
                log.InfoFormat("[InitLogs] Log file fullName=[{0}]", log4netConfig);
            }

            Level effectiveRootLogLevel = ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.EffectiveLevel;
            log.InfoFormat("[InitLogs] effective log level [{0}]", effectiveRootLogLevel.ToString());
            log.InfoFormat("[InitLogs] rootPath [{0}]", rootPath);
        }

        public static XmlDocument ReadLog4NetConf()
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                if (log4netConfig != null)
                {
                    using (FileStream fileStream = new FileStream(log4netConfig, FileMode.Open, FileAccess.Read))
                    {
                        doc.Load(fileStream);
                        log.DebugFormat("[ReadLog4NetConf] doc = [{0}]", doc.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[ReadLog4NetConf] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            return doc;
        }

        public static void WriteLog4NetConf(XmlDocument doc)
        {
            try
            {
                if (doc != null && log4netConfig != null)
                {
                    doc.Save(log4netConfig);
                    log.DebugFormat("[WriteLog4NetConf] xml conf saved to file [{0}]", log4netConfig);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[WriteLog4NetConf] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        public static void ChangeLog4NetRootLogLevel(XmlDocument conf, Level level)
        {
            try
            {
                XmlNode levelNode = conf.SelectSingleNode("//log4net/root/level");
                if (levelNode != null)
                {
                    log.DebugFormat("[ChangeLog4NetRootLogLevel] node [{0}]", levelNode.ToString());
                    levelNode.Attributes["value"].Value = level.ToString();
                    WriteLog4NetConf(conf);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[ChangeLog4NetRootLogLevel] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }
        #endregion

        #region FIND_PHONE_AND_CONTEXT
        public static void FindContextMenuPhonesList(object item)
        {
            log.Debug("[FindContextMenuPhonesList]");

            if (contextMenuBackgroundWorker.IsBusy)
            {
                contextMenuBackgroundWorker.CancelAsync();
            }


            contextMenuBackgroundWorker.DoWork -= ToolboxOutlook.FindPhonesAndUserContextBackgroundWorker_DoWork;
            contextMenuBackgroundWorker.RunWorkerCompleted -= ContextMenuBackgroundWorker_RunWorkerCompleted;
            contextMenuBackgroundWorker = null;

            contextMenuBackgroundWorker = new BackgroundWorker();
            contextMenuBackgroundWorker.DoWork += new DoWorkEventHandler(ToolboxOutlook.FindPhonesAndUserContextBackgroundWorker_DoWork);
            contextMenuBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ContextMenuBackgroundWorker_RunWorkerCompleted);
            contextMenuBackgroundWorker.WorkerSupportsCancellation = true;
            contextMenuBackgroundWorker.RunWorkerAsync(item);
        }

        static void ContextMenuBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                log.Debug("[ContextMenuBackgroundWorker_RunWorkerCompleted] - RunWorkerCompleted");
                if (!e.Cancelled)
                {
                    PhonesAndUserContext phonesAndUserContext = (PhonesAndUserContext)e.Result;
                    contextMenuContactCardPhonesAndUserContext = phonesAndUserContext;
                    UpdateRibbonCallButtonsStatus(buttonsStatus.contextMenuExplorerButtons, phonesAndUserContext, "CM");
                    InvalidateContextMenuRibbonButtons();
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[ContextMenuBackgroundWorker_RunWorkerCompleted] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }
        #endregion

        #region BUTTON_CONNECT
        public bool ConnectButtonVisible()
        {
            bool res;

            if (connectionStatus == ConnectionStatus.Connected)
            {
                res = withMediaPermissions ? !permissionsReceived : true;
            }
            else
            {
                res = true;
            }

            log.Debug(string.Format("[ConnectButtonVisible] - visible:{0} - connectionStatus:{1} - withMediaPermissions:{2}", res, connectionStatus, withMediaPermissions));

            return res;
        }

        public bool ConnectButtonEnabled()
        {
            bool res = (connectionStatus == ConnectionStatus.NotStarted || connectionStatus == ConnectionStatus.NeedConnection);
            log.Debug(string.Format("[ConnectButtonEnabled] - enabled:{0} - connectionStatus:{1}", res, connectionStatus));
            return res;
        }

        public string ConnectButtonLabel()
        {
            string res = "";

            try
            {
                switch (connectionStatus)
                {
                    case ConnectionStatus.Started:
                        res = labels.GetProperty("LblInProgress");
                        break;

                    case ConnectionStatus.Connected:
                        if (!withMediaPermissions)
                            res = "";
                        else
                        {
                            res = labels.GetProperty("LblInProgress");
                        }

                        break;

                    case ConnectionStatus.NeedConnection:
                    case ConnectionStatus.NotStarted:
                    default:
                        res = labels.GetProperty("LblConnect");
                        break;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[ConnectButtonLabel] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }

            return res;
        }
        #endregion

        #region WRAPPER
        public ExplorerWrapper FindCurrentExplorerWrapper()
        {
            return FindExplorerWrapper(Globals.ThisAddIn.Application.ActiveExplorer());
        }
        private ExplorerWrapper FindExplorerWrapper(Explorer Explorer)
        {
            if (explorerWrappers == null)
            {
                return null;
            }

            foreach (ExplorerWrapper wrapper in explorerWrappers.ToList())
            {
                if (wrapper.Explorer == Explorer)
                {
                    return wrapper;
                }
            }
            log.DebugFormat("[FindExplorerWrapper] - explorer wrapper NOT FOUND on [{0}] ExplorerWrapper ...", explorerWrappers.Count.ToString());
            return null;
        }

        private EmailInspectorWrapper FindEmailInspectorWrapper(Inspector Inspector)
        {
            if (emailInspectorWrappers == null)
            {
                return null;
            }

            foreach (EmailInspectorWrapper wrapper in emailInspectorWrappers.ToList())
            {
                if (wrapper.Inspector == Inspector)
                {
                    return wrapper;
                }
            }
            return null;
        }

        private ContactInspectorWrapper FindContactInspectorWrapper(Inspector Inspector)
        {
            if (contactInspectorWrappers == null)
            {
                return null;
            }

            foreach (ContactInspectorWrapper wrapper in contactInspectorWrappers.ToList())
            {
                if (wrapper.Inspector == Inspector)
                {
                    return wrapper;
                }
            }
            return null;
        }

        public CalendarInspectorWrapper FindCalendarInspectorWrapper(Inspector Inspector)
        {
            if (calendarInspectorWrappers == null)
            {
                return null;
            }

            foreach (CalendarInspectorWrapper wrapper in calendarInspectorWrappers.ToList())
            {
                if (wrapper.Inspector == Inspector)
                {
                    return wrapper;
                }
            }
            return null;
        }
        #endregion // WRAPPER

        private EmailInspectorWrapper FindEmailInspectorWrapperManagingRecord()
        {
            return null;
        }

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

                log.ErrorFormat("setCTPVisibilityOfEmailInspector - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        public void AttachWavFileURLToEmail(string sURL)
        {
        }

        #region LABELS
        private void InitLabels()
        {
            labels = new JavaProperties();
            languageUsed = new CultureInfo(Application.LanguageSettings[Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI]).Name;
            languageUsed = languageUsed.ToLower();
            log.DebugFormat("[InitLabels] Language used by Outlook:[{0}]", languageUsed);
            FileStream fs;

            try
            {
                fs = new FileStream(rootPath + "languages\\outlookExtensionLabels_" + languageUsed + ".properties", FileMode.Open, FileAccess.Read);
            }
            catch
            {
                log.DebugFormat("[InitLabels] Properties files not found for language:[{0}]", languageUsed);

                try
                {
                    languageUsed = DEFAULT_LANGUAGE;
                    fs = new FileStream(rootPath + "languages\\outlookExtensionLabels_en-us.properties", FileMode.Open, FileAccess.Read);
                }
                catch
                {
                    log.WarnFormat("[InitLabels] Properties files not found for language:[{0}] (using the default language)", languageUsed);
                    fs = null;
                }
            }

            if (fs != null)
            {
                try
                {
                    if (fs.CanRead)
                    {
                        using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                        {
                            labels.Load(sr);
                            log.DebugFormat("[InitLabels] Labels has been loaded successfully using [{0}]", languageUsed);
                        }
                    }
                }
                finally
                {
                    fs.Close();
                }
            }
        }
        #endregion // LABELS

        #region PATH
        private void SetRootPath()
        {
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            rootPath = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)) + "\\";
        }
        #endregion // PATH

        #region GLOBAL_EXCEPTION_HANDLER
        private static void RegisterToExceptionEvents()
        {
            System.Windows.Forms.Application.ThreadException += ApplicationThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
        }

        private static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleUnhandledException((Exception)e.ExceptionObject);
        }

        private static void ApplicationThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            HandleUnhandledException(e.Exception);
        }

        private static bool _handlingUnhandledException = false;

        private static void HandleUnhandledException(Exception exception)
        {
            if (_handlingUnhandledException)
            {
                return;
            }
            try
            {
                _handlingUnhandledException = true;
                log.ErrorFormat("[HandleUnhandledException] GLOBAL EXCEPTION FIRED: \r\n{0}", ToolboxUtil.SerializeException(exception));
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[HandleUnhandledException] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                _handlingUnhandledException = false;
            }
        }

        private static void LogException(Exception e)
        {
            try
            {
                log.ErrorFormat("Source:[{0}] - Message:[{1}]", e.Source, e.Message);
                StackTrace stackTrace = new StackTrace(e, true);
                string fileName = stackTrace.GetFrame(stackTrace.FrameCount - 1).GetFileName();
                int lineNum = stackTrace.GetFrame(stackTrace.FrameCount - 1).GetFileLineNumber();
                string methodName = stackTrace.GetFrame(stackTrace.FrameCount - 1).GetMethod().Name;
                log.ErrorFormat("Error in [{0}] - Method name:[{1}] - Line:[{2}]", fileName, methodName, lineNum);
                if (e.InnerException != null)
                {
                    LogException(e.InnerException);
                }
            }
            catch { }
        }
        #endregion GLOBAL_EXCEPTION_HANDLER

        #region VSTO_GENERATED
        #region Add-In Startup
        private void InternalStartup()
        {
            Startup += new System.EventHandler(ThisAddIn_Startup);
            Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }
        #endregion // End Startup

        #region VSTO GENERATED
        #region VSTO_GENERATED_FUNCTIONS

        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        private void InitializeCachedData()
        {
            if ((this.DataHost == null))
            {
                return;
            }
            if ((this.DataHost.IsCacheInitialized == true))
            {
                this.DataHost.FillCachedData(this);
            }
        }

        [DebuggerNonUserCode()]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void Initialize()
        {
            base.Initialize();
            Application = this.GetHostItem<Microsoft.Office.Interop.Outlook.Application>(typeof(Microsoft.Office.Interop.Outlook.Application), "Application");
            Globals.ThisAddIn = this;
            System.Windows.Forms.Application.EnableVisualStyles();
            this.InitializeCachedData();
            this.InitializeControls();
            this.InitializeComponents();
            this.InitializeData();
        }

        /// <summary>
        /// Do not use. This method is unsupported user code.
        /// </summary>
        [DebuggerNonUserCode()]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            this.InternalStartup();
            this.OnStartup();
        }

        /// <summary>
        /// Do not use. This method is unsupported user code.
        /// </summary>
        [DebuggerNonUserCode()]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void InitializeDataBindings()
        {
            this.BeginInitialization();
            this.BindToData();
            this.EndInitialization();
        }

        /// <summary>
        /// Do not use. This method is unsupported user code.
        /// </summary>
        [DebuggerNonUserCode()]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeData()
        {
        }

        /// <summary>
        /// Do not use. This method is unsupported user code.
        /// </summary>
        [DebuggerNonUserCode()]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void BindToData()
        {
        }

        /// <summary>
        /// Infrastructure. Do not use.
        /// </summary>
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private void StartCaching(string MemberName)
        {
            this.DataHost.StartCaching(this, MemberName);
        }

        /// <summary>
        /// Infrastructure. Do not use.
        /// </summary>
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private void StopCaching(string MemberName)
        {
            this.DataHost.StopCaching(this, MemberName);
        }

        /// <summary>
        /// Infrastructure. Do not use.
        /// </summary>
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private bool IsCached(string MemberName)
        {
            return this.DataHost.IsCached(this, MemberName);
        }

        [DebuggerNonUserCode()]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void BeginInitialization()
        {
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.CustomTaskPanes.BeginInit();
        }

        [DebuggerNonUserCode()]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void EndInitialization()
        {
            this.CustomTaskPanes.EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }

        [DebuggerNonUserCode()]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeControls()
        {
            this.CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
        }

        [DebuggerNonUserCode()]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeComponents()
        {
        }

        /// <summary>
        /// Infrastructure. Do not use.
        /// </summary>
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private bool NeedsFill(string MemberName)
        {
            return this.DataHost.NeedsFill(this, MemberName);
        }

        [DebuggerNonUserCode()]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            this.CustomTaskPanes.Dispose();
            base.OnShutdown();
        }
        #endregion
        #endregion

        #endregion

        #region NESTED_TYPES
        public class Status
        {
            public string label = "";
            public bool isVisible;
            public bool isEnabled;

            public Status(string s)
            {
                label = s;
            }
        }

        public class ButtonsStatus
        {
            public Dictionary<string, Status> contextMenuContactCardButtons;
            public Dictionary<string, Status> contextMenuExplorerButtons;
            public Dictionary<string, Status> inpectorButtons;
            public string paramToPlayVoiceMessage = string.Empty;

            public ButtonsStatus()
            {
                contextMenuContactCardButtons = ButtonsGlobalStatus.CreateDefaultButtonsStatus("contextMenuContactCardButtons");
                contextMenuExplorerButtons = ButtonsGlobalStatus.CreateDefaultButtonsStatus("contextMenuExplorerButtons");
                inpectorButtons = ButtonsGlobalStatus.CreateDefaultButtonsStatus("inspector");
            }
        }

        public class Phone
        {
            private static readonly char separator = '|';

            private string number = "";
            public DeviceType type = DeviceType.OtherPhone;

            public string Number
            {
                get
                {
                    if (type != DeviceType.ByName)
                    {
                        return number;
                    }

                    try
                    {
                        return number.Substring(number.IndexOf(separator) + 1);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        return null;
                    }
                }
                set
                {
                    number = value;
                }
            }

            public string EmailAddress
            {
                get
                {
                    if (type != DeviceType.ByName)
                    {
                        return null;
                    }

                    try
                    {
                        return number.Substring(0, number.IndexOf(separator));
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        return null;
                    }
                }
            }

            public Phone(string number, DeviceType type)
            {
                this.number = ToolboxUtil.RemoveWhitespace(number);
                this.type = type;
            }

            public Phone(string emailAddress, string userName)
            {
                number = emailAddress + separator.ToString() + userName;
                type = DeviceType.ByName;
            }
        }

        public class PhonesAndUserContext
        {
            private List<Phone> phonesList;
            private string smtpAddress = "";
            private string imAddress = "";
            private bool contactCardContext;
            private bool contactContext;
            private bool mailAndOneRecipient;
            private bool webRtc;
            private bool sharingAvailable;

            public List<Phone> PhonesList
            {
                get { return phonesList; }
                set { phonesList = value; }
            }

            public string SmtpAddress
            {
                get { return smtpAddress; }
                set { smtpAddress = value; }
            }

            public string ImAddress
            {
                get { return imAddress; }
                set { imAddress = value; }
            }

            public bool ContactCardContext
            {
                get { return contactCardContext; }
                set { contactCardContext = value; }
            }

            public bool ContactContext
            {
                get { return contactContext; }
                set { contactContext = value; }
            }

            public bool MailAndOneRecipient
            {
                get { return mailAndOneRecipient; }
                set { mailAndOneRecipient = value; }
            }

            public bool IsPhoneByNameAvailable()
            {
                if (phonesList != null && phonesList.Count > 0)
                {
                    foreach (Phone phone in phonesList)
                    {
                        if (phone.type == DeviceType.ByName)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            public bool WebRTCAvailable
            {
                get { return webRtc; }
                set { webRtc = value; }
            }

            public bool SharingAvailable
            {
                get { return sharingAvailable; }
                set { sharingAvailable = value; }
            }

            public override string ToString()
            {
                string res = "";

                if (phonesList != null && phonesList.Count > 0)
                {
                    res += ToolboxUtil.LogPhonesObjectsList(PhonesList);
                }

                if (SmtpAddress != null)
                {
                    res += "\r\nSmtpAddress:" + ToolboxUtil.LogEmail(SmtpAddress);
                }

                if (ImAddress != null)
                {
                    res += "\r\nImAddress:" + ToolboxUtil.LogEmail(ImAddress);
                }

                res += "\r\nContactCardContext:" + ContactCardContext.ToString();
                res += "\r\nContactContext:" + ContactContext.ToString();
                res += "\r\nIsPhoneByNameAvailable:" + IsPhoneByNameAvailable().ToString();
                res += "\r\nWebRtcAvailable:" + WebRTCAvailable.ToString();
                res += "\r\nSharingAvailable:" + SharingAvailable.ToString();
                res += "\r\nMailAndMoreThanOneRecipient:" + MailAndOneRecipient.ToString();
                return res;
            }
        }
        #endregion
    }
}
