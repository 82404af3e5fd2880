/*
 * Watches one Outlook appointment inspector and keeps a meeting's bubble join link in step with
 * the item. Property changes refresh the ribbon at once and rewrite the body after a 500 ms pause,
 * while Activate and Deactivate do both immediately. Every decision starts from the static
 * GetInfo, which builds a fresh AppointmentInfo snapshot from the item and swallows its own
 * errors. The Write and BeforeDelete handlers call ToolboxMeeting to update the bubble of a
 * meeting we organize, or to delete it after a Yes/No prompt. The constructor subscribes all
 * handlers; the Close handler removes them, stops the timer and raises CalendarInspectorClose,
 * after which the flags make any late schedule or tick do nothing.
 */
using System;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;
using log4net;

using Microsoft.Office.Tools.Outlook;
namespace OutlookAddIn2010
{
    public partial class CalendarInspectorWrapper
    {
        /// <summary>
        /// Shared by every instance and by the static helpers GetInfo and IsBubbleInserted.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(CalendarInspectorWrapper));

        private const string FORCE_BODY_FALLBACK_ENV = "RAINBOW_OUTLOOK_FORCE_BODY_FALLBACK";

        // Fallback strategy activation:
        // set the RAINBOW_OUTLOOK_FORCE_BODY_FALLBACK=1 environment variable and restart Outlook
        private static readonly bool forceBodyFallback =
            Environment.GetEnvironmentVariable("RAINBOW_OUTLOOK_FORCE_BODY_FALLBACK") == "1";

        /// <summary>
        /// Snapshot of one appointment's state at the moment GetInfo ran; it is never refreshed, so
        /// each handler builds a new one. All flags start false and bubbleUrl starts empty, and
        /// that is what callers get back when the item is null or GetInfo fails before reaching a
        /// field.
        /// </summary>
        public class AppointmentInfo
        {
            public bool isOrganizedByUs = false;
            public bool isRecurring = false;
            public bool isOccurrence = false;
            public bool isException = false;
            public bool isMaster = false;
            public bool isInThePast = false;
            public bool meetingInvitationSent = false;
            public bool isSubjectNotEmpty = false;
            public bool isMeeting = false;
            public bool isBubbleInserted = false;
            /// <summary>
            /// Holds the value of the "rainbowBubbleUrl" user property when isBubbleInserted is
            /// true, and stays empty otherwise.
            /// </summary>
            public string bubbleUrl = "";

            /// <summary>
            /// Builds a single log line that starts with ", " so it can follow other log text, e.g.
            /// ", isOrganizedByUs = True, isRecurring = False, ..." through to bubbleUrl.
            /// </summary>
            public override string ToString()
            {
                return (((((((((", isOrganizedByUs = " + isOrganizedByUs.ToString() + ", isRecurring = " + isRecurring.ToString()) + ", isOccurrence = " + isOccurrence.ToString()) + ", isExcept. = " + isException.ToString()) + ", isMaster = " + isMaster.ToString()) + ", isInThePast = " + isInThePast.ToString()) + ", itemSent = " + meetingInvitationSent.ToString()) + ", isSubjectNotEmpty = " + isSubjectNotEmpty.ToString()) + ", isMeeting = " + isMeeting.ToString()) + ", isBubbleInserted = " + isBubbleInserted.ToString()) + ", bubbleUrl = " + bubbleUrl;
            }
        }

        /// <summary>
        /// Raised once, as the last step of CalendarInspector_Close, after all Outlook handlers are
        /// detached.
        /// </summary>
        public event EventHandler CalendarInspectorClose;
        /// <summary>
        /// Carries the id of the ribbon control to redraw; this class only ever sends
        /// "ALEGroupTabAppointment".
        /// </summary>
        public event EventHandler<IdEventArgs> CalendarInspectorInvalidateControl;

