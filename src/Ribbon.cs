/*
 * Serves Outlook's ribbon extensibility. It returns the ribbon XML embedded in the assembly for
 * each window type, then answers the name-bound callbacks that XML declares for labels, tooltips,
 * images, visibility, enabled state and clicks. State callbacks read static state on ThisAddIn
 * (initDone, connectionStatus, buttonsStatus, the phone and user contexts) or the active
 * explorer's wrapper. Invalidating controls is what makes Office call them again. Click callbacks
 * resolve a phone number or SMTP address from those contexts and pass a ToolboxAction to
 * ThisAddIn.Action.PerformAction. A deferred, timer-driven check watches the ribbon height to
 * detect the simplified ribbon and refreshes buttons when the mode flips.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using System.Reflection;
using System.Windows.Forms;
using System.IO;

namespace OutlookAddIn2010
{
    /// <summary>
    /// Exposed to COM so Office can reach it through IRibbonExtensibility and call the public
    /// callbacks by the names written in the ribbon XML resources. Renaming one of these methods,
    /// changing its signature or making it non-public breaks that binding, and the compiler reports
    /// nothing, because the XML is an embedded resource.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class Ribbon : Microsoft.Office.Core.IRibbonExtensibility {

        /// <summary>
        /// One logger shared by every instance. Most callbacks log only at debug level, while
        /// failures in the bubble and context-menu paths go through ErrorFormat with a serialized
        /// exception.
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Ribbon));

        /// <summary>
        /// Set by Ribbon_Load and used by InvalidateControls, InvalidateMenuButtons and, through
        /// RibbonUI, by the Connect click. Those paths must run only after Office has loaded the
        /// ribbon; before that the field is still null.
        /// </summary>
        private Microsoft.Office.Core.IRibbonUI ribbonUI;

        // Simplified Ribbon detection.
        // A ribbon lower than the threshold is considered as simplified.
        private bool _isSimplifiedRibbon = false;
        /// <summary>
        /// Becomes true on the first IsSimplifiedRibbon call, whether that call measured a height
        /// or failed. Until then, that first call overwrites the cached mode and height with values
        /// taken from its own window.
        /// </summary>
        private bool _ribbonModeInitialized = false;
        /// <summary>
        /// Guards ScheduleDeferredRibbonModeCheck so that at most one recheck timer exists at a
        /// time. It is cleared inside the timer's Tick before the height is read, so a callback
        /// that fires during or after the recheck can queue the next one.
        /// </summary>
        private bool _deferredCheckPending = false;
        /// <summary>
        /// The last height seen, in the units CommandBars reports; -1 means nothing has been
        /// measured yet. The deferred check does nothing when a new reading equals this value, so
        /// invalidation follows only a real change.
        /// </summary>
        private int _lastRibbonHeight = -1;
        /// <summary>
        /// Heights strictly below this count as simplified: 151 is simplified, while 152 and above
        /// are classic.
        /// </summary>
        private const int SIMPLIFIED_RIBBON_THRESHOLD = 152;

        public Ribbon() {
            log.Debug("[constructor]");
        }

        ~Ribbon() {
        }

        /// <summary>
        /// Get a translation in the current language
        /// </summary>
        /// <param name="phoneId">the id defined in the xml for the label</param>
        /// <returns>the translation in the user language</returns>
        private string GetLabel(string phoneId) {

            // Before the add-in finishes initialization the labels store is not consulted. Every
            // label, supertip and menu text is therefore an empty string until initDone is set and
            // the control is invalidated again.
            if (!ThisAddIn.initDone) { return String.Empty; }

            // A missing or empty translation also comes back as String.Empty rather than null.
            // Callers such as RibbonBtnCall_GetLabel and IsInsertBubbleButtonEnabled concatenate
            // the result without a null check.
            string ret = ThisAddIn.labels.GetProperty(phoneId);
            return (string.IsNullOrEmpty(ret) ? String.Empty : ret);
        }

        private List<ThisAddIn.Phone> GetExplorerPhonesList() {
            // Reads the phone list cached on the wrapper of the active explorer. With no wrapper
            // found it returns null, which GetLabelForMenuCall and GetImageForMenuCall turn into
            // an empty label or no image.
            ExplorerWrapper currentExplorerWrapper = Globals.ThisAddIn.FindCurrentExplorerWrapper();
            if (currentExplorerWrapper != null) return currentExplorerWrapper.phonesAndUserContext.PhonesList;
            return null;
        }

        private string GetExplorerSmtpAddress() {
            // Same lookup as GetExplorerPhonesList, but for the SMTP address handed to the video
            // call, IM, sharing and web-call actions. It is null when no explorer wrapper exists,
            // and that null is passed on as the action's target.
            ExplorerWrapper currentExplorerWrapper = Globals.ThisAddIn.FindCurrentExplorerWrapper();
            if (currentExplorerWrapper != null) return currentExplorerWrapper.phonesAndUserContext.SmtpAddress;
            return null;
        }

        private bool ExplorerButtonIsVisible(string name) {
            // Visibility is tracked per explorer: each explorer window has its own explorerButtons
            // table, keyed by names such as "Call", "VideoCall", "Im" or by a numbered menu
            // control id. The result is false before initialization or when no wrapper is found.
            if (!ThisAddIn.initDone) return false;

            ExplorerWrapper currentExplorerWrapper = Globals.ThisAddIn.FindCurrentExplorerWrapper();
            if (currentExplorerWrapper == null) return false;
            else return currentExplorerWrapper.explorerButtons[name].isVisible;
        }

        private bool ExplorerButtonIsEnabled(string name) {
            // Unlike InspectorButtonIsEnabled, this does not check connectionStatus. It returns
            // only the flag stored in the explorer wrapper, so that flag alone decides whether an
            // explorer button can be clicked.
            if (!ThisAddIn.initDone) return false;

            ExplorerWrapper currentExplorerWrapper = Globals.ThisAddIn.FindCurrentExplorerWrapper();
            if (currentExplorerWrapper == null) return false;
            else return currentExplorerWrapper.explorerButtons[name].isEnabled;
        }

        private bool ExplorerMenuButtonIsEnabled() {
            // True only when initialization is done and the status is Connected. No button table
            // is consulted.
            if (!ThisAddIn.initDone) return false;
            else {
                if (ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.Connected) return true;
                else return false;
            }
        }

        private bool InspectorButtonIsVisible(string name) {
            // Inspector buttons share one static table on ThisAddIn.buttonsStatus rather than one
            // per window, so every open inspector reads the same visibility for a given name.
            if (!ThisAddIn.initDone) return false;
            return ThisAddIn.buttonsStatus.inpectorButtons[name].isVisible;
        }

        private bool InspectorButtonIsEnabled(string name) {
            // Enabled needs both the stored flag and a Connected status. For example, a flag of
            // true with status NotStarted gives false, and a flag of false gives false whatever
            // the status.
            if (!ThisAddIn.initDone) return false;
            if (ThisAddIn.buttonsStatus.inpectorButtons[name].isEnabled == false) return false;
            if (ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.Connected) return true;
            else return false;
        }

        /// <summary>
        /// Exposes the instance stored by Ribbon_Load; RibbonBtnConnect_OnAction invalidates
        /// through this property rather than the field.
        /// </summary>
        public Microsoft.Office.Core.IRibbonUI RibbonUI { get { return ribbonUI; } }

        #region callback definition are also in the resources xml file

        #region Microsoft.Office.Core.IRibbonExtensibility Members

        /// <summary>
        /// Office calls this for each ribbon type it is about to show. Each supported ribbonID maps
        /// to one embedded XML file. Any other ID gets an empty string, so no markup is added for
        /// that ribbon.
        /// </summary>
        public string GetCustomUI(string ribbonID) {

            log.DebugFormat("[GetCustomUI] - START ribbonID=[{0}]", ribbonID);

            string xml;

            switch (ribbonID) {
                case "Microsoft.Outlook.Mail.Read":
                    // The fragment is matched by substring in GetResourceText, so it needs only
                    // the tail of the manifest name, starting with a dot.
                    xml = GetResourceText(".OutlookRibbon.RibbonReadEmail.xml");
                    break;

                case "Microsoft.Outlook.Mail.Compose":
                    xml = GetResourceText(".OutlookRibbon.RibbonNewEmail.xml");
                    break;

                case "Microsoft.Outlook.Contact":
                    xml = GetResourceText(".OutlookRibbon.RibbonContact.xml");
                    break;

                case "Microsoft.Outlook.Appointment":
                    xml = GetResourceText(".OutlookRibbon.RibbonAppointment.xml");
                    break;

                case "Microsoft.Outlook.Explorer":
                    xml = GetResourceText(".OutlookRibbon.RibbonExplorer.xml");
                    break;

                case "Microsoft.Mso.IMLayerUI":
                    xml = GetResourceText(".OutlookRibbon.RibbonIMLayerUI.xml");
                    break;

                default:
                    // Unknown ribbon types are not logged; they only fall through to the END
                    // trace.
                    xml = string.Empty;
                    break;
            }

            log.Debug("[GetCustomUI] - END");
            return xml;
        }

        #endregion

        #region Ribbon Callbacks
        //Create callback methods here. For more information about adding callback methods, select the Ribbon XML item in Solution Explorer and then press F1

        /// <summary>
        /// Initialize ribbon mode tracking based on the current ribbon height.
        /// Called from Ribbon_Load event only.
        /// </summary>
        private void InitRibbonModeTracking() {
            try {
                // Seeds the cache from the active explorer at load time. It does not set
                // _ribbonModeInitialized, so the first IsSimplifiedRibbon call still replaces both
                // cached values with the height of its own window.
                Explorer explorer = Globals.ThisAddIn.Application.ActiveExplorer();
                if (explorer != null) {
                    _lastRibbonHeight = explorer.CommandBars["Ribbon"].Height;
                    // Uses the same strict comparison as everywhere else. For example, an explorer
                    // ribbon 120 high starts in simplified mode, and one 180 high starts in
                    // classic mode.
                    _isSimplifiedRibbon = _lastRibbonHeight < SIMPLIFIED_RIBBON_THRESHOLD;
                }
            } catch (System.Exception ex) {
                // Failures, such as a missing "Ribbon" command bar or no explorer, are only
                // logged. The cache keeps its defaults of classic mode and height -1.
                log.Debug("[InitRibbonModeTracking] " + ex.Message);
            }
        }

        /// <summary>
        /// Detect if the Ribbon is in simplified mode, using the height of the "Ribbon"
        /// command bar of the window given by the control context.
        ///
        /// The first call initializes the cached decision. Height changes are then detected
        /// by a deferred recheck via GetCurrentRibbonHeight() which uses the
        /// application-level ActiveExplorer()/ActiveInspector().
        /// </summary>
        private bool IsSimplifiedRibbon(Microsoft.Office.Core.IRibbonControl control) {
            try {
                // The control's Context is the window that hosts the ribbon. It is read through
                // dynamic so the same line works whether that window is an explorer or an
                // inspector.
                int height = (int)((dynamic)control.Context).CommandBars["Ribbon"].Height;
                // The returned value is computed fresh from this call's window, not taken from the
                // cache; the cache only feeds the deferred recheck. For example, height 120
                // returns true and height 180 returns false.
                bool isSimplified = height < SIMPLIFIED_RIBBON_THRESHOLD;
                // Only the first successful measurement seeds the cache. Later measurements leave
                // _lastRibbonHeight as it is, so the deferred check can still see a difference and
                // trigger invalidation.
                if (!_ribbonModeInitialized) {
                    _ribbonModeInitialized = true;
                    _lastRibbonHeight = height;
                    _isSimplifiedRibbon = isSimplified;
                }
                // Always ensure a deferred recheck is pending so that a mode switch
                // is detected and applied quickly, without needing the ribbon to be
                // re-rendered by a specific callback.
                ScheduleDeferredRibbonModeCheck();
                return isSimplified;
            } catch (System.Exception ex) {
                // On failure the cached decision stands in. Before any measurement that is the
                // default false, so labels behave as in the classic ribbon.
                log.Debug("[IsSimplifiedRibbon] " + ex.Message);
                // Ensure initialization completes even when command bar is unavailable
                // so that later calls re-check.
                if (!_ribbonModeInitialized) {
                    // Only the first failure schedules a recheck here. Later failures just return
                    // the cached value; the success path schedules one on every call.
                    _ribbonModeInitialized = true;
                    ScheduleDeferredRibbonModeCheck();
                }
                return _isSimplifiedRibbon;
            }
        }

        /// <summary>
        /// Schedule a deferred re-check of the ribbon height (300 ms later).
        ///
        /// The timer callback reads the ribbon height via GetCurrentRibbonHeight() which uses
        /// the application-level ActiveExplorer()/ActiveInspector() API. When the mode changed,
        /// the ribbon buttons of explorers and inspectors are invalidated.
        /// </summary>
        private void ScheduleDeferredRibbonModeCheck() {
            // Many label callbacks can land here during one render pass; the early return keeps
            // them to a single timer.
            if (_deferredCheckPending) return;
            _deferredCheckPending = true;
            // A Windows Forms timer raises Tick on the thread that created it, through its message
            // loop. The height read and the invalidations therefore run on the UI thread that
            // issued the ribbon callback, not on a pool thread.
            var timer = new System.Windows.Forms.Timer();
            // The 300 ms delay lets the burst of callbacks from one render finish before the
            // height is read again.
            timer.Interval = 300;
            timer.Tick += (s, e) => {
                // The timer fires once: it stops and disposes itself on the first tick, and only
                // the lambda holds a reference to it.
                timer.Stop();
                timer.Dispose();
                // Cleared before the work rather than after it, so an exception in the recheck
                // cannot leave the flag stuck and block future rechecks.
                _deferredCheckPending = false;
                try {
                    int height = GetCurrentRibbonHeight();
                    // A height of -1 means neither an explorer nor an inspector could be measured,
                    // so the cache is left untouched. An equal height means nothing changed.
                    if (height < 0 || height == _lastRibbonHeight) return;
                    // The height is stored even when the mode stays the same. For example, with
                    // 180 cached, a reading of 170 becomes the new height and nothing is
                    // invalidated, because both are classic; a later reading of 140 flips the mode
                    // to simplified.
                    _lastRibbonHeight = height;
                    bool newSimplified = height < SIMPLIFIED_RIBBON_THRESHOLD;
                    // Returning here avoids invalidating every explorer and inspector when only
                    // the size changed within one mode.
                    if (newSimplified == _isSimplifiedRibbon) return;
                    // The cache is updated before invalidating, so the label callbacks that Office
                    // triggers next see the new mode if they fail and fall back to it.
                    _isSimplifiedRibbon = newSimplified;
                    // Invalidate both explorers and inspectors so that icon-only buttons
                    // (simplified ribbon) show or hide their labels correctly.
                    ThisAddIn.InvalidateExplorerRibbonButtons();
                    ThisAddIn.InvalidateInspectorRibbonButtons();
                } catch (System.Exception ex) {
                    log.Debug("[DeferredRibbonModeCheck] " + ex.Message);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Get the current ribbon height from the active Explorer or Inspector.
        /// Works from any callback context, as it doesn't need an IRibbonControl.
        /// </summary>
        private int GetCurrentRibbonHeight() {
            // Tries the active explorer first and falls back to the active inspector. Each attempt
            // has its own empty catch, so a failure on the explorer side still lets the inspector
            // be measured.
            try {
                Microsoft.Office.Interop.Outlook.Explorer explorer =
                    Globals.ThisAddIn.Application.ActiveExplorer();
                if (explorer != null) {
                    return explorer.CommandBars["Ribbon"].Height;
                }
            } catch { }
            try {
                Microsoft.Office.Interop.Outlook.Inspector inspector =
                    Globals.ThisAddIn.Application.ActiveInspector();
                if (inspector != null) {
                    return inspector.CommandBars["Ribbon"].Height;
                }
            } catch { }
            // -1 signals that no window could be measured; the deferred check treats any negative
            // value as unknown.
            return -1;
        }

        /// <summary>
        /// Event fired when the Ribbon is loaded.
        /// Initialize ribbon mode tracking here.
        /// </summary>
        public void Ribbon_Load(Microsoft.Office.Core.IRibbonUI ribbonUI) {
            // Office hands over IRibbonUI only through this onLoad callback. Storing it here is
            // what later lets InvalidateControls ask for fresh callback rounds.
            this.ribbonUI = ribbonUI;
            InitRibbonModeTracking();
        }

        /// <summary>
        /// Invalidates the controls of a group and tells whether the group is visible.
        /// </summary>
        public bool RibbonGroupALE_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // Before initialization every group is hidden and none of its controls are
            // invalidated.
            if (!ThisAddIn.initDone) return false;

            log.DebugFormat("[RibbonGroupALE_IsVisible] Ask to invalidate ribbon main object:[{0}]", control.Id);

            // Office asks for each group's visibility while rendering it. This callback therefore
            // also invalidates the group's child controls, so that their label, image, visible and
            // enabled callbacks run again with current state.
            switch (control.Id) {
                case "ALEGroupTabMail":
                    // Controls ending in _menu have numbered children, which are refreshed
                    // separately by prefix.
                    InvalidateControls("ALEGroupTabMailBox1", "ALEGroupTabMailBox2", "ALEBtnTabWebCallBig", "ALEBtnTabMailConnect", "ALEBtnTabWebCall", "ALEBtnTabMailCall", "ALEBtnTabMailCall_menu");
                    // InvalidateMenuButtons covers suffixes 1 to 5, from "ALEMenuTabMailCall_btn1"
                    // through "ALEMenuTabMailCall_btn5".
                    InvalidateMenuButtons("ALEMenuTabMailCall_btn");
                    InvalidateControls("ALEBtnTabMailVideoCall", "ALEBtnTabMailVideoCall_menu");
                    InvalidateMenuButtons("ALEMenuTabMailVideoCall_btn");
                    InvalidateControls("ALEBtnTabMailIM", "ALEBtnTabMailBubble", "ALEBtnTabMailSharing_menu", "ALEMenuTabMailSharingOnly", "ALEMenuTabMailSharingWithAudio", "ALEBtnTabMailHangUp");
                    // The mail explorer group is hidden only for NotAllowed and stays visible in
                    // every other status, connected or not.
                    return ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.NotAllowed;

                case "ALEGroupTabContacts":
                    InvalidateControls("ALEGroupTabContactsBox1", "ALEGroupTabContactsBox2", "ALEBtnTabContactsCallBig", "ALEBtnTabContactsConnect", "ALEBtnTabContactsWebCall", "ALEBtnTabContactsCall", "ALEBtnTabContactsCall_menu");
                    InvalidateMenuButtons("ALEMenuTabContactsCall_btn");
                    InvalidateControls("ALEBtnTabContactsVideoCall", "ALEBtnTabContactsVideoCall_menu");
                    InvalidateMenuButtons("ALEMenuTabContactsVideoCall_btn");
                    // The contacts group repeats the mail group's pattern with its own control ids
                    // and the same NotAllowed rule.
                    InvalidateControls("ALEBtnTabContactsIM", "ALEBtnTabContactsSharing_menu", "ALEMenuTabContactsSharingOnly", "ALEMenuTabContactsSharingWithAudio", "ALEBtnTabContactsHangUp", "ALEBtnTabContactsBubble");
                    return ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.NotAllowed;

                case "ALEGroupTabCalendar":
                    InvalidateControls("ALEBtnTabCalendarConnect");
                    if (ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.NotAllowed) return false;
                    // The calendar group adds a second condition: it is visible only when the
                    // explorer's "Connect" button is itself visible.
                    return ExplorerButtonIsVisible("Connect");

                case "ALEGroupTabAppointment":
                    // The appointment, set-appointment and recurring-appointment groups each
                    // refresh their few buttons and are hidden only for NotAllowed.
                    InvalidateControls("ALEBtnTabAppointmentConnect", "ALEBtnTabAppointmentInsertBubble", "ALEBtnTabAppointmentJoinBubble");
                    return ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.NotAllowed;

                case "ALEGroupTabSetAppointment":
                    InvalidateControls("ALEBtnTabSetAppointmentBubble");
                    return ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.NotAllowed;

                case "ALEGroupTabSetRecurringAppointment":
                    InvalidateControls("ALEBtnTabSetRecurringAppointmentBubble");
                    return ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.NotAllowed;

                case "ALEGroupTabReadMessage":
                    InvalidateControls("ALEGroupTabReadMessageBox1", "ALEGroupTabReadMessageBox2", "ALEBtnTabReadMessageWebCallBig", "ALEBtnTabReadMessageConnect", "ALEBtnTabReadMessageWebCall", "ALEBtnTabReadMessageCall", "ALEBtnTabReadMessageCall_menu");
                    // The numbered call-menu entries are refreshed only when the open item has a
                    // phone list. Without one, their label and image callbacks would return an
                    // empty text and no image anyway.
                    if (ThisAddIn.inspectorPhonesAndUserContext.PhonesList != null) InvalidateMenuButtons("ALEBtnTabReadMessageCall_btn");
                    InvalidateControls("ALEBtnTabReadMessageVideoCall", "ALEBtnTabReadMessageVideoCall_menu");
                    if (ThisAddIn.inspectorPhonesAndUserContext.PhonesList != null) InvalidateMenuButtons("ALEBtnTabReadMessageVideoCall_btn");
                    InvalidateControls("ALEBtnTabReadMessageIM", "ALEBtnTabReadMessageBubble", "ALEBtnTabReadMessageSharing_menu", "ALEMenuTabReadMessageSharingOnly", "ALEMenuTabReadMessageSharingWithAudio", "ALEBtnTabReadMessageHangUp");
                    // The read-message group needs a session in progress. It is hidden for the
                    // enum's default value, NotStarted and NotAllowed, and shown for any other
                    // status.
                    if (ThisAddIn.connectionStatus == default(ThisAddIn.ConnectionStatus)
                        || ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.NotStarted
                        || ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.NotAllowed) return false;
                    return true;

                case "ALEGroupTabNewMailMessage":
                    InvalidateControls("ALEGroupTabNewMailMessageBox1", "ALEGroupTabNewMailMessageBox2", "ALEBtnTabNewMailMessageWebCallBig", "ALEBtnTabNewMailMessageWebCall", "ALEBtnTabNewMailMessageCall", "ALEBtnTabNewMailMessageVideoCall", "ALEBtnTabNewMailMessageIM", "ALEBtnTabNewMailMessageBubble", "ALEBtnTabNewMailSharing_menu", "ALEMenuTabNewMailSharingOnly", "ALEMenuTabNewMailSharingWithAudio", "ALEBtnTabNewMailMessageHangUp");
                    // The compose group is hidden for NotAllowed. Otherwise it is visible only
                    // while Globals.ThisAddIn.ConnectButtonVisible() returns false.
                    if (ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.NotAllowed) return false;
                    return !Globals.ThisAddIn.ConnectButtonVisible();

                case "ALEGroupTabContact":
                    InvalidateControls("ALEGroupTabContactBox1", "ALEGroupTabContactBox2", "ALEBtnTabContactWebCallBig", "ALEBtnTabContactWebCall", "ALEBtnTabContactCall", "ALEBtnTabContactCall_menu");
                    // The contact inspector follows the read-message rule of refreshing numbered
                    // entries only when the inspector phone list exists.
                    if (ThisAddIn.inspectorPhonesAndUserContext.PhonesList != null) InvalidateMenuButtons("ALEBtnTabContactCall_btn");
                    InvalidateControls("ALEBtnTabContactVideoCall", "ALEBtnTabContactVideoCall_menu");
                    if (ThisAddIn.inspectorPhonesAndUserContext.PhonesList != null) InvalidateMenuButtons("ALEBtnTabContactVideoCall_btn");
                    InvalidateControls("ALEBtnTabContactIM", "ALEBtnTabContactSharing_menu", "ALEMenuTabContactSharingOnly", "ALEMenuTabContactSharingWithAudio", "ALEBtnTabContactHangUp");
                    // The contact group ends with the same two rules as the compose group.
                    if (ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.NotAllowed) return false;
                    return !Globals.ThisAddIn.ConnectButtonVisible();

                default:
                    // Unknown group ids are logged and hidden.
                    log.DebugFormat("[RibbonGroupALE_IsVisible] Ask to invalidate UNKNOWN ribbon main object:[{0}]", control.Id);
                    return false;
            }
        }

        /// <summary>
        /// Requires ribbonUI from Ribbon_Load. Each id makes Office rerun that control's callbacks
        /// the next time it draws the control.
        /// </summary>
        private void InvalidateControls(params string[] controlIds) {
            foreach (string controlId in controlIds) {
                ribbonUI.InvalidateControl(controlId);
            }
        }

        private void InvalidateMenuButtons(string controlIdPrefix) {
            // Fixed at five entries: the prefix "X_btn" yields "X_btn1" to "X_btn5", matching the
            // single trailing digit that GetPhoneNumber and GetLabelForMenuCall parse back out of
            // the id.
            for (int i = 1; i <= 5; i++) {
                ribbonUI.InvalidateControl(controlIdPrefix + i);
            }
        }

        #region Labels
        public string RibbonGrp_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            // Every group shares one title key, whatever its tab.
            return GetLabel("LblGrpALE");
        }

        public string RibbonBtnConnect_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            // The Connect label comes from the add-in itself rather than from the labels store.
            // RibbonBtnConnect_OnAction invalidates this control so the text is read again after a
            // successful action.
            return Globals.ThisAddIn.ConnectButtonLabel();
        }

        public string RibbonBtnWebCall_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblWebCall");
        }

        public string RibbonBtnCallMenu_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblCall");
        }

        public string RibbonBtnCall_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            // Same text as the call menu label, with three trailing spaces appended.
            return GetLabel("LblCall") + "   ";
        }

        public string RibbonBtnVideoCall_GetLabel_or_Empty(Microsoft.Office.Core.IRibbonControl control) {
            // Returns the text only when IsSimplifiedRibbon reports the simplified ribbon; in the
            // classic ribbon it is empty. For example, a ribbon 120 high shows the "LblVideoCall"
            // text and one 180 high gets an empty string. Each call also queues a deferred mode
            // recheck.
            if (!IsSimplifiedRibbon(control)) return string.Empty;
            return RibbonBtnVideoCall_GetLabel(control);
        }

        public string RibbonBtnVideoCall_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblVideoCall");
        }

        public string RibbonBtnHangUp_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblHangUp");
        }

        public string RibbonBtnIM_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblIM");
        }

        public string RibbonBtnIM_GetLabel_or_Empty(Microsoft.Office.Core.IRibbonControl control) {
            // Same rule as the video call label: text only when this window's ribbon measures
            // below the threshold.
            if (!IsSimplifiedRibbon(control)) return string.Empty;
            return RibbonBtnIM_GetLabel(control);
        }

        public string RibbonBtnMenuSharing_GetLabel_or_Empty(Microsoft.Office.Core.IRibbonControl control) {
            // Same threshold rule for the sharing menu label, which also queues the deferred
            // recheck.
            if (!IsSimplifiedRibbon(control)) return string.Empty;
            return RibbonBtnMenuSharing_GetLabel(control);
        }

        public string RibbonBtnMenuSharing_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblSharing");
        }

        public string RibbonBtnMenuSharingOnly_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblSharingOnly");
        }

        public string RibbonBtnMenuSharingWithAudio_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblSharingWithAudio");
        }

        public string RibbonBtnBubble_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblCreateBubble");
        }

        public string RibbonBtnInsertBubble_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblInsertBubble");
        }

        public string RibbonBtnJoinBubble_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblJoinRainbowBubble");
        }
        #endregion

        #region Supertips
        public string RibbonBtnConnect_GetSupertip(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblConnect_supertip");
        }

        public string RibbonBtnWebCall_GetSupertip(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblWebCall_supertip");
        }

        public string RibbonBtnCall_GetSupertip(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblCall_supertip");
        }

        public string RibbonBtnVideoCall_GetSupertip(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblVideoCall_supertip");
        }

        public string RibbonBtnHangUp_GetSupertip(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblHangUp_supertip");
        }

        public string RibbonBtnIM_GetSupertip(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblIM_supertip");
        }

        public string RibbonBtnMenuSharing_GetSupertip(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblSharing_supertip");
        }

        public string RibbonBtnBubble_GetSupertip(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblCreateBubble_supertip");
        }

        public string RibbonBtnInsertBubble_GetSupertip(Microsoft.Office.Core.IRibbonControl control) {
            // When the insert button is disabled, the supertip lists the reasons instead of the
            // usual help text. It reuses the exact checks behind RibbonBtnInsertBubble_IsEnabled,
            // so the tooltip always matches the button state.
            string explanation = "";
            if (!IsInsertBubbleButtonEnabled(control, ref explanation)) return explanation;
            return GetLabel("LblInsertBubble_supertip");
        }

        public string RibbonBtnJoinBubble_GetSupertip(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("LblJoinRainbowBubble_supertip");
        }
        #endregion

        #region Button Connect
        public System.Drawing.Bitmap RibbonBtnConnect_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            // Connect uses a full-size image, unlike the 20-pixel variants used for the call
            // buttons.
            return OutlookExtensions.Properties.Resources.imgConnect;
        }

        public bool RibbonBtnConnect_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // Connect follows the active explorer's wrapper even when it appears on an inspector
            // ribbon, since both callbacks go through ExplorerButtonIsVisible and
            // ExplorerButtonIsEnabled.
            return ExplorerButtonIsVisible("Connect");
        }

        public bool RibbonBtnConnect_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return ExplorerButtonIsEnabled("Connect");
        }

        public void RibbonBtnConnect_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            log.Debug("RibbonBtnConnect_OnAction");
            // Connect has no target, so both string arguments are empty. The button is invalidated
            // only when PerformAction returns true; that reloads its label through
            // RibbonBtnConnect_GetLabel.
            if (ThisAddIn.Action.PerformAction(ToolboxAction.Type.Connect, "", "")) {
                RibbonUI.InvalidateControl(control.Id);
            }
        }
        #endregion

        #region Call helpers
        private void AskToPerformCall(ToolboxAction.Type type, string id, List<ThisAddIn.Phone> phoneList) {
            // The id only supplies its last character as a 1-based position in phoneList. For
            // example, "ALEMenuTabMailCall_btn3" picks phoneList[2], while the single call buttons
            // pass "1" to pick the first entry. A null number ends the request with no action.
            string phoneNumber = GetPhoneNumber(id, phoneList);
            if (phoneNumber == null) return;

            // The number is passed through ToolboxUtil.LogPhoneNumber before it is written to the
            // log.
            log.DebugFormat("[AskToPerformCall] phone number = [{0}]", ToolboxUtil.LogPhoneNumber(phoneNumber));

            // Entries of type ByName carry an email address rather than a dialable number, so they
            // are routed to an email-based action. Every other device type dials the number with
            // the requested action type.
            if (GetPhoneNumberType(id, phoneList) == ThisAddIn.DeviceType.ByName) {
                string emailAddress = GetEmailAddress(id, phoneList);
                // In the ByName branch, a plain call with a non-empty address becomes
                // MakeCallByEmail. Every other case becomes MakeVideoCallByEmail, including a
                // plain call whose address is empty.
                if (type == ToolboxAction.Type.MakeCall && !emailAddress.Equals(""))
                    ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeCallByEmail, emailAddress, "");
                else
                    ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeVideoCallByEmail, emailAddress, "");
                return;
            }

            ThisAddIn.Action.PerformAction(type, phoneNumber, "");
        }

        private void AskToPerformVideoCall(string smtpAddress) {
            log.DebugFormat("[AskToPerformVideoCall] smtp address = [{0}]", ToolboxUtil.LogEmail(smtpAddress));
            // Video calls go by SMTP address, never by phone number. The address is passed through
            // ToolboxUtil.LogEmail before being logged.
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeVideoCallByEmail, smtpAddress, "");
        }

        private void AskToStartIm(string smtpAddress) {
            log.DebugFormat("[AskToStartIm] smtp address = [{0}]", ToolboxUtil.LogEmail(smtpAddress));
            // Same pattern as AskToPerformVideoCall, with a StartIm action.
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.StartIm, smtpAddress, "");
        }

        private ThisAddIn.DeviceType GetPhoneNumberType(string id, List<ThisAddIn.Phone> list) {
            // Only the final character is parsed, so the id must end in a digit from 1 to 9;
            // "..._btn1" maps to index 0. A trailing non-digit makes int.Parse throw, and a digit
            // beyond the list size makes the indexer throw.
            int phoneIndex = int.Parse(id.Substring(id.Length - 1, 1)) - 1;
            return list[phoneIndex].type;
        }

        private string GetPhoneNumberString(string id, List<ThisAddIn.Phone> list) {
            string ret;

            // Turns the entry's device type into a display word. The translated label is
            // preferred; when it is empty, including before initialization, a fixed English word
            // is used instead.
            switch (GetPhoneNumberType(id, list)) {
                case ThisAddIn.DeviceType.BusinessPhone:
                    ret = GetLabel("LblBusinessPhone");
                    if (string.IsNullOrEmpty(ret)) ret = "Business";
                    break;

                case ThisAddIn.DeviceType.HomePhone:
                    ret = GetLabel("LblHomePhone");
                    if (string.IsNullOrEmpty(ret)) ret = "Home";
                    break;

                case ThisAddIn.DeviceType.MobilePhone:
                    ret = GetLabel("LblMobilePhone");
                    if (string.IsNullOrEmpty(ret)) ret = "Mobile";
                    break;

                case ThisAddIn.DeviceType.OtherPhone:
                    ret = GetLabel("LblOtherPhone");
                    if (string.IsNullOrEmpty(ret)) ret = "Other";
                    break;

                case ThisAddIn.DeviceType.InternalPhone:
                    ret = GetLabel("LblInternalPhone");
                    if (string.IsNullOrEmpty(ret)) ret = "Internal";
                    break;

                // ByName and any unlisted type give an empty word, which GetLabelForMenuCall
                // treats as a request to show the bare Number.
                case ThisAddIn.DeviceType.ByName:
                default:
                    ret = "";
                    break;
            }

            return ret;
        }

        private string GetPhoneNumber(string id, List<ThisAddIn.Phone> list) {
            // Same one-digit, 1-based parsing as GetPhoneNumberType, with no range check.
            int phoneIndex = int.Parse(id.Substring(id.Length - 1, 1)) - 1;
            return list[phoneIndex].Number;
        }

        private string GetEmailAddress(string id, List<ThisAddIn.Phone> list) {
            int phoneIndex = int.Parse(id.Substring(id.Length - 1, 1)) - 1;
            // Returns an empty string for any entry that is not ByName.
            if (list[phoneIndex].type != ThisAddIn.DeviceType.ByName) return "";
            return list[phoneIndex].EmailAddress;
        }

        private string GetLabelForMenuCall(string controlID, List<ThisAddIn.Phone> list) {
            // Unlike the action helpers, this one handles a missing list and an id beyond the
            // list. For example, a list of two entries with an id ending in 3 gives "" instead of
            // throwing.
            if (list == null) return "";

            // Kept 1-based here so it can be compared with Count directly; the list is then
            // indexed with phoneIndex - 1.
            int phoneIndex = int.Parse(controlID.Substring(controlID.Length - 1, 1));
            if (list.Count < phoneIndex) return "";

            string phoneType = GetPhoneNumberString(controlID, list);
            // With a type word the label reads like "Mobile (<number>)". ByName entries have no
            // type word, so their label is just the entry's Number.
            if (string.IsNullOrEmpty(phoneType)) return list[phoneIndex - 1].Number;
            return phoneType + " (" + list[phoneIndex - 1].Number + ")";
        }

        private System.Drawing.Bitmap GetImageForMenuCall(string controlID, List<ThisAddIn.Phone> list) {
            log.Debug("GetImageForMenuCall - IN");

            // Same guards as GetLabelForMenuCall, but returning null rather than "", so the menu
            // entry shows no image.
            if (list == null) return null;

            int phoneIndex = int.Parse(controlID.Substring(controlID.Length - 1, 1));
            if (list.Count < phoneIndex) return null;

            // BusinessPhone and InternalPhone share the generic call icon, and ByName entries get
            // the headset icon that the web call buttons use.
            switch (list[phoneIndex - 1].type) {
                case ThisAddIn.DeviceType.BusinessPhone:
                    return OutlookExtensions.Properties.Resources.imgCall20;
                case ThisAddIn.DeviceType.HomePhone:
                    return OutlookExtensions.Properties.Resources.imgPhoneHome20;
                case ThisAddIn.DeviceType.MobilePhone:
                    return OutlookExtensions.Properties.Resources.imgPhoneMobile20;
                case ThisAddIn.DeviceType.OtherPhone:
                    return OutlookExtensions.Properties.Resources.imgPhoneOther20;
                case ThisAddIn.DeviceType.InternalPhone:
                    return OutlookExtensions.Properties.Resources.imgCall20;
                case ThisAddIn.DeviceType.ByName:
                    return OutlookExtensions.Properties.Resources.imgHeadset20;
                default:
                    return null;
            }
        }
        #endregion

        #region Images
        public System.Drawing.Bitmap RibbonBtnWebCall_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            // The small and big web call buttons use two sizes of the headset image.
            return OutlookExtensions.Properties.Resources.imgHeadset20;
        }

        public System.Drawing.Bitmap RibbonBtnWebCallBig_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            return OutlookExtensions.Properties.Resources.imgHeadset;
        }

        public System.Drawing.Bitmap RibbonBtnCall_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            return OutlookExtensions.Properties.Resources.imgCall20;
        }

        public System.Drawing.Bitmap RibbonBtnVideoCall_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            return OutlookExtensions.Properties.Resources.imgVideoCall20;
        }

        public System.Drawing.Bitmap RibbonBtnIM_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            return OutlookExtensions.Properties.Resources.imgIM20;
        }

        public System.Drawing.Bitmap RibbonBtnMenuSharing_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            return OutlookExtensions.Properties.Resources.imgSharing20;
        }

        public System.Drawing.Bitmap RibbonBtnMenuSharingOnly_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            return OutlookExtensions.Properties.Resources.imgSharing20;
        }

        public System.Drawing.Bitmap RibbonBtnMenuSharingWithAudio_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            // Sharing with audio uses the headset icon rather than the sharing icon.
            return OutlookExtensions.Properties.Resources.imgHeadset20;
        }
        #endregion

        /// <summary>
        /// This event is triggered when an item is selected in the context menu ("show only selected item").
        /// </summary>
        public bool ContextMenuRibbonButtonStatusManagement(Microsoft.Office.Core.IRibbonControl control) {
            log.Debug("[ContextMenuRibbonButtonStatusManagement]");

            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) {
                log.Debug("[ContextMenuRibbonButtonStatusManagement] - init NOT done");
                return false;
            }
            log.Debug("[ContextMenuRibbonButtonStatusManagement] - init done");

            // This visibility callback is used to run ManageItemContextMenuDisplay for the active
            // explorer each time the context menu is built. It returns false on every path, so its
            // own control never shows.
            Explorer explorer = null;
            try {
                explorer = Globals.ThisAddIn.Application.ActiveExplorer();
                ThisAddIn.ManageItemContextMenuDisplay(explorer);
            } catch (System.Exception ex) {
                log.ErrorFormat("[ContextMenuRibbonButtonStatusManagement] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            finally {
                // The explorer reference is released even when ManageItemContextMenuDisplay
                // throws.
                ComExtensions.ReleaseComObject<Explorer>(explorer);
            }
            return false;
        }

        /// <summary>
        /// This event is triggered when an item is selected in the context menu ("show only selected item").
        /// </summary>
        public bool ContextMenuRibbonBtnWebCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;
            else return ThisAddIn.buttonsStatus.contextMenuExplorerButtons["VideoCall"].isVisible;
        }

        /// <summary>
        /// The context-menu buttons read the static contextMenuExplorerButtons table rather than a
        /// window's wrapper. They need initDone but no Connected status.
        /// </summary>
        public bool ContextMenuRibbonBtnCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;
            else return ThisAddIn.buttonsStatus.contextMenuExplorerButtons["Call"].isVisible;
        }

        public bool ContextMenuRibbonBtnVideoCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;
            else return ThisAddIn.buttonsStatus.contextMenuExplorerButtons["VideoCall"].isVisible;
        }

        /// <summary>
        /// IM also requires the user's IM right in userStatus.Im.
        /// </summary>
        public bool ContextMenuRibbonBtnIM_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;
            else return (ThisAddIn.userStatus.Im && ThisAddIn.buttonsStatus.contextMenuExplorerButtons["Im"].isVisible);
        }

        /// <summary>
        /// The sharing menu reads the "Sharing" entry. Its two sub-entries below are always
        /// visible, so the parent menu alone decides whether they can be reached.
        /// </summary>
        public bool ContextMenuRibbonMenuSharing_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;
            else return ThisAddIn.buttonsStatus.contextMenuExplorerButtons["Sharing"].isVisible;
        }

        public bool ContextMenuRibbonBtnMenuSharingOnly_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return true;
        }

        public bool ContextMenuRibbonBtnMenuSharingWithAudio_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return true;
        }

        /// <summary>
        /// This event is triggered when an contact card item is selected in the context menu
        /// </summary>
        /// <param name="control"></param>
        public string RibbonBtnContactMenuCardButtonStatusManagement_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            // Returns the fixed text "ContactMenuCard_Label" without any translation lookup.
            return "ContactMenuCard_Label";
        }

        /// <summary>
        /// This event is triggered when an contact card item is selected in the context menu
        /// </summary>
        /// <param name="control"></param>
        public bool ContactMenuCardButtonStatusManagement(Microsoft.Office.Core.IRibbonControl control) {
            log.Debug("[ContactMenuCardButtonStatusManagement]");

            // The contact-card table is reset to defaults before any check, even when the method
            // then returns early. An earlier card's buttons therefore never carry over.
            ThisAddIn.buttonsStatus.contextMenuContactCardButtons = ButtonsGlobalStatus.CreateDefaultButtonsStatus("contextMenuContactCardButtons");

            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;
            // Contact-card buttons need a Connected status as well as initialization.
            if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected) return false;

            // Only an IMsoContactCard context is analysed. Any other context is logged through its
            // ToString text and leaves the freshly reset defaults in place.
            if (control.Context is Microsoft.Office.Core.IMsoContactCard) {
                log.Debug("[ContactMenuCardButtonStatusManagement] - Analysing IMsoContactCard ...");
                // The resolved phones and SMTP address are stored in the static contact-card
                // context, which the contact-card label, image and click callbacks read later.
                ThisAddIn.contextMenuContactCardPhonesAndUserContext = ToolboxOutlook.GetPhonesAndUserContextFromContactCard(control.Context as Microsoft.Office.Core.IMsoContactCard);
            }
            else {
                log.DebugFormat("[ContactMenuCardButtonStatusManagement] - Unknown type ! [{0}]", ((dynamic)control.Context).ToString());
                return false;
            }

            // "CC" is passed to UpdateRibbonCallButtonsStatus together with the table to fill and
            // the context just resolved.
            ThisAddIn.UpdateRibbonCallButtonsStatus(ThisAddIn.buttonsStatus.contextMenuContactCardButtons, ThisAddIn.contextMenuContactCardPhonesAndUserContext, "CC");
            log.Debug("[ContactMenuCardButtonStatusManagement] Look up of phones and user context on context menu for CONTACT CARD is done");

            // Returns false on every path, so the control bound to this callback stays hidden;
            // running it only prepares state for the other contact-card buttons.
            return false;
        }

        /// <summary>
        /// This event is triggered when an item contact card is selected in the context menu ("show only selected item").
        /// </summary>
        public bool ContextMenuContactCardWebCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;
            // Every contact-card visibility and enabled callback repeats the initialization and
            // Connected checks before reading the table.
            if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected) return false;

            // The web call button reads the table's "VideoCall" entry.
            return ThisAddIn.buttonsStatus.contextMenuContactCardButtons["VideoCall"].isVisible;
        }

        public bool ContextMenuContactCardCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;
            if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected) return false;

            log.Debug("ContextMenuContactCardCall_IsVisible");
            return ThisAddIn.buttonsStatus.contextMenuContactCardButtons["Call"].isVisible;
        }

        public bool ContextMenuContactCardVideoCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;
            if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected) return false;

            log.Debug("ContextMenuContactCardVideoCall_IsVisible");
            return ThisAddIn.buttonsStatus.contextMenuContactCardButtons["VideoCall"].isVisible;
        }

        public bool ContextMenuContactCardIM_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;
            if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected) return false;

            // IM also requires userStatus.Im, just as in the explorer context menu.
            return (ThisAddIn.userStatus.Im && ThisAddIn.buttonsStatus.contextMenuContactCardButtons["Im"].isVisible);
        }

        public bool ContextMenuContactCardSharing_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;
            if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected) return false;

            return ThisAddIn.buttonsStatus.contextMenuContactCardButtons["Sharing"].isVisible;
        }

        public bool ContextMenuContactCardSharingOnly_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return true;
        }

        public bool ContextMenuContactCardSharingWithAudio_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return true;
        }

        #region Buttons CALL (for contact card)
        public bool ContextMenuContactCardWebCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are enabled only if initialization is done
            if (!ThisAddIn.initDone) return false;
            if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected) return false;

            // Enabled state mirrors the visibility callbacks: web call and video call both read
            // "VideoCall".
            return ThisAddIn.buttonsStatus.contextMenuContactCardButtons["VideoCall"].isEnabled;
        }

        public bool ContextMenuContactCardCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are enabled only if initialization is done
            if (!ThisAddIn.initDone) return false;
            if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected) return false;

            return ThisAddIn.buttonsStatus.contextMenuContactCardButtons["Call"].isEnabled;
        }

        public bool ContextMenuContactCardVideoCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are enabled only if initialization is done
            if (!ThisAddIn.initDone) return false;
            if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected) return false;

            return ThisAddIn.buttonsStatus.contextMenuContactCardButtons["VideoCall"].isEnabled;
        }

        public bool ContextMenuContactCardIM_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are enabled only if initialization is done
            if (!ThisAddIn.initDone) return false;
            if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected) return false;
            log.Debug("ContextMenuContactCardIM_IsEnabled");

            // IM enabled combines the user's IM right with the table flag.
            return (ThisAddIn.userStatus.Im && ThisAddIn.buttonsStatus.contextMenuContactCardButtons["Im"].isEnabled);
        }

        public bool ContextMenuContactCardSharing_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are enabled only if initialization is done
            if (!ThisAddIn.initDone) return false;
            if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected) return false;

            return ThisAddIn.buttonsStatus.contextMenuContactCardButtons["Sharing"].isEnabled;
        }

        #endregion

        #region Buttons CALL MENU (for contact card)
        public bool ContextMenuContactCardMenuCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;
            if (ThisAddIn.connectionStatus != ThisAddIn.ConnectionStatus.Connected) return false;

            // The call menu reads its own "CallMenu" entry, separate from the single "Call"
            // button.
            return ThisAddIn.buttonsStatus.contextMenuContactCardButtons["CallMenu"].isVisible;
        }

        public bool ContextMenuContactCardMenuVideoCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }

        public string ContextMenuContactCardCall_GetLabel_btn(Microsoft.Office.Core.IRibbonControl control) {
            // Labels come from the card's phone list in the same order as the numbered ids, so
            // "_btn2" shows the second phone.
            return GetLabelForMenuCall(control.Id, ThisAddIn.contextMenuContactCardPhonesAndUserContext.PhonesList);
        }

        public string ContextMenuContactCardVideoCall_GetLabel_btn(Microsoft.Office.Core.IRibbonControl control) {
            // Removing "Video" maps a video menu id to its call-menu twin, so that both resolve
            // the same phone entry. For example, "...VideoCall_btn2" becomes "...Call_btn2" and
            // still ends in the digit 2.
            string menuCallControlID = control.Id.Replace("Video", "");

            return GetLabelForMenuCall(menuCallControlID, ThisAddIn.contextMenuContactCardPhonesAndUserContext.PhonesList);
        }

        public System.Drawing.Bitmap ContextMenuContactCardCall_GetImage_btn(Microsoft.Office.Core.IRibbonControl control) {
            return GetImageForMenuCall(control.Id, ThisAddIn.contextMenuContactCardPhonesAndUserContext.PhonesList);
        }

        public System.Drawing.Bitmap ContextMenuContactCardVideoCall_GetImage_btn(Microsoft.Office.Core.IRibbonControl control) {
            string menuCallControlID = control.Id.Replace("Video", "");

            return GetImageForMenuCall(menuCallControlID, ThisAddIn.contextMenuContactCardPhonesAndUserContext.PhonesList);
        }

        public bool ContextMenuContactCardCall_IsVisible_btn(Microsoft.Office.Core.IRibbonControl control) {
            // Each numbered entry looks itself up in the contact-card table by its own control id,
            // so the table must hold keys that match the XML ids.
            return ThisAddIn.buttonsStatus.contextMenuContactCardButtons[control.Id].isVisible;
        }

        public bool ContextMenuContactCardVideoCall_IsVisible_btn(Microsoft.Office.Core.IRibbonControl control) {
            //For contact card, the menu has not been initiazed so visible is false (video phone is not initialized)
            //So on contact card, the menu for video call is always hidden
            return false;
        }
        #endregion

        #region Button actions (for contact card)
        public void ContextMenuContactCardBtnWebCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The web call goes by the card's SMTP address with MakeCallByEmail, not by a phone
            // number.
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeCallByEmail, ThisAddIn.contextMenuContactCardPhonesAndUserContext.SmtpAddress, "");
        }

        public void ContextMenuContactCardBtnCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The single call button dials the first phone of the card's list, with "1" mapping to
            // index 0.
            AskToPerformCall(ToolboxAction.Type.MakeCall, "1", ThisAddIn.contextMenuContactCardPhonesAndUserContext.PhonesList);
        }

        public void ContextMenuContactCardBtnVideoCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            AskToPerformVideoCall(ThisAddIn.contextMenuContactCardPhonesAndUserContext.SmtpAddress);
        }

        public void ContextMenuContactCardIM_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            AskToStartIm(ThisAddIn.contextMenuContactCardPhonesAndUserContext.SmtpAddress);
        }

        public void ContextMenuContactCardSharingOnly_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeSharingOnly, ThisAddIn.contextMenuContactCardPhonesAndUserContext.SmtpAddress, "");
        }

        public void ContextMenuContactCardSharingWithAudio_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeSharingWithAudio, ThisAddIn.contextMenuContactCardPhonesAndUserContext.SmtpAddress, "");
        }

        public void ContextMenuContactCardMenuCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The clicked menu entry's id selects the phone by its last digit.
            AskToPerformCall(ToolboxAction.Type.MakeCall, control.Id, ThisAddIn.contextMenuContactCardPhonesAndUserContext.PhonesList);
        }

        public void ContextMenuContactCardMenuVideoCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The video call menu entry ignores which entry was clicked and calls the card's SMTP
            // address.
            AskToPerformVideoCall(ThisAddIn.contextMenuContactCardPhonesAndUserContext.SmtpAddress);
        }
        #endregion

        public void ContextMenuRibbonMenuSharingOnly_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // These explorer context-menu sharing actions read
            // ThisAddIn.contextMenuContactCardPhonesAndUserContext, the same field that
            // ContactMenuCardButtonStatusManagement fills.
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeSharingOnly, ThisAddIn.contextMenuContactCardPhonesAndUserContext.SmtpAddress, "");
        }

        public void ContextMenuRibbonMenuSharingWithAudio_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeSharingWithAudio, ThisAddIn.contextMenuContactCardPhonesAndUserContext.SmtpAddress, "");
        }

        #region Button Context Menu
        public bool ContextMenuRibbonBtnWebCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are enabled only if initialization is done
            if (!ThisAddIn.initDone) return false;
            // The web call button's enabled state reads the "VideoCall" entry of the explorer
            // context-menu table.
            return ThisAddIn.buttonsStatus.contextMenuExplorerButtons["VideoCall"].isEnabled;
        }

        public bool ContextMenuRibbonBtnCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are enabled only if initialization is done
            if (!ThisAddIn.initDone) return false;
            return ThisAddIn.buttonsStatus.contextMenuExplorerButtons["Call"].isEnabled;
        }

        public bool ContextMenuRibbonBtnVideoCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are enabled only if initialization is done
            if (!ThisAddIn.initDone) return false;
            return ThisAddIn.buttonsStatus.contextMenuExplorerButtons["VideoCall"].isEnabled;
        }

        public bool ContextMenuRibbonBtnIM_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are enabled only if initialization is done
            if (!ThisAddIn.initDone) return false;

            return ThisAddIn.buttonsStatus.contextMenuExplorerButtons["Im"].isEnabled;
        }

        public bool ContextMenuRibbonMenuSharing_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are enabled only if initialization is done
            if (!ThisAddIn.initDone) return false;

            return ThisAddIn.buttonsStatus.contextMenuExplorerButtons["Sharing"].isEnabled;
        }

        public bool ContextMenuRibbonMenuCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            //These buttons are visible only if initialization is done
            if (!ThisAddIn.initDone) return false;

            // The explorer context menu also has a separate "CallMenu" entry for the numbered
            // list.
            return ThisAddIn.buttonsStatus.contextMenuExplorerButtons["CallMenu"].isVisible;
        }

        public bool ContextMenuRibbonMenuVideoCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }

        public string ContextMenuRibbonMenuCall_GetLabel_btn(Microsoft.Office.Core.IRibbonControl control) {
            // The explorer context-menu labels and images resolve phones from the contact-card
            // context field as well.
            return GetLabelForMenuCall(control.Id, ThisAddIn.contextMenuContactCardPhonesAndUserContext.PhonesList);
        }

        public string ContextMenuRibbonMenuVideoCall_GetLabel_btn(Microsoft.Office.Core.IRibbonControl control) {
            string menuCallControlID = control.Id.Replace("Video", "");

            return GetLabelForMenuCall(menuCallControlID, ThisAddIn.contextMenuContactCardPhonesAndUserContext.PhonesList);
        }

        public System.Drawing.Bitmap ContextMenuRibbonMenuCall_GetImage_btn(Microsoft.Office.Core.IRibbonControl control) {
            return GetImageForMenuCall(control.Id, ThisAddIn.contextMenuContactCardPhonesAndUserContext.PhonesList);
        }

        public System.Drawing.Bitmap ContextMenuRibbonMenuVideoCall_GetImage_btn(Microsoft.Office.Core.IRibbonControl control) {
            string menuVideoCallControlID = control.Id.Replace("Video", "");

            return GetImageForMenuCall(menuVideoCallControlID, ThisAddIn.contextMenuContactCardPhonesAndUserContext.PhonesList);
        }

        public bool ContextMenuRibbonMenuCall_IsVisible_btn(Microsoft.Office.Core.IRibbonControl control) {
            // Numbered entries key the explorer context-menu table by their own control id.
            return ThisAddIn.buttonsStatus.contextMenuExplorerButtons[control.Id].isVisible;
        }

        public bool ContextMenuRibbonMenuVideoCall_IsVisible_btn(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }
        #endregion
        #region Button Actions
        public void ContextMenuRibbonBtnWebCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The web call uses the SMTP address of the same contact-card context.
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeCallByEmail, ThisAddIn.contextMenuContactCardPhonesAndUserContext.SmtpAddress, "");
        }

        public void ContextMenuRibbonMenuCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The phone is picked by the last digit of the clicked entry's id.
            AskToPerformCall(ToolboxAction.Type.MakeCall, control.Id, ThisAddIn.contextMenuContactCardPhonesAndUserContext.PhonesList);
        }

        public void ContextMenuRibbonBtnCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The single call button always takes the first phone of the list.
            AskToPerformCall(ToolboxAction.Type.MakeCall, "1", ThisAddIn.contextMenuContactCardPhonesAndUserContext.PhonesList);
        }

        public void ContextMenuRibbonMenuVideoCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            AskToPerformVideoCall(ThisAddIn.contextMenuContactCardPhonesAndUserContext.SmtpAddress);
        }

        public void ContextMenuRibbonBtnVideoCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            AskToPerformVideoCall(ThisAddIn.contextMenuContactCardPhonesAndUserContext.SmtpAddress);
        }

        public void ContextMenuRibbonBtnIM_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            AskToStartIm(ThisAddIn.contextMenuContactCardPhonesAndUserContext.SmtpAddress);
        }
        #endregion

        #endregion

        #region Button Explorer
        public bool ExplorerRibbonBtnWebCallBig_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // The big web call button follows the explorer's "VideoCall" flag.
            return ExplorerButtonIsVisible("VideoCall");
        }

        public bool ExplorerRibbonBtnWebCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {

            return false;
        }

        public bool ExplorerRibbonBtnCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return ExplorerButtonIsVisible("Call");
        }

        public bool ExplorerRibbonBtnVideoCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return ExplorerButtonIsVisible("VideoCall");
        }

        public bool ExplorerRibbonBtnIM_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // IM visibility combines the user's IM right with the window's "Im" flag.
            return (ThisAddIn.userStatus.Im && ExplorerButtonIsVisible("Im"));
        }

        public bool ExplorerRibbonMenuSharing_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return ExplorerButtonIsVisible("Sharing");
        }

        public bool RibbonBtnMenuSharingOnly_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return true;
        }

        public bool RibbonBtnMenuSharingWithAudio_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return true;
        }

        //========= Enabled ==========

        public bool ExplorerRibbonBtnWebCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            // Web call enabled mirrors the "VideoCall" flag of the active explorer.
            return ExplorerButtonIsEnabled("VideoCall");
        }

        public bool ExplorerRibbonBtnCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return ExplorerButtonIsEnabled("Call");
        }

        public bool ExplorerRibbonBtnVideoCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return ExplorerButtonIsEnabled("VideoCall");
        }

        public bool ExplorerRibbonBtnIM_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return (ThisAddIn.userStatus.Im && ExplorerButtonIsEnabled("Im"));
        }

        public bool ExplorerRibbonMenuSharing_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return ExplorerButtonIsEnabled("Sharing");
        }

        //============= CALL menu ==========
        public bool ExplorerRibbonMenuCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // The call menu has its own "CallMenu" flag, separate from the single "Call" button.
            return ExplorerButtonIsVisible("CallMenu");
        }

        public bool ExplorerRibbonMenuVideoCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }

        public bool ExplorerRibbonMenuCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return ExplorerButtonIsEnabled("CallMenu");
        }

        public bool ExplorerRibbonMenuVideoCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }

        public string ExplorerRibbonMenuCall_GetLabel_btn(Microsoft.Office.Core.IRibbonControl control) {
            // Labels come from the active explorer's wrapper. With no wrapper the list is null and
            // the label is empty.
            return GetLabelForMenuCall(control.Id, GetExplorerPhonesList());
        }

        public string ExplorerRibbonMenuVideoCall_GetLabel_btn(Microsoft.Office.Core.IRibbonControl control) {
            string menuVideoCallControlID = control.Id.Replace("Video", "");

            return GetLabelForMenuCall(menuVideoCallControlID, GetExplorerPhonesList());
        }

        public System.Drawing.Bitmap ExplorerRibbonMenuCall_GetImage_btn(Microsoft.Office.Core.IRibbonControl control) {
            return GetImageForMenuCall(control.Id, GetExplorerPhonesList());
        }

        public System.Drawing.Bitmap ExplorerRibbonMenuVideoCall_GetImage_btn(Microsoft.Office.Core.IRibbonControl control) {
            string menuVideoCallControlID = control.Id.Replace("Video", "");

            return GetImageForMenuCall(menuVideoCallControlID, GetExplorerPhonesList());
        }

        public bool ExplorerRibbonMenuCall_IsVisible_btn(Microsoft.Office.Core.IRibbonControl control) {
            // Each numbered explorer menu entry looks itself up by control id in the wrapper's
            // explorerButtons table.
            return ExplorerButtonIsVisible(control.Id);
        }

        public bool ExplorerRibbonMenuVideoCall_IsVisible_btn(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }

        public void ExplorerRibbonBtnWebCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The web call goes by the SMTP address of the active explorer's wrapper, which is
            // null when no wrapper exists.
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeCallByEmail, GetExplorerSmtpAddress(), "");
        }


        public void ExplorerRibbonMenuCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The phone is picked by the last digit of the clicked menu entry's id.
            AskToPerformCall(ToolboxAction.Type.MakeCall, control.Id, GetExplorerPhonesList());
        }

        public void ExplorerRibbonBtnCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The single call button takes the first phone of the active explorer's list.
            AskToPerformCall(ToolboxAction.Type.MakeCall, "1", GetExplorerPhonesList());
        }

        public void ExplorerRibbonMenuVideoCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            AskToPerformVideoCall(GetExplorerSmtpAddress());
        }

        public void ExplorerRibbonBtnVideoCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            AskToPerformVideoCall(GetExplorerSmtpAddress());
        }

        public void ExplorerRibbonBtnIM_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            AskToStartIm(GetExplorerSmtpAddress());
        }

        public void ExplorerRibbonMenuSharingOnly_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The sharing actions target the active explorer's SMTP address and differ only in the
            // action type.
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeSharingOnly, GetExplorerSmtpAddress(), "");
        }

        public void ExplorerRibbonMenuSharingWithAudio_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeSharingWithAudio, GetExplorerSmtpAddress(), "");
        }

        #endregion
        #region Button Inspector
        public bool RibbonBtnReadMessageWebCallBig_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // Read-message and contact inspectors share the static inspector table, so both big
            // web call buttons follow "VideoCall".
            return InspectorButtonIsVisible("VideoCall");
        }

        public bool RibbonBtnReadMessageWebCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }


        public bool RibbonBtnReadMessageCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsVisible("Call");
        }

        public bool RibbonBtnReadMessageVideoCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsVisible("VideoCall");
        }




        public bool RibbonBtnContactWebCallBig_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsVisible("VideoCall");
        }

        public bool RibbonBtnContactWebCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }

        public bool RibbonBtnContactCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsVisible("Call");
        }

        public bool RibbonBtnContactVideoCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsVisible("VideoCall");
        }





        public bool RibbonBtnInspectorIM_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // IM visibility combines the user's IM right with the shared inspector "Im" flag.
            return (ThisAddIn.userStatus.Im && InspectorButtonIsVisible("Im"));
        }

        public bool RibbonMenuReadMessageSharing_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // The read-message and generic inspector sharing menus read the same "Sharing" flag.
            return InspectorButtonIsVisible("Sharing");
        }

        public bool RibbonBtnReadMessageSharingOnly_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return true;
        }

        public bool RibbonBtnReadMessageSharingWithAudio_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return true;
        }

        //---

        public bool InspectorRibbonMenuSharing_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsVisible("Sharing");
        }

        public bool InspectorRibbonBtnMenuSharingOnly_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return true;
        }

        public bool InspectorRibbonBtnMenuSharingWithAudio_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return true;
        }


        //=== Enabled

        public bool RibbonBtnReadMessageWebCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            // Enabled goes through InspectorButtonIsEnabled, which also needs a Connected status.
            return InspectorButtonIsEnabled("VideoCall");
        }

        public bool RibbonBtnReadMessageCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsEnabled("Call");
        }

        public bool RibbonBtnReadMessageVideoCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsEnabled("VideoCall");
        }




        public bool RibbonBtnContactWebCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsEnabled("VideoCall");
        }

        public bool RibbonBtnContactCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsEnabled("Call");
        }

        public bool RibbonBtnContactVideoCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsEnabled("VideoCall");
        }






        public bool RibbonBtnInspectorIM_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return (ThisAddIn.userStatus.Im && InspectorButtonIsEnabled("Im"));
        }

        public bool RibbonMenuReadMessageSharing_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsEnabled("Sharing");
        }

        public bool InspectorRibbonMenuSharing_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsEnabled("Sharing");
        }
        //============= CALL menu ==========


        public bool RibbonMenuReadMessageCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // Read-message and contact call menus share the inspector "CallMenu" flag.
            return InspectorButtonIsVisible("CallMenu");
        }

        public bool RibbonMenuReadMessageVideoCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }

        public bool RibbonMenuContactCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsVisible("CallMenu");
        }

        public bool RibbonMenuContactVideoCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }




        public bool RibbonMenuReadMessageCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsEnabled("CallMenu");
        }

        public bool RibbonMenuReadMessageVideoCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }

        public bool RibbonMenuContactCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsEnabled("CallMenu");
        }

        public bool RibbonMenuContactVideoCall_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }







        public string RibbonMenuReadMessageCall_GetLabel_btn(Microsoft.Office.Core.IRibbonControl control) {
            // Inspector menus read ThisAddIn.inspectorPhonesAndUserContext, the one static
            // inspector context, rather than a per-window wrapper.
            return GetLabelForMenuCall(control.Id, ThisAddIn.inspectorPhonesAndUserContext.PhonesList);
        }

        public string RibbonMenuReadMessageVideoCall_GetLabel_btn(Microsoft.Office.Core.IRibbonControl control) {
            // Video ids are mapped to their call twins, as in the explorer and context-menu
            // variants.
            string menuVideoCallControlID = control.Id.Replace("Video", "");

            return GetLabelForMenuCall(menuVideoCallControlID, ThisAddIn.inspectorPhonesAndUserContext.PhonesList);
        }

        public string RibbonMenuContactCall_GetLabel_btn(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabelForMenuCall(control.Id, ThisAddIn.inspectorPhonesAndUserContext.PhonesList);
        }

        public string RibbonMenuContactVideoCall_GetLabel_btn(Microsoft.Office.Core.IRibbonControl control) {
            string menuVideoCallControlID = control.Id.Replace("Video", "");

            return GetLabelForMenuCall(menuVideoCallControlID, ThisAddIn.inspectorPhonesAndUserContext.PhonesList);
        }





        public System.Drawing.Bitmap RibbonMenuReadMessageCall_GetImage_btn(Microsoft.Office.Core.IRibbonControl control) {
            return GetImageForMenuCall(control.Id, ThisAddIn.inspectorPhonesAndUserContext.PhonesList);
        }

        public System.Drawing.Bitmap RibbonMenuReadMessageVideoCall_GetImage_btn(Microsoft.Office.Core.IRibbonControl control) {
            string menuVideoCallControlID = control.Id.Replace("Video", "");

            return GetImageForMenuCall(menuVideoCallControlID, ThisAddIn.inspectorPhonesAndUserContext.PhonesList);
        }


        public System.Drawing.Bitmap RibbonMenuContactCall_GetImage_btn(Microsoft.Office.Core.IRibbonControl control) {
            return GetImageForMenuCall(control.Id, ThisAddIn.inspectorPhonesAndUserContext.PhonesList);
        }

        public System.Drawing.Bitmap RibbonMenuContactVideoCall_GetImage_btn(Microsoft.Office.Core.IRibbonControl control) {
            string menuVideoCallControlID = control.Id.Replace("Video", "");

            return GetImageForMenuCall(menuVideoCallControlID, ThisAddIn.inspectorPhonesAndUserContext.PhonesList);
        }





        public bool RibbonMenuReadMessageCall_IsVisible_btn(Microsoft.Office.Core.IRibbonControl control) {
            // Numbered entries are looked up by control id in the static inspector table.
            return InspectorButtonIsVisible(control.Id);
        }

        public bool RibbonMenuReadMessageVideoCall_IsVisible_btn(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }


        public bool RibbonMenuContactCall_IsVisible_btn(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsVisible(control.Id);
        }

        public bool RibbonMenuContactVideoCall_IsVisible_btn(Microsoft.Office.Core.IRibbonControl control) {
            return false;
        }

        public void InspectorRibbonBtnWebCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The web call targets the SMTP address of the static inspector context.
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeCallByEmail, ThisAddIn.inspectorPhonesAndUserContext.SmtpAddress, "");
        }


        public void InspectorRibbonMenuCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The phone is picked by the last digit of the clicked entry's id from the inspector
            // phone list.
            AskToPerformCall(ToolboxAction.Type.MakeCall, control.Id, ThisAddIn.inspectorPhonesAndUserContext.PhonesList);
        }

        public void InspectorRibbonBtnCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The single call button takes the first inspector phone.
            AskToPerformCall(ToolboxAction.Type.MakeCall, "1", ThisAddIn.inspectorPhonesAndUserContext.PhonesList);
        }

        public void InspectorRibbonMenuVideoCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            AskToPerformVideoCall(ThisAddIn.inspectorPhonesAndUserContext.SmtpAddress);
        }

        public void InspectorRibbonBtnVideoCall_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            AskToPerformVideoCall(ThisAddIn.inspectorPhonesAndUserContext.SmtpAddress);
        }

        public void RibbonBtnIM_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // This IM click reads the inspector context, even though its name has no Inspector
            // prefix.
            AskToStartIm(ThisAddIn.inspectorPhonesAndUserContext.SmtpAddress);
        }

        public void InspectorRibbonMenuSharingOnly_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeSharingOnly, ThisAddIn.inspectorPhonesAndUserContext.SmtpAddress, "");
        }

        public void InspectorRibbonMenuSharingWithAudio_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            ThisAddIn.Action.PerformAction(ToolboxAction.Type.MakeSharingWithAudio, ThisAddIn.inspectorPhonesAndUserContext.SmtpAddress, "");
        }

        #endregion

        #region Rainbow Launcher
        public string ALE_DialogBoxLauncher_GetLabel(Microsoft.Office.Core.IRibbonControl control) {
            // The options launcher text and supertip come from the labels store, so they are empty
            // before initialization.
            return GetLabel("LblOptions");
        }

        public string ALE_DialogBoxLauncher_GetSupertip(Microsoft.Office.Core.IRibbonControl control) {
            return GetLabel("SupertipOptions");
        }

        #endregion

        #region Button Hang Up
        public System.Drawing.Bitmap RibbonBtnHangUp_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            return OutlookExtensions.Properties.Resources.imgHangUp;
        }

        public bool RibbonBtnHangUp_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // The explorer hang-up button follows only the explorer "HangUp" flag, while the
            // inspector variant below also needs a Connected status.
            return ExplorerButtonIsVisible("HangUp");
        }

        public bool RibbonBtnHangUp_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return ExplorerButtonIsEnabled("HangUp");
        }

        public bool RibbonBtnInspectorHangUp_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsVisible("HangUp");
        }

        public bool RibbonBtnInspectorHangUp_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsEnabled("HangUp");
        }

        public void RibbonBtnHangUp_OnAction(Microsoft.Office.Core.IRibbonControl control) {
        }
        #endregion

        #region Bubbles
        private Boolean PromptToCreateBubble() {
            // Returns true only when the user presses OK; Cancel gives false. The text is read
            // directly through labels.GetProperty, without GetLabel's initDone check.
            return (TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblWarnBubbleCreation"), "Rainbow", System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.OK);
        }

        private void AskToCreateBubbleFromMeetingItem(MeetingItem meetingItem)
        {
            Recipients recipients = null;
            try
            {
                // A meeting item gives the bubble its subject as name and its sender's address as
                // organizer.
                string bubbleName = meetingItem.Subject;
                recipients = meetingItem.Recipients;
                string organizer = meetingItem.SenderEmailAddress;

                ToolboxMeeting.AskToCreateBubble(bubbleName, organizer, recipients);
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[AskToCreateBubbleFromMeetingItem] - Exception:{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                // The recipients collection obtained here is released after
                // ToolboxMeeting.AskToCreateBubble returns, and also after a failure.
                ComExtensions.ReleaseComObject<Recipients>(recipients);
            }
        }

        private void AskToCreateBubbleFromAppointmentItem(AppointmentItem appointmentItem)
        {
            Recipients recipients = null;
            try
            {
                string bubbleName = appointmentItem.Subject;
                recipients = appointmentItem.Recipients;
                // For appointments the organizer comes from GetOrganizer().Address.
                string organizer = appointmentItem.GetOrganizer().Address;

                ToolboxMeeting.AskToCreateBubble(bubbleName, organizer, recipients);
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[AskToCreateBubbleFromAppointmentItem] - Exception:{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                ComExtensions.ReleaseComObject<Recipients>(recipients);
            }
        }

        private void AskToCreateBubbleFromMailItem(MailItem mailItem)
        {
            Recipients recipients = null;
            try
            {
                string bubbleName = mailItem.Subject;
                recipients = mailItem.Recipients;
                string organizer = ToolboxOutlook.GetSMTPEmailAddress(mailItem);
                // For mail the sender's SMTP address is used. When it cannot be resolved, the
                // current user's address is used as organizer.
                if (organizer == null)
                    organizer = ThisAddIn.userEmailAddress;

                ToolboxMeeting.AskToCreateBubble(bubbleName, organizer, recipients);
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[AskToCreateBubbleFromMailItem] - Exception:{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                ComExtensions.ReleaseComObject<Recipients>(recipients);
            }
        }

        private void AskToCreateBubbleFromExplorer()
        {
            Explorer explorer = null;
            Selection selection = null;
            MailItem mailItem = null;
            AppointmentItem appointmentItem = null;
            MeetingItem meetingItem = null;

            try
            {
                explorer = Globals.ThisAddIn.Application.ActiveExplorer();
                // Works on the active explorer's selection. Only the first selected item is
                // considered, since Outlook collections are 1-based, whatever else is selected.
                selection = explorer.Selection;

                if (selection != null && selection.Count > 0)
                {
                    // The item type is checked before asking, so an unsupported item logs a
                    // warning without showing the confirmation box.
                    if (selection[1] is MailItem)
                    {
                        if (PromptToCreateBubble())
                        {
                            mailItem = selection[1] as MailItem;
                            AskToCreateBubbleFromMailItem(mailItem);
                        }
                    }
                    else
                    {
                        if (selection[1] is AppointmentItem)
                        {
                            if (PromptToCreateBubble())
                            {
                                appointmentItem = selection[1] as AppointmentItem;
                                AskToCreateBubbleFromAppointmentItem(appointmentItem);
                            }
                        }
                        else
                        {
                            if (selection[1] is MeetingItem)
                            {
                                if (PromptToCreateBubble())
                                {
                                    meetingItem = selection[1] as MeetingItem;
                                    AskToCreateBubbleFromMeetingItem(meetingItem);
                                }
                            }
                            else
                            {
                                log.WarnFormat("[askToCreateBubbleFromExplorer] - Selected item is not managed (not a MailItem, an AppointmentItem or a MeetingItem)");
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[askToCreateBubbleFromExplorer] - Exception:{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                // Every COM object taken here is released in finally, whether or not the user
                // confirmed and whether or not a step threw.
                ComExtensions.ReleaseComObject<Explorer>(explorer);
                ComExtensions.ReleaseComObject<MailItem>(mailItem);
                ComExtensions.ReleaseComObject<AppointmentItem>(appointmentItem);
                ComExtensions.ReleaseComObject<MeetingItem>(meetingItem);
                ComExtensions.ReleaseComObject<Selection>(selection);
            }
        }

        private void AskToCreateBubbleFromInspector()
        {
            Inspector inspector = null;
            MailItem mailItem = null;
            AppointmentItem appointmentItem = null;
            MeetingItem meetingItem = null;

            try
            {
                inspector = Globals.ThisAddIn.Application.ActiveInspector();
                // Same flow as AskToCreateBubbleFromExplorer, applied to the item open in the
                // active inspector.
                if (inspector.CurrentItem is MailItem)
                {
                    if (PromptToCreateBubble())
                    {
                        mailItem = inspector.CurrentItem as MailItem;
                        AskToCreateBubbleFromMailItem(mailItem);
                    }
                }
                else
                {
                    if (inspector.CurrentItem is AppointmentItem)
                    {
                        if (PromptToCreateBubble())
                        {
                            appointmentItem = inspector.CurrentItem as AppointmentItem;
                            AskToCreateBubbleFromAppointmentItem(appointmentItem);
                        }
                    }
                    else
                    {
                        if (inspector.CurrentItem is MeetingItem)
                        {
                            if (PromptToCreateBubble())
                            {
                                meetingItem = inspector.CurrentItem as MeetingItem;
                                AskToCreateBubbleFromMeetingItem(meetingItem);
                            }
                        }
                        else
                        {
                            log.WarnFormat("[askToCreateBubbleFromInspector] - Selected item is not managed (not a MailItem, an AppointmentItem or a MeetingItem)");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[askToCreateBubbleFromInspector] - Exception:{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                ComExtensions.ReleaseComObject<Inspector>(inspector);
                ComExtensions.ReleaseComObject<MailItem>(mailItem);
                ComExtensions.ReleaseComObject<AppointmentItem>(appointmentItem);
                ComExtensions.ReleaseComObject<MeetingItem>(meetingItem);
            }
        }

        public System.Drawing.Bitmap RibbonBtnBubble_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            return OutlookExtensions.Properties.Resources.imgBubble20;
        }

        public bool ExplorerRibbonBtnBubble_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // The explorer bubble button appears when the user may create bubbles and the window's
            // "Im" button is visible. Its enabled state comes from the separate "Bubble" flag.
            return (ThisAddIn.userStatus.CreateBubble && ExplorerButtonIsVisible("Im"));
        }

        public bool ExplorerRibbonBtnBubble_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return ExplorerButtonIsEnabled("Bubble");
        }

        public void ExplorerRibbonBtnBubble_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            AskToCreateBubbleFromExplorer();
        }

        public bool RibbonBtnInspectorBubble_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // The inspector bubble button uses the same pairing, taken from the shared inspector
            // table.
            return (ThisAddIn.userStatus.CreateBubble && InspectorButtonIsVisible("Im"));
        }

        public bool RibbonBtnInspectorBubble_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            return InspectorButtonIsEnabled("Bubble");
        }

        public void RibbonBtnInspectorBubble_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            AskToCreateBubbleFromInspector();
        }

        public bool ContextMenuRibbonBtnBubble_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // The context-menu bubble button applies the same rule to the context-menu table.
            if (!ThisAddIn.initDone) return false;
            else return (ThisAddIn.userStatus.CreateBubble && ThisAddIn.buttonsStatus.contextMenuExplorerButtons["Im"].isVisible);
        }

        public bool ContextMenuRibbonBtnBubble_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            if (!ThisAddIn.initDone) return false;
            else return ThisAddIn.buttonsStatus.contextMenuExplorerButtons["Bubble"].isEnabled;
        }

        public void ContextMenuRibbonBtnBubble_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // Reuses the explorer path, so it acts on the first item of the active explorer's
            // selection.
            AskToCreateBubbleFromExplorer();
        }

        public bool ContextMenuMultipleItemsBtnBubble_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // The multi-item bubble button also needs the first selected item to be a mail.
            return (ThisAddIn.userStatus.CreateBubble && ExplorerButtonIsVisible("Im") && CheckIfEmailSelected());
        }

        private bool CheckIfEmailSelected()
        {
            Explorer explorer = null;
            Selection selection = null;

            try
            {
                // Returns true only when the first item of the active explorer's selection is a
                // MailItem; an empty selection or any failure gives false. The finally block still
                // releases the explorer and the selection after the returns inside try.
                explorer = Globals.ThisAddIn.Application.ActiveExplorer();
                selection = explorer.Selection;

                if (selection != null && selection.Count > 0)
                    return selection[1] is MailItem;
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[CheckIfEmailSelected] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                ComExtensions.ReleaseComObject<Explorer>(explorer);
                ComExtensions.ReleaseComObject<Selection>(selection);
            }

            return false;
        }

        private bool CheckIfEmailOrContactSelected()
        {
            Explorer explorer = null;
            Selection selection = null;

            try
            {
                explorer = Globals.ThisAddIn.Application.ActiveExplorer();
                // Same as CheckIfEmailSelected, but a ContactItem in first place is also accepted.
                selection = explorer.Selection;

                if (selection != null && selection.Count > 0)
                    return (selection[1] is MailItem || selection[1] is ContactItem);
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[CheckIfEmailSelected] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                ComExtensions.ReleaseComObject<Explorer>(explorer);
                ComExtensions.ReleaseComObject<Selection>(selection);
            }
            return false;
        }

        public bool ContextMenuMultipleItemsBtnWebCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // The multi-item buttons combine the explorer's own flag with a check on the type of
            // the first selected item.
            return (ExplorerButtonIsVisible("VideoCall") && CheckIfEmailOrContactSelected());
        }

        public bool ContextMenuMultipleItemsBtnCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return (ExplorerButtonIsVisible("Call") && CheckIfEmailOrContactSelected());
        }

        public bool ContextMenuMultipleItemsBtnVideoCall_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return (ExplorerButtonIsVisible("VideoCall") && CheckIfEmailOrContactSelected());
        }

        public bool ContextMenuMultipleItemsBtnIM_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return (ExplorerButtonIsVisible("Im") && CheckIfEmailOrContactSelected());
        }

        public bool ContextMenuMultipleItemsBtnSharing_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            return (ExplorerButtonIsVisible("Sharing") && CheckIfEmailOrContactSelected());
        }

        // Appointment editing in an inspector
        public bool RibbonBtnTabSetAppointmentGrp_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // The group's visibility follows its create-bubble button.
            return RibbonBtnTabSetAppointmentCreateBubble_IsVisible(control);
        }

        public bool RibbonBtnTabSetAppointmentCreateBubble_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            // The NotAllowed check applies only after initialization. Before that, visibility
            // depends on ConnectButtonVisible alone.
            if (ThisAddIn.initDone && ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.NotAllowed) return false;
            else {
                return !(Globals.ThisAddIn.ConnectButtonVisible());
            }
        }

        public void RibbonBtnTabSetRecurringAppointmentCreateBubble_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            // The recurring-appointment button goes through the explorer selection path, so it
            // acts on the first selected item of the active explorer.
            AskToCreateBubbleFromExplorer();
        }
        #endregion

        #region Inspector Bubble
        public System.Drawing.Bitmap RibbonBtnInsertBubble_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            return OutlookExtensions.Properties.Resources.imgBubbles32;
        }

        public bool RibbonBtnInsertBubble_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            CalendarInspectorWrapper.AppointmentInfo appointmentInfo = CalendarInspectorGetInfo(control);
            // The insert button shows only while the appointment has no bubble yet.
            // RibbonBtnJoinBubble_IsVisible uses the opposite test, so with unchanged appointment
            // info at most one of the two is visible.
            bool ret = (InspectorButtonIsVisible("InsertBubble") && !appointmentInfo.isBubbleInserted);
            log.DebugFormat("[RibbonBtnInsertBubble_IsVisible] inspectorButtonIsVisible={0} - isBubbleInserted={1} - Result={2}", InspectorButtonIsVisible("InsertBubble"), appointmentInfo.isBubbleInserted, ret);
            return ret;
        }

        private Boolean IsInsertBubbleButtonEnabled(Microsoft.Office.Core.IRibbonControl control, ref string explanation) {
            Boolean ret;
            CalendarInspectorWrapper.AppointmentInfo appointmentInfo = CalendarInspectorGetInfo(control);

            // All four conditions must hold: the user is the organizer, the subject is not empty,
            // the meeting is not in the past, and the item is a meeting rather than a plain
            // appointment.
            ret = appointmentInfo.isOrganizedByUs && appointmentInfo.isSubjectNotEmpty && !appointmentInfo.isInThePast && appointmentInfo.isMeeting;
            log.DebugFormat("[RibbonBtnInsertBubble_IsEnabled] isOrganizedByUs={0} - isSubjectNotEmpty={1} - isInThePast={2} - isMeeting={3} - Result={4}", appointmentInfo.isOrganizedByUs, appointmentInfo.isSubjectNotEmpty, appointmentInfo.isInThePast, appointmentInfo.isMeeting, ret);

            if (!ret) {
                // The text starts with the "LblYouCannotInsertBubble" header, then adds one "-"
                // line per failed rule, in the order meeting, past, organizer, subject. For
                // example, a past meeting with an empty subject yields the header, "-" with the
                // past-meeting text, then "-" with the empty-subject text, each followed by a
                // newline.
                explanation = GetLabel("LblYouCannotInsertBubble") + "\n" + (!appointmentInfo.isMeeting ? "-" + GetLabel("LblAppointmentMustBeAMeeting") + "\n" : "") +(appointmentInfo.isInThePast ? "-" + GetLabel("LblMeetingMustNotTakePlaceInThePast") + "\n" : "") + (!appointmentInfo.isOrganizedByUs ? "-" + GetLabel("LblYouMustBeTheMeetingOrganizer") + "\n" : "") + (!appointmentInfo.isSubjectNotEmpty ? "-" + GetLabel("LblMeetingSubjectMustNotBeEmpty") + "\n" : "");
                log.DebugFormat("[RibbonBtnInsertBubble_IsEnabled] explanation:[{0}]", explanation);
            }

            return ret;

        }

        public bool RibbonBtnInsertBubble_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            string helpText="";
            // The enabled callback discards the explanation; only the supertip shows it.
            return IsInsertBubbleButtonEnabled(control, ref helpText);
        }

        public void RibbonBtnInsertBubble_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            log.Debug("[RibbonBtnInsertBubble_OnAction]");
            // This callback passes nothing to ToolboxMeeting.InsertBubble.
            ToolboxMeeting.InsertBubble();
        }

        public System.Drawing.Bitmap RibbonBtnJoinBubble_GetImage(Microsoft.Office.Core.IRibbonControl control) {
            return OutlookExtensions.Properties.Resources.imgBubbles32;
        }

        public bool RibbonBtnJoinBubble_IsVisible(Microsoft.Office.Core.IRibbonControl control) {
            CalendarInspectorWrapper.AppointmentInfo appointmentInfo = CalendarInspectorGetInfo(control);
            // The join button uses the same shared "InsertBubble" visibility flag and shows only
            // once a bubble is inserted.
            bool ret = (InspectorButtonIsVisible("InsertBubble") && appointmentInfo.isBubbleInserted);
            log.DebugFormat("[RibbonBtnJoinBubble_IsVisible] inspectorButtonIsVisible={0} - isBubbleInserted={1} - Result={2}", InspectorButtonIsEnabled("InsertBubble"), appointmentInfo.isBubbleInserted, ret);
            return ret;
        }

        public bool RibbonBtnJoinBubble_IsEnabled(Microsoft.Office.Core.IRibbonControl control) {
            // Always enabled, so whenever it is visible it can be clicked.
            return true;
        }

        public void RibbonBtnJoinBubble_OnAction(Microsoft.Office.Core.IRibbonControl control) {
            log.Debug("[RibbonBtnJoinBubble_OnAction]");
            ToolboxMeeting.JoinBubbleFromInspector();
        }
        #endregion

        #endregion

        public void ALE_DisplayDialogBoxLauncher(Microsoft.Office.Core.IRibbonControl control) {
            // The form's fields are refreshed before it opens modally, and ShowDialog blocks this
            // callback until the dialog is closed.
            ThisAddIn.dialogBoxForm.UpdateFields();
            ThisAddIn.dialogBoxForm.ShowDialog();
        }

        #region Helpers
        private static CalendarInspectorWrapper.AppointmentInfo CalendarInspectorGetInfo(Microsoft.Office.Core.IRibbonControl control) {
            log.Debug("[CalendarInspectorGetInfo]");

            Inspector Inspector = null;

            try {
                // The control's Context is taken as the inspector hosting the button. A context of
                // any other type gives null, and that null is passed to
                // FindCalendarInspectorWrapper.
                Inspector = control.Context as Inspector;

                CalendarInspectorWrapper calendarInspectorWrapper = Globals.ThisAddIn.FindCalendarInspectorWrapper(Inspector);

                if (calendarInspectorWrapper == null) {
                    log.Debug("[CalendarInspectorGetInfo] inspector wrapper not found");
                    // Without a wrapper, or on any exception, a freshly constructed
                    // AppointmentInfo is returned. The insert and join callbacks then see its
                    // initial field values.
                    return new CalendarInspectorWrapper.AppointmentInfo();
                }
                else {
                    return calendarInspectorWrapper.GetInfo();
                }
            } catch(System.Exception ex) {
                log.Debug("[CalendarInspectorGetInfo] Exception: "+ex.Message+" - "+ex.Source+" - "+ex.StackTrace);
                return new CalendarInspectorWrapper.AppointmentInfo();
            }
            finally {
                // The inspector reference is released on every path, including both early returns.
                ComExtensions.ReleaseComObject<Inspector>(Inspector);
            }
      }


        private static string GetResourceText(string resourceName) {

            Assembly asm = Assembly.GetExecutingAssembly();

            // Matches the manifest resource names by substring instead of exact name, ignoring
            // case; the first match wins.
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i) {
                // The test is > 0, not >= 0, so the fragment must appear after the start of the
                // full name. The leading dot on every fragment in GetCustomUI fits this, since it
                // follows an earlier part of the name.
                if (resourceNames[i].IndexOf(resourceName, StringComparison.OrdinalIgnoreCase) > 0) {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i]))) {
                        if (resourceReader != null) {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            // Returns null when no resource matches, and GetCustomUI passes that null on as the
            // XML.
            return null;
        }
        #endregion
    }
}