        /// <summary>
        /// Kept for the wrapper's whole life, because Close uses the same reference to unsubscribe
        /// the handlers attached in the constructor.
        /// </summary>
        private readonly Outlook.Inspector inspector;
        /// <summary>
        /// The item shown when the wrapper was built; every handler except BeforeDelete works on
        /// this reference rather than re-reading the inspector.
        /// </summary>
        private readonly Outlook.AppointmentItem appointmentItem;
        /// <summary>
        /// Makes the write-failure warning in UpdateInvitationFallback appear at most once per
        /// wrapper.
        /// </summary>
        private bool fallbackWarningShown = false;
        /// <summary>
        /// Guard flag of UpdateInvitationFallback; it is reset in that method's finally block, so
        /// an exception cannot leave it set.
        /// </summary>
        private bool fallbackInProgress = false;
        /// <summary>
        /// A Windows Forms timer, so Tick is delivered through the message loop of the creating
        /// thread rather than on a worker thread.
        /// </summary>
        private readonly Timer bodyUpdateTimer;
        /// <summary>
        /// Set by ScheduleBodyUpdate and cleared by the tick that acts on it; a tick with nothing
        /// pending returns without work.
        /// </summary>
        private bool bodyUpdatePending = false;
        /// <summary>
        /// True only while a tick is updating the body, so a tick that arrives meanwhile is
        /// dropped.
        /// </summary>
        private bool bodyUpdateInProgress = false;
        /// <summary>
        /// Set first on close, so that ScheduleBodyUpdate and any late tick stop before touching
        /// the disposed timer.
        /// </summary>
        private bool inspectorClosed = false;

        /// <summary>
        /// Expects an inspector whose current item is an appointment; the item is cast once here
        /// and the same reference is used by every handler.
        /// </summary>
        public CalendarInspectorWrapper(Outlook.Inspector inspector)
        {
            this.inspector = inspector;
            appointmentItem = inspector.CurrentItem as Outlook.AppointmentItem;
            // 500 ms debounce window; the timer is created stopped, and only ScheduleBodyUpdate
            // starts it.
            bodyUpdateTimer = new Timer { Interval = 500 };
            bodyUpdateTimer.Tick += BodyUpdateTimer_Tick;
            appointmentItem.BeforeDelete += AppointmentItem_BeforeDelete;
            appointmentItem.Write += AppointmentItem_Write;
            appointmentItem.PropertyChange += AppointmentItem_PropertyChange;
            ((Outlook.InspectorEvents_10_Event)inspector).Activate += CalendarInspectorWrapper_Activate;
            inspector.Deactivate += CalendarInspectorWrapper_Deactivate;
            ((Outlook.InspectorEvents_10_Event)inspector).Close += CalendarInspector_Close;
        }

        private void CalendarInspector_Close()
        {
            // Flagged before the timer is disposed, so a schedule or tick that runs afterwards
            // sees the closed state and returns.
            inspectorClosed = true;
            bodyUpdateTimer.Stop();
            bodyUpdateTimer.Dispose();
            appointmentItem.BeforeDelete -= AppointmentItem_BeforeDelete;
            appointmentItem.Write -= AppointmentItem_Write;
            appointmentItem.PropertyChange -= AppointmentItem_PropertyChange;
            ((Outlook.InspectorEvents_10_Event)inspector).Activate -= CalendarInspectorWrapper_Activate;
            inspector.Deactivate -= CalendarInspectorWrapper_Deactivate;
            ((Outlook.InspectorEvents_10_Event)inspector).Close -= CalendarInspector_Close;
            // Raised last, so listeners receive a wrapper that no longer reacts to Outlook events.
            RaiseClose();
        }

        /// <summary>
        /// Writes the join link of an inserted bubble into the invitation, or takes it out when no
        /// bubble is inserted. The link goes into the body (the fallback path): the inspector's
        /// rich editor is not reached by this code, whether or not the fallback is forced.
        /// </summary>
        private void UpdateInvitation(AppointmentInfo appointmentInfo)
        {
            log.DebugFormat("[UpdateInvitation] forceBodyFallback:[{0}] {1}", forceBodyFallback, appointmentInfo);
            // The flag is inverted: a snapshot with a bubble asks for insertion (false), and one
            // without asks for removal (true).
            UpdateInvitationFallback(!appointmentInfo.isBubbleInserted);
        }

        /// <summary>
        /// The default button is No, so pressing Enter keeps the bubble; only an explicit Yes calls
        /// ToolboxMeeting.DeleteBubble. The caller's own action goes on either way.
        /// </summary>
        private void ConfirmDeleteBubble(Outlook.AppointmentItem appointmentItem)
        {
            log.Debug("[ConfirmDeleteBubble]");
            if (MessageBox.Show("Do you want to delete the associated Rainbow bubble ?", "Rainbow", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                log.Debug("[ConfirmDeleteBubble] user asked to delete the bubble");
                ToolboxMeeting.DeleteBubble(appointmentItem);
            }
            else
            {
                log.Debug("[ConfirmDeleteBubble] user asked to NOT delete the bubble");
            }
        }

        /// <summary>
        /// Cancel is never set, so the Outlook delete always proceeds; the prompt only decides
        /// whether the bubble goes too, and it appears only for items that have a bubble and that
        /// we organize.
        /// </summary>
        void AppointmentItem_BeforeDelete(object Item, ref bool Cancel)
        {
            log.Debug("[AppointmentItem_BeforeDelete]");
            // The item comes from the event argument, not the field, so an argument that is not an
            // appointment only logs a warning.
            Outlook.AppointmentItem appointmentItem = Item as Outlook.AppointmentItem;
            if (appointmentItem != null)
            {
                AppointmentInfo appointmentInfo = CalendarInspectorWrapper.GetInfo(appointmentItem);
                if (appointmentInfo.isBubbleInserted && appointmentInfo.isOrganizedByUs)
                {
                    ConfirmDeleteBubble(appointmentItem);
                }
            }
            else
            {
                log.Warn("[AppointmentItem_BeforeDelete] item is null or not appointment item");
            }
        }

        /// <summary>
        /// Runs on every save of the item and leaves Cancel untouched, so saving is never blocked.
        /// The bubble is acted on only when the item has a bubble URL and we organize it.
        /// </summary>
        void AppointmentItem_Write(ref bool Cancel)
        {
            log.Debug("[AppointmentItem_Write]");
            AppointmentInfo appointmentInfo = CalendarInspectorWrapper.GetInfo(appointmentItem);
            if (appointmentItem != null && appointmentInfo.isBubbleInserted && appointmentInfo.isOrganizedByUs)
            {
                // Because of Write event on delete action with recurring item
                // the Write event must not be taken into account
                if (ToolboxMeeting.LastDeleteBubbleUrl() != appointmentInfo.bubbleUrl)
                {
                    log.DebugFormat("[AppointmentItem_Write] meeting_status: " + appointmentItem.MeetingStatus.ToString());
                    // A cancelled meeting offers to delete the bubble instead of updating it.
                    if (appointmentItem.MeetingStatus == Outlook.OlMeetingStatus.olMeetingCanceled)
                    {
                        ConfirmDeleteBubble(appointmentItem);
                    }
                    // Occurrence and Exception items can't be updated separately the Master
                    else if (!appointmentInfo.isOccurrence && !appointmentInfo.isException)
                    {
                        log.Debug("[AppointmentItem_Write] update rainbow bubble");
                        ToolboxMeeting.UpdateBubble(appointmentItem);
                    }
                    else
                    {
                        log.DebugFormat("[AppointmentItem_Write] skip UpdateBubble for occurrence/exception (isOccurrence:{0} isException:{1})", appointmentInfo.isOccurrence, appointmentInfo.isException);
                    }
                }
            }
        }

        /// <summary>
        /// Any property name outside these seven returns before logging, so a Body write never
        /// reschedules through this handler. A Location write made by UpdateInvitationFallback does
        /// pass the filter if Outlook reports it, and the pass it schedules finds the link and
        /// Location already set.
        /// </summary>
        void AppointmentItem_PropertyChange(string Name)
        {
            // Do not track every changes
            if (Name != "Subject"
                && Name != "Start"
                && Name != "End"
                && Name != "MeetingStatus"
                && Name != "RequiredAttendees"
                && Name != "OptionalAttendees"
                && Name != "Location"
            )
                return;
            log.DebugFormat("[AppointmentItem_PropertyChange] - name:[{0}]", Name);
            if (Name == "Location")
            {
                // Location may be null, in which case it is logged as empty with length 0.
                string location = appointmentItem.Location ?? "";
                log.DebugFormat("[AppointmentItem_PropertyChange] Location changed - length:[{0}] value:[{1}]",
                    location.Length, location);
            }
            // Passing false refreshes only the ribbon here; the body change waits for the debounce
            // timer.
            UpdateCalendarInspectorRibbon(false);
            ScheduleBodyUpdate();
        }

        /**
        * @brief Defers the body regeneration past the Outlook PropertyChange event, so that rapid
        *        successive modifications are coalesced into a single recomputation.
        */
        private void ScheduleBodyUpdate()
        {
            // After close the timer is disposed, so scheduling stops here.
            if (inspectorClosed || bodyUpdateTimer == null)
                return;
            bodyUpdatePending = true;
            // Stop then Start restarts the 500 ms countdown: changes at 0, 200 and 400 ms give a
            // single tick near 900 ms.
            bodyUpdateTimer.Stop();
            bodyUpdateTimer.Start();
            log.Debug("[ScheduleBodyUpdate] body update scheduled");
        }

        /**
        * @brief Checks if the invitation Body must be updated and updates it if so.
        *
        * @details The try/catch is required as this method is called directly by events.
        */
        private void BodyUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Stopped on every tick, so the timer fires once per schedule rather than every 500
            // ms.
            bodyUpdateTimer.Stop();
            // Non-reentrant: ignore the tick if body update is already running
            if (!bodyUpdatePending || inspectorClosed || bodyUpdateInProgress)
                return;
            // Cleared before the work starts, so a change that arrives during the update schedules
            // a fresh pass instead of being lost.
            bodyUpdatePending = false;
            bodyUpdateInProgress = true;

            System.Diagnostics.Stopwatch stopWatch = System.Diagnostics.Stopwatch.StartNew();
            log.Debug("[BodyUpdateTimer_Tick] START");
            try
            {
                AppointmentInfo appointmentInfo = CalendarInspectorWrapper.GetInfo(appointmentItem);
                // Only items we organize get their body changed; for others the tick just logs its
                // duration.
                if (appointmentInfo.isOrganizedByUs)
                {
                    UpdateInvitation(appointmentInfo);
                }
            }
            catch (Exception exception)
            {
                log.ErrorFormat("[BodyUpdateTimer_Tick] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exception));
            }
            finally
            {
                // Reset in finally, so a failed update does not block later ticks.
                bodyUpdateInProgress = false;
                stopWatch.Stop();
                log.DebugFormat("[BodyUpdateTimer_Tick] END durationMs:[{0}]", stopWatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Reads each flag in turn; an exception stops the reads and leaves the remaining flags at
        /// their defaults, so a failure in the organizer lookup leaves isBubbleInserted false even
        /// when a bubble exists. The COM objects fetched here are passed to
        /// ComExtensions.ReleaseComObject in finally, while the item itself stays with the caller.
        /// </summary>
        public static AppointmentInfo GetInfo(Outlook.AppointmentItem apptItem)
        {
            AppointmentInfo info = new AppointmentInfo();
            if (apptItem == null)
            {
                log.Warn("[GetInfo] appointmentItem is null");
                return info;
            }
            Outlook.AddressEntry organizerAE = null;
            Outlook.PropertyAccessor pa = null;
            try
            {
                // Compares in UTC, so the local time zone does not matter; an item that ended one
                // minute ago counts as in the past.
                info.isInThePast = apptItem.EndUTC < DateTime.UtcNow;
                organizerAE = apptItem.GetOrganizer();
                if (organizerAE != null)
                {
                    // Matches by display name. When the names differ, the item still counts as
                    // ours unless it is a received invitation or a received cancellation, so
                    // olMeeting or olNonMeeting gives true. With no organizer entry the flag stays
                    // false.
                    info.isOrganizedByUs = organizerAE.Name == Globals.ThisAddIn.Application.Session.CurrentUser.AddressEntry.Name;
                    if (!info.isOrganizedByUs)
                    {
                        // Appointment item created by an assistant for a manager is not organized by the user in the mailbox
                        info.isOrganizedByUs = (apptItem.MeetingStatus != Outlook.OlMeetingStatus.olMeetingReceived) && (apptItem.MeetingStatus != Outlook.OlMeetingStatus.olMeetingReceivedAndCanceled);
                        log.DebugFormat("[GetInfo] organizerAE.Name != Globals.ThisAddIn.Application.Session.CurrentUser.AddressEntry.Name - appointmentItem.MeetingStatus = [{0}]", apptItem.MeetingStatus);
                    }
                }
                else
                    log.Warn("[GetInfo] organizerAE is null");

                // Recurring information
                info.isOccurrence = apptItem.RecurrenceState.Equals(Outlook.OlRecurrenceState.olApptOccurrence);
                info.isException = apptItem.RecurrenceState.Equals(Outlook.OlRecurrenceState.olApptException);
                info.isMaster = apptItem.RecurrenceState.Equals(Outlook.OlRecurrenceState.olApptMaster);
                // The three RecurrenceState comparisons can each be true for at most one state,
                // while IsRecurring is read separately from the item.
                info.isRecurring = apptItem.IsRecurring;

                // Verify if the appointment was already sent because meeting update time depends on it
                pa = apptItem.PropertyAccessor;
                if (pa != null)
                {
                    var schema = pa.GetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8229000B");
                    // A null result leaves meetingInvitationSent false; any other value is cast
                    // straight to bool.
                    if (schema != null)
                    {
                        info.meetingInvitationSent = (bool)schema;
                        log.DebugFormat("[GetInfo] message sent [{0}]", info.meetingInvitationSent);
                    }
                }

                // Subject not empty
                info.isSubjectNotEmpty = !string.IsNullOrEmpty(apptItem.Subject);
                // Only olMeeting counts as a meeting; received or cancelled meetings give false.
                info.isMeeting = (apptItem.MeetingStatus == Outlook.OlMeetingStatus.olMeeting);
                string bubbleUrl = "";
                // IsBubbleInserted returns the URL through the ref parameter, and that URL is
                // copied into the snapshot.
                info.isBubbleInserted = CalendarInspectorWrapper.IsBubbleInserted(ref bubbleUrl, apptItem);
                info.bubbleUrl = bubbleUrl;
            }
            catch (Exception ex)
            {
                log.WarnFormat("[GetInfo] Exception [{0}]", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                ComExtensions.ReleaseComObject(organizerAE);
                ComExtensions.ReleaseComObject(pa);
            }
            log.DebugFormat("[GetInfo] isRBAppointment [{0}]", info.ToString());
            return info;
        }

        /// <summary>
        /// Instance shortcut that runs the static GetInfo on the item this wrapper was built with.
        /// </summary>
        public AppointmentInfo GetInfo()
        {
            log.Debug("[GetInfo]");
            return GetInfo(appointmentItem);
        }

        /// <summary>
        /// Takes the item from inspector.CurrentItem on each call instead of the stored field, and
        /// returns defaults when that item is not an appointment. It fills the same flags as the
        /// static GetInfo and also passes the fetched item to ComExtensions.ReleaseComObject.
        /// </summary>
        public AppointmentInfo deprecatedGetInfo()
        {
            AppointmentInfo info = new AppointmentInfo();
            if (inspector != null && inspector.CurrentItem != null && (inspector.CurrentItem is Outlook.AppointmentItem))
            {
                Outlook.AppointmentItem apptItem = null;
                Outlook.AddressEntry organizerAE = null;
                Outlook.PropertyAccessor pa = null;
                try
                {
                    apptItem = inspector.CurrentItem as Outlook.AppointmentItem;
                    DateTime utcNow = DateTime.UtcNow;
                    info.isInThePast = apptItem.EndUTC < utcNow;
                    organizerAE = apptItem.GetOrganizer();
                    if (organizerAE != null)
                    {
                        info.isOrganizedByUs = (organizerAE.Name == Globals.ThisAddIn.Application.Session.CurrentUser.AddressEntry.Name);
                        if (!info.isOrganizedByUs)
                        {
                            // Apointment item creatted by an assistant for a manager is not organized by the user in the mailbox
                            info.isOrganizedByUs = (apptItem.MeetingStatus != Outlook.OlMeetingStatus.olMeetingReceived) && (apptItem.MeetingStatus != Outlook.OlMeetingStatus.olMeetingReceivedAndCanceled);
                            log.DebugFormat("[GetInfo] organizerAE.Name != Globals.ThisAddIn.Application.Session.CurrentUser.AddressEntry.Name - appointmentItem.MeetingStatus = [{0}]", apptItem.MeetingStatus);
                        }
                    }
                    else
                        log.Warn("[GetInfo] organizerAE is null");

                    // Recurring information
                    info.isOccurrence = apptItem.RecurrenceState.Equals(Outlook.OlRecurrenceState.olApptOccurrence);
                    info.isException = apptItem.RecurrenceState.Equals(Outlook.OlRecurrenceState.olApptException);
                    info.isMaster = apptItem.RecurrenceState.Equals(Outlook.OlRecurrenceState.olApptMaster);
                    info.isRecurring = apptItem.IsRecurring;

                    // Verify if the appointment was already sent because meeting update time depends on it
                    pa = apptItem.PropertyAccessor;
                    if (pa != null)
                    {
                        var schema = pa.GetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8229000B");
                        if (schema != null)
                        {
                            info.meetingInvitationSent = (bool)schema;
                            log.DebugFormat("[GetInfo] message sent [{0}]", info.meetingInvitationSent);
                        }
                    }

                    // Subject not empty
                    info.isSubjectNotEmpty = !string.IsNullOrEmpty(apptItem.Subject);
                    info.isMeeting = (apptItem.MeetingStatus == Outlook.OlMeetingStatus.olMeeting);
                    string bubbleUrl = "";
                    info.isBubbleInserted = CalendarInspectorWrapper.IsBubbleInserted(ref bubbleUrl, apptItem);
                }
                catch (Exception ex)
                {
                    log.WarnFormat("[GetInfo] Exception [{0}]", ToolboxUtil.SerializeException(ex));
                }
                finally
                {
                    ComExtensions.ReleaseComObject(organizerAE);
                    ComExtensions.ReleaseComObject(apptItem);
                    ComExtensions.ReleaseComObject(pa);
                }
            }
            log.DebugFormat("[GetInfo] isRBAppointment [{0}]", info.ToString());
            return info;
        }

        /// <summary>
        /// Reports whether the "rainbowBubbleUrl" user property holds a non-empty string, and
        /// returns that string through bubbleUrl. The ref value is reset to "" first, so a null
        /// item, a missing property or any exception gives false and "".
        /// </summary>
        public static bool IsBubbleInserted(ref string bubbleUrl, Outlook.AppointmentItem appointmentItem)
        {
            bool result = false;
            bubbleUrl = "";
            if (appointmentItem != null)
            {
                Outlook.UserProperties userProperties = null;
                Outlook.UserProperty userProperty = null;
                try
                {
                    userProperties = appointmentItem.UserProperties;
                    userProperty = userProperties["rainbowBubbleUrl"];
                    // The value is cast to string; a non-string value throws here and is caught,
                    // giving false.
                    if ((userProperty != null) && (!string.IsNullOrEmpty((string)userProperty.Value)))
                    {
                        result = true;
                        bubbleUrl = userProperty.Value;
                    }
                }
                catch (Exception ex)
                {
                    log.WarnFormat("[IsBubbleInserted] Exception [{0}]", ToolboxUtil.SerializeException(ex));
                }
                finally
                {
                    ComExtensions.ReleaseComObject(userProperty);
                    ComExtensions.ReleaseComObject(userProperties);
                }
            }
            log.DebugFormat("[IsBubbleInserted] result [{0}]", result);
            return result;
        }

        private void CalendarInspectorWrapper_Deactivate()
        {
            // On a focus change, passing true refreshes the ribbon and also updates the body at
            // once, without waiting for the timer.
            UpdateCalendarInspectorRibbon(true);
        }

        private void CalendarInspectorWrapper_Activate()
        {
            // Same as Deactivate: the ribbon and the body are both updated immediately when the
            // inspector gains focus.
            UpdateCalendarInspectorRibbon(true);
        }

        public Outlook.Inspector Inspector
        {
            get
            {
                return inspector;
            }
        }

        /// <summary>
        /// Fetches a fresh snapshot, recomputes the inspector button states for calendar view and
        /// asks listeners to redraw the appointment tab group. Then, only when updateInvitation is
        /// true and we organize the item, it updates the body. Nothing happens once the add-in is
        /// shutting down, and any exception is logged rather than passed back to the Outlook event
        /// that called it.
        /// </summary>
        public void UpdateCalendarInspectorRibbon(bool updateInvitation = true)
        {
            try
            {
                log.Debug("[UpdateCalendarInspectorRibbon] - START");
                if (ThisAddIn.shutDown)
                {
                    return;
                }
                // The snapshot is taken before the buttons are recomputed and is reused for the
                // invitation decision below.
                AppointmentInfo appointmentInfo = CalendarInspectorWrapper.GetInfo(appointmentItem);
                ButtonsEnvironment buttonsEnvironment = new ButtonsEnvironment();
                buttonsEnvironment.PhonesAndUserContext = ThisAddIn.inspectorPhonesAndUserContext;
                buttonsEnvironment.CalendarView = true;
                ThisAddIn.buttonsGlobalStatus.SetButtonsStatus(buttonsEnvironment, ref ThisAddIn.buttonsStatus.inpectorButtons, false);
                RaiseInvalidateControl("ALEGroupTabAppointment");
                if (updateInvitation)
                {
                    if (appointmentInfo.isOrganizedByUs)
                    {
                        UpdateInvitation(appointmentInfo);
                    }
                }
                log.Debug("[UpdateCalendarInspectorRibbon] - END");
            }
            catch (Exception exception)
            {
                log.ErrorFormat("[UpdateCalendarInspectorRibbon] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exception));
            }
        }

        /// <summary>
        /// Reads the bubble URL straight from the item rather than from the snapshot. It then
        /// either removes the exact link block from the body or appends it once; on insertion it
        /// also fills an empty Location with the URL.
        /// </summary>
        private void UpdateInvitationFallback(bool removeJoinBubble)
        {
            // Safeguard against re-entrant calls, which could end up duplicating the bubble URL in the body.
            if (fallbackInProgress)
            {
                log.Warn("[UpdateInvitationFallback] re-entrant call detected, skipping to avoid a duplicate insertion");
                return;
            }
            // Every return below sits inside the try, so finally always clears this flag and
            // releases the two COM objects.
            fallbackInProgress = true;
            log.Debug("[UpdateInvitationFallback] START");
            Outlook.UserProperties aUserProperties = null;
            Outlook.UserProperty aUserProperty = null;
            try
            {
                aUserProperties = appointmentItem.UserProperties;
                string bubbleUrl = "";
                aUserProperty = aUserProperties["rainbowBubbleUrl"];
                if (aUserProperty != null)
                {
                    bubbleUrl = aUserProperty.Value ?? "";
                }
                // A "PENDING..." placeholder is stored in the URL while the bubble is
                // not yet ready; do not insert it as a link. Only a removal goes on.
                if (!removeJoinBubble && bubbleUrl.StartsWith("PENDING"))
                {
                    log.DebugFormat("[UpdateInvitationFallback] bubble creation pending:[{0}] - do not insert link for now", bubbleUrl);
                    return;
                }
                // This also ends a removal, since without a URL there is no block to search for.
                if (string.IsNullOrEmpty(bubbleUrl))
                {
                    log.Debug("[UpdateInvitationFallback] no bubble url available, nothing to do");
                    return;
                }
                string joinRainbowBubble = ThisAddIn.labels.GetProperty("LblJoinRainbowBubble");
                // With label L and URL U the block is "\nL: U\n"; removal looks for this exact
                // text, so a block whose label or line breaks were edited in the body is left in
                // place.
                string newJoinBubbleUrl = string.Format("\n{0}: {1}\n", joinRainbowBubble, bubbleUrl);
                string body = appointmentItem.Body ?? "";
                // Insertion tests only for the URL, not the whole block, so the URL typed anywhere
                // in the body already counts as present.
                bool bubbleUrlPresentInBody = body.Contains(bubbleUrl);
                log.DebugFormat("[UpdateInvitationFallback] body check - removeJoinBubble:[{0}] bubbleUrlPresentInBody:[{1}] bodyLength:[{2}] bubbleUrl:[{3}]",
                    removeJoinBubble, bubbleUrlPresentInBody, body.Length, bubbleUrl);
                if (removeJoinBubble)
                {
                    if (body.Contains(newJoinBubbleUrl))
                    {
                        appointmentItem.Body = body.Replace(newJoinBubbleUrl, "");
                        log.Debug("[UpdateInvitationFallback] removed join bubble link");
                    }
                    // A removal returns here and never touches Location.
                    return;
                }
                else
                {
                    // Idempotent insertion: never duplicate the link, whatever the calling context.
                    if (bubbleUrlPresentInBody)
                    {
                        log.Debug("[UpdateInvitationFallback] link already present, skipping (idempotent)");
                    }
                    else
                    {
                        appointmentItem.Body = body + newJoinBubbleUrl;
                        log.Debug("[UpdateInvitationFallback] insert join bubble url DONE");
                    }
                }
                // Reached after an insertion or a skipped one; an existing Location, even one the
                // user typed, is never overwritten.
                if (string.IsNullOrEmpty(appointmentItem.Location))
                {
                    log.Debug("[UpdateInvitationFallback] setting location");
                    appointmentItem.Location = bubbleUrl;
                }
            }
            catch (Exception exception)
            {
                log.Warn("[UpdateInvitationFallback] Exception: " + exception.Message + " - " + exception.Source + " - " + exception.StackTrace);
                // Inform user that Rainbow couldn't write Rainbow link for this meeting
                if (fallbackWarningShown == false)
                {
                    fallbackWarningShown = true;
                    TopMostMessageBox.Show(
                        ThisAddIn.labels.GetProperty("LblInsertBubbleLinkFallbackWarning"),
                        "Rainbow",
                        MessageBoxIcon.Warning,
                        MessageBoxButtons.OK);
                }
            }
            finally
            {
                ComExtensions.ReleaseComObject(aUserProperty);
                ComExtensions.ReleaseComObject(aUserProperties);
                fallbackInProgress = false;
            }
            log.Debug("[UpdateInvitationFallback] END");
        }

        private void RaiseInvalidateControl(string controlID)
        {
            // The null-conditional call makes raising with no subscribers do nothing.
            CalendarInspectorInvalidateControl?.Invoke(this, new IdEventArgs(controlID));
        }

        private void RaiseClose()
        {
            // Sends an empty EventArgs; listeners identify the closed inspector through the
            // sender.
            CalendarInspectorClose?.Invoke(this, new System.EventArgs());
        }
    }
}
