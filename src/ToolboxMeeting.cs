/*
 * Links Outlook appointments to chat bubbles. Requests to create, insert, update, join and delete
 * a bubble are serialized to JSON and passed to ThisAddIn.Action.PerformAction. Replies come back
 * through the matching Success and Error methods. Insertion happens in two phases: InsertBubble
 * stamps the appointment's rainbowBubbleUrl user property with a PENDING_ marker, and the reply
 * handlers use FindPendingAppointment to locate the appointment by that marker, then either write
 * the URL and room id or remove the marker. A calendar folder monitor calls UpdateBubble when an
 * appointment the user organizes changes, and static last-request fields suppress repeated update
 * and delete requests.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Exception = System.Exception;

namespace OutlookAddIn2010
{
	class ToolboxMeeting
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ToolboxMeeting));
		/// <summary>
		/// Single monitor for the default calendar. It is non-null once MonitorCalendarFolder has
		/// run, which keeps later calls from attaching a second handler.
		/// </summary>
		private static OutlookFolderMonitor<AppointmentItem> calendarMonitor = null;
		public const string INVITATION_BOOKMARK_NAME = "RAINBOW_INVITATION";
		private const int WORK_HOURS_START_HOUR = 8;
		private const int WORK_HOURS_START_MINUTE = 0;
		private const int WORK_HOURS_START_SECOND = 0;
		public const int MAX_DURATION = 8;

		/// <summary>
		/// The last update request sent. UpdateBubble skips sending when a new request matches it
		/// on subject, URL, room id and email set. It is shared by every appointment, so only the
		/// most recent request is remembered.
		/// </summary>
		private static InsertBubbleInfo lastInsertBubbleInfo = null;
		/// <summary>
		/// The last delete request sent, which DeleteBubble compares against on room id alone.
		/// </summary>
		private static DeleteBubbleInfo lastDeleteBubbleInfo = null;
		/// <summary>
		/// The bubble URL of the appointment whose delete request was last sent, exposed through
		/// LastDeleteBubbleUrl.
		/// </summary>
		private static string lastDeleteBubbleUrl = null;

		/// <summary>
		/// Request and reply shape for the insert, update and join actions. ToJson builds the JSON
		/// handed to PerformAction, and the insert and update handlers receive this same type with
		/// url, roomId, returnCode and bubble counts.
		/// </summary>
		[DataContract]
		public class InsertBubbleInfo
		{
			[DataMember]
			public string subject;
			[DataMember]
			public string timestampIdentifier;
			[DataMember]
			public string url;
			[DataMember]
			public string roomId;
			[DataMember]
			public int returnCode;
			[DataMember]
			public int createdBubbles;
			[DataMember]
			public int maxBubbles;
			[DataMember]
			public List<string> emails;
			
			/// <summary>
			/// Compares subject, url, roomId and emails, ignoring timestampIdentifier and the reply
			/// fields. Emails are sorted first, so order does not matter but duplicates do: [a, b]
			/// equals [b, a], while [a, a, b] differs from [a, b]. Both emails lists must be
			/// non-null, because OrderBy throws on a null source.
			/// </summary>
			public Boolean IsRequestInfoEqual(InsertBubbleInfo other) 
			{
				if (other == null) return false;
				
				return this.subject == other.subject
				&& this.url == other.url
				&& this.roomId == other.roomId
				&& this.emails.OrderBy(x => x).SequenceEqual(other.emails.OrderBy(x => x));
			}
		}

		/// <summary>
		/// Delete request and reply, in which the room id alone identifies the bubble.
		/// </summary>
		[DataContract]
		public class DeleteBubbleInfo
		{
			[DataMember]
			public string roomId;
			[DataMember]
			public int returnCode;
			
			public Boolean IsRequestInfoEqual(DeleteBubbleInfo other) 
			{
				if (other == null) return false;
				return this.roomId == other.roomId;
			}
		}

		/// <summary>
		/// Request and reply for creating a bubble from a subject and a list of member addresses,
		/// with no appointment attached.
		/// </summary>
		[DataContract]
		public class CreateBubbleInfo
		{
			[DataMember]
			public string subject;
			[DataMember]
			public string timestampIdentifier;
			[DataMember]
			public List<string> emails;
			[DataMember]
			public int returnCode;
			[DataMember]
			public int createdBubbles;
			[DataMember]
			public int maxBubbles;
		}

		/// <summary>
		/// Refreshes the ribbon of the calendar inspector wrapper for whichever inspector is active
		/// when the posted action runs on the Outlook thread. Nothing happens if no wrapper
		/// matches, and exceptions are logged rather than thrown.
		/// </summary>
		public static void UpdateCurrentCalendarWrapper()
		{
			log.InfoFormat("UpdateCurrentCalendarWrapper requested on thread:[{0}]", Thread.CurrentThread.ManagedThreadId);
			ThisAddIn.PostToOutlookThread(() => {
				log.DebugFormat("[UpdateCurrentCalendarWrapper] executing on thread:[{0}]", Thread.CurrentThread.ManagedThreadId);
				Inspector inspector = null;
				try
				{
					inspector = Globals.ThisAddIn.Application.ActiveInspector();
					CalendarInspectorWrapper calendarInspectorWrapper = Globals.ThisAddIn.FindCalendarInspectorWrapper(inspector);
					if (calendarInspectorWrapper != null)
					{
						calendarInspectorWrapper.UpdateCalendarInspectorRibbon(true);
						log.Debug("[updateCurrentCalendarWrapper] Update Calendar Inspector Ribbon");
					}
				}
				catch (Exception e)
				{
					log.Warn("[UpdateCurrentCalendarWrapper] Exception: " + ToolboxUtil.SerializeException(e));
				}
				finally
				{
					if (inspector != null) ComExtensions.ReleaseComObject(inspector);
				}
			});
		}
		/// <summary>
		/// Starts inserting a bubble into the appointment open in the active inspector. It returns
		/// without sending anything when the appointment already holds a URL or marker, ends in the
		/// past, or has an empty subject; the last two cases show a message box. Otherwise it
		/// stores the pending marker and sends an InsertBubble action, and InsertBubbleSuccess or
		/// InsertBubbleError completes the exchange.
		/// </summary>
		public static void InsertBubble()
		{
			log.Info("[InsertBubble]");
			Inspector inspector = null;
			AppointmentItem appointmentItem = null;
			UserProperties userProperties = null;
			UserProperty userProperty = null;
			try
			{
				inspector = Globals.ThisAddIn.Application.ActiveInspector();
				// If the current item is not an appointment, this cast throws and the catch below
				// logs it.
				appointmentItem = (AppointmentItem)inspector.CurrentItem;

				String roomId = "";
				// roomId starts as an empty string rather than null, so GetRainbowBubbleUrl also
				// reads the room id property.
				String rainbowBubbleUrl = GetRainbowBubbleUrl(appointmentItem, ref roomId);
				if (!String.IsNullOrEmpty(rainbowBubbleUrl)) //bubble already inserted
				{
					log.Debug("[InsertBubble] - bubble already inserted");
					return;
				}
				// Both sides are in UTC, so the user's time zone does not change the outcome.
				if (appointmentItem.EndUTC < DateTime.UtcNow)
				{
					log.Warn("[InsertBubble] Cannot insert bubble: Item is in the past");
					TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblInsertBubbleErrorPastItem"), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
					return;
				}
				string subject = appointmentItem.Subject;
				if (string.IsNullOrEmpty(subject))
				{
					log.Warn("[InsertBubble] Cannot insert bubble: Subject is empty");
					TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblInsertBubbleErrorEmptySubject"), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
					return;
				}
				if (rainbowBubbleUrl.StartsWith("PENDING"))
				{
					log.Debug("[InsertBubble] - bubble creation pending...");
					return;
				}
								
				// Ticks make the marker distinct per request, for example
				// PENDING_638400000000000000. The reply handlers find the appointment by exactly
				// this string, so it has to be on the appointment before the request goes out.
				String timestampIdentifier = DateTime.Now.Ticks.ToString();
				String pendingIdentifier = "PENDING_" + timestampIdentifier;
				log.DebugFormat("[InsertBubble] - timestamp:[{0}]", timestampIdentifier);

				userProperties = appointmentItem.UserProperties;
				// Passing true also adds the property to the folder's fields. The calendar search
				// in FindPendingAppointment filters on this property.
				userProperty = userProperties.Add("rainbowBubbleUrl", OlUserPropertyType.olText, true, OlFormatText.olFormatTextText);
				userProperty.Value = pendingIdentifier;

				log.DebugFormat("[InsertBubble] - send request to insert bubble with subject:[{0}] - pendingId:[{1}]", ToolboxUtil.LogFirstAndLastCharacter(subject), pendingIdentifier);

				// roomId is empty because no bubble exists yet, and emails are not sent on insert.
				var insertBubbleInfo = new InsertBubbleInfo()
				{
					subject = subject,
					timestampIdentifier = pendingIdentifier,
					roomId = ""
				};
				String jsonData = insertBubbleInfo.ToJson();
				ThisAddIn.Action.PerformAction(ToolboxAction.Type.InsertBubble, "", jsonData);
			}
			catch (Exception e)
			{
				log.ErrorFormat("[InsertBubble] - Exception:{0}", ToolboxUtil.SerializeException(e));
			}
            finally
            {
				ComExtensions.ReleaseComObject(appointmentItem);
				ComExtensions.ReleaseComObject(userProperties);
				ComExtensions.ReleaseComObject(userProperty);
				ComExtensions.ReleaseComObject(inspector);
			}
		}

		/// <summary>
		/// Entry point for a successful insert reply, which may arrive on any thread. The work is
		/// posted to the Outlook thread. When PostToOutlookThread returns false, the same work runs
		/// inline on the calling thread instead.
		/// </summary>
		public static void InsertBubbleSuccess(InsertBubbleInfo insertBubbleInfo)
        {
			log.DebugFormat("[InsertBubbleSuccess] requested on thread:[{0}]", Thread.CurrentThread.ManagedThreadId);

			if(!ThisAddIn.PostToOutlookThread(() => {
				InsertBubbleSuccessOnOutlookThread(insertBubbleInfo);
			}))
            {
				log.Warn("[InsertBubbleSuccess] dispatch to Outlook thread unavailable - running inline");
				InsertBubbleSuccessOnOutlookThread(insertBubbleInfo);
			}
        }

		private static void InsertBubbleSuccessOnOutlookThread(InsertBubbleInfo insertBubbleInfo)
        {
			log.InfoFormat("[InsertBubbleSuccess] timestampIdentifier:[{0}] - url:[{1}] - roomId:[{2}] - returnCode:[{3}] - createdBubbles:[{4}] - maxBubbles:[{5}]", insertBubbleInfo.timestampIdentifier, insertBubbleInfo.url, insertBubbleInfo.roomId, insertBubbleInfo.returnCode, insertBubbleInfo.createdBubbles, insertBubbleInfo.maxBubbles);
			Inspector inspector = null;
			AppointmentItem appointmentItem = null;
			UserProperties userProperties = null;
			UserProperty userProperty = null;
			UserProperty userProperty2 = null;
			try
			{
				// Return code 2 still counts as success, but first shows a warning with the
				// created and maximum bubble counts filled into the label.
				if (insertBubbleInfo.returnCode == 2)
				{
					log.Warn("[InsertBubbleSuccess] warning");
					TopMostMessageBox.Show(String.Format(ThisAddIn.labels.GetProperty("LblMaxBubblesSoonReached"), insertBubbleInfo.createdBubbles, insertBubbleInfo.maxBubbles), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
				}
				
				// Null when no open or stored appointment holds the marker; the reply is then
				// dropped without any message.
				appointmentItem = FindPendingAppointment(insertBubbleInfo.timestampIdentifier, ref inspector);
				if (appointmentItem != null)
				{
					userProperties = appointmentItem.UserProperties;
					userProperty = userProperties["rainbowBubbleUrl"];

					// The appointment is the one that holds this request's marker, whether its
					// window is active, in the background or closed, so the URL is written only
					// to the appointment that started this request.
					if ((userProperty != null && userProperty.Value == insertBubbleInfo.timestampIdentifier))
					{
						// Once the marker is replaced by the real URL, InsertBubble returns early
						// for this appointment, and UpdateBubble and DeleteBubble act on it.
						userProperty.Value = insertBubbleInfo.url;
						log.DebugFormat("[InsertBubbleSuccess] replaced pending value [{0}] with url [{1}]", insertBubbleInfo.timestampIdentifier, insertBubbleInfo.url);

						//create user property for room Id
						userProperty2 = userProperties.Add("rainbowRoomId", OlUserPropertyType.olText, true, OlFormatText.olFormatTextText);
						// The stored room id is what UpdateBubble, DeleteBubble and
						// JoinBubbleFromInspector send in later requests.
						userProperty2.Value = insertBubbleInfo.roomId;

						//To save the user properties
						appointmentItem.Display();

						//Update calendar item
						UpdateCurrentCalendarWrapper();
					}
					else
					{
						// Reached when the found item's property no longer equals the marker, so
						// nothing is written.
						log.WarnFormat("[InsertBubbleSuccess] - expecting appointment with rainbowBubbleUrl value [{0}] but got appointment with value [{1}]", insertBubbleInfo.timestampIdentifier, userProperty == null ? "NULL" : userProperty.Value);
					}
				}
			}
			catch (Exception e)
			{
				log.Warn("[InsertBubbleSuccess] Exception: " + ToolboxUtil.SerializeException(e));
			}
			finally
			{
				ComExtensions.ReleaseComObject(appointmentItem);
				ComExtensions.ReleaseComObject(userProperties);
				ComExtensions.ReleaseComObject(userProperty);
				ComExtensions.ReleaseComObject(userProperty2);
				ComExtensions.ReleaseComObject(inspector);
			}
		}

		/// <summary>
		/// Handles a failed insert. It removes the marker so InsertBubble can run again for the
		/// appointment, then shows the max-bubbles label for return code 403620 or the generic
		/// insert error label otherwise. If no appointment holds the marker, no message is shown.
		/// </summary>
		public static void InsertBubbleError(InsertBubbleInfo insertBubbleInfo)
		{
			log.InfoFormat("[InsertBubbleError] timestampIdentifier:[{0}] - url:[{1}] - roomId:[{2}] - returnCode:[{3}]", insertBubbleInfo.timestampIdentifier, insertBubbleInfo.url, insertBubbleInfo.roomId, insertBubbleInfo.returnCode);
			Inspector inspector = null;
			AppointmentItem appointmentItem = null;
			UserProperties userProperties = null;
			UserProperty userProperty = null;
			try
			{
				appointmentItem = FindPendingAppointment(insertBubbleInfo.timestampIdentifier, ref inspector);
				
				if (appointmentItem != null)
				{
					userProperties = appointmentItem.UserProperties;
					userProperty = userProperties["rainbowBubbleUrl"];

					if ((userProperty != null && userProperty.Value == insertBubbleInfo.timestampIdentifier))
					{
						//remove pending userdata
						userProperty.Delete();
						// An appointment whose window is closed keeps the change only once saved.
						if (inspector == null) appointmentItem.Save();
						log.Debug("[InsertBubbleError] deleted user property rainbowBubbleUrl");
					}
                    else
                    {
						log.WarnFormat("[InsertBubbleError] - expecting appointment with rainbowBubbleUrl value [{0}] but got appointment with value [{1}]", insertBubbleInfo.timestampIdentifier, userProperty == null ? "NULL" : userProperty.Value);
					}


					if (insertBubbleInfo.returnCode == 403620)
					{
						log.Warn("[InsertBubbleError] Max bubbles reached");
						TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblMaxBubblesReached"), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
					}
					else
					{
						log.Warn("[InsertBubbleError] TODO need a label for popup");
						TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblInsertBubbleErrorPopup"), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
					}
				}
			}
			catch (Exception e)
			{
				log.Warn("[InsertBubbleError] Exception: " + ToolboxUtil.SerializeException(e));
			}
			finally
			{
				ComExtensions.ReleaseComObject(userProperty);
				ComExtensions.ReleaseComObject(appointmentItem);
				ComExtensions.ReleaseComObject(userProperties);
				ComExtensions.ReleaseComObject(inspector);
			}
		}

		/// <summary>
		/// Sends an update for an appointment that has a bubble; the calendar monitor calls it. An
		/// empty subject, or one built earlier from the default label, is first rebuilt from the
		/// start date and time and saved only if the text changed. Then, unless the URL is still a
		/// pending marker, it collects attendee addresses and sends an UpdateBubble action when the
		/// request differs from the last one sent.
		/// </summary>
		public static void UpdateBubble(AppointmentItem appointmentItem)
		{
			log.Info("[UpdateBubble]");
			try
			{
				String roomId = "";
				String rainbowBubbleUrl = GetRainbowBubbleUrl(appointmentItem, ref roomId);
				if (String.IsNullOrEmpty(rainbowBubbleUrl))
				{
					log.Debug("[UpdateBubble] no bubble inserted");
					return;
				}

				bool saveAppointment = false;
				
				//check if we need to set the default subject to the rainbow bubble
				String subject = appointmentItem.Subject;

				// This matches a whole subject made of the default subject label followed by
				// bracketed text. A subject that was generated earlier is therefore regenerated when
				// the start time changes.
				Regex regex = new Regex("^" + Regex.Escape(ThisAddIn.labels.GetProperty("LblDefaultBubbleSubject")) + " \\[.*\\]$");
				// With a label of Meeting, the subject Meeting [a - b] matches, while Meeting
				// notes and Meeting [a] extra do not, so subjects the user typed are left alone.
				if (String.IsNullOrEmpty(subject) || regex.IsMatch(subject))
                {
					String originalSubject = appointmentItem.Subject;
					log.Debug("[UpdateBubble] subject empty or default subject: setting/updating default subject");
					// Date and time use the current culture's short formats, and the regex accepts
					// any bracketed text, so subjects built under another format are still
					// recognised.
					subject = ThisAddIn.labels.GetProperty("LblDefaultBubbleSubject") + " [" + appointmentItem.Start.ToShortDateString() + " - " + appointmentItem.Start.ToShortTimeString() + "]";
					// Comparing first means an unchanged subject leads to no Save, so the item is
					// not modified again on every update.
					if (!subject.Equals(originalSubject))
					{
						appointmentItem.Subject = subject;
						saveAppointment = true;
					}
				}

				//save the appointment
				if (saveAppointment)
				{
					appointmentItem.Save();
					log.Debug("[UpdateBubble] appointment saved as subject and/or location modified");
				}

				// A pending marker means no room exists yet, so the subject may be set but no
				// update is sent.
				if (rainbowBubbleUrl.StartsWith("PENDING"))
				{
					log.Debug("[UpdateBubble] bubble creation pending...");
					return;
				}
				
				//update the bubble
				InsertBubbleInfo insertBubbleInfo = null;
				// When participants are not included, insertBubbleInfo stays null and no update
				// request is sent.
				if (ThisAddIn.insertBubbleWithParticipants)
				{
					List<String> emails = new List<String>();
					Recipients recipients = null;
					// A failure while reading recipients is logged and leaves insertBubbleInfo
					// null, so nothing is sent.
					try
					{
						recipients = appointmentItem.Recipients;
						foreach (Recipient recipient in recipients)
						{
							String email = ToolboxOutlook.GetSMTPAddressForRecipient(recipient);
							// The user's own address is excluded, compared without regard to case.
							// Recipients with no SMTP address are skipped.
							if (!String.IsNullOrEmpty(email) && !email.Equals(ThisAddIn.userEmailAddress, StringComparison.InvariantCultureIgnoreCase))
							{
								emails.Add(email);
							}
						}
						if (insertBubbleInfo == null) insertBubbleInfo = new InsertBubbleInfo();
						insertBubbleInfo.emails = emails;
						// The bubble URL travels in the timestampIdentifier field, and url stays
						// null, so IsRequestInfoEqual compares null with null for it.
						insertBubbleInfo.timestampIdentifier = rainbowBubbleUrl;
						insertBubbleInfo.roomId = roomId;
						insertBubbleInfo.subject = subject;
					}
					catch (Exception e)
					{
						log.Warn("[UpdateBubble] Exception: " + ToolboxUtil.SerializeException(e));
					}
					finally
					{
						ComExtensions.ReleaseComObject(recipients);
					}
				}
				
				if (insertBubbleInfo != null)
				{
					// The request is remembered only after it is sent. A later identical request
					// for the same room is skipped until a different request goes out.
					if (lastInsertBubbleInfo == null || !insertBubbleInfo.IsRequestInfoEqual(lastInsertBubbleInfo)) {
						String jsonData = insertBubbleInfo.ToJson();
						ThisAddIn.Action.PerformAction(ToolboxAction.Type.UpdateBubble, "", jsonData);
						lastInsertBubbleInfo = insertBubbleInfo;
					}
				}

			}
			catch (Exception e)
			{
				log.Warn("[UpdateBubble] Exception: " + ToolboxUtil.SerializeException(e));
			}
		}

		/// <summary>
		/// An update reply only produces a warning on return code 2; the appointment is not
		/// touched.
		/// </summary>
		public static void UpdateBubbleSuccess(InsertBubbleInfo insertBubbleInfo)
		{
			log.InfoFormat("[UpdateBubbleSuccess] - roomId:[{0}]", insertBubbleInfo.roomId);
			if (insertBubbleInfo.returnCode == 2)
			{
				log.Warn("[UpdateBubbleSuccess] warning");
				TopMostMessageBox.Show(String.Format(ThisAddIn.labels.GetProperty("LblMaxBubblesSoonReached"), insertBubbleInfo.createdBubbles, insertBubbleInfo.maxBubbles), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
			}
		}

		/// <summary>
		/// Chooses between the same two labels as InsertBubbleError, on return code 403620 versus
		/// any other code, without touching the appointment.
		/// </summary>
		public static void UpdateBubbleError(InsertBubbleInfo insertBubbleInfo)
		{
			log.DebugFormat("[UpdateBubbleError] - roomId:[{0}]", insertBubbleInfo.roomId);
			if (insertBubbleInfo.returnCode == 403620)
			{
				log.Warn("[UpdateBubbleError] Max bubbles reached");
				TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblMaxBubblesReached"), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
			}
			else
			{
				log.Warn("[UpdateBubbleError] TODO need a label for popup");
				TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblInsertBubbleErrorPopup"), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
			}
		}

		/// <summary>
		/// Null until DeleteBubble has sent a request.
		/// </summary>
		public static String LastDeleteBubbleUrl()
		{
			return lastDeleteBubbleUrl;
		}

		/// <summary>
		/// Sends a delete request for the room id stored on the appointment whenever it has any
		/// bubble URL, including a pending marker. A repeat for the same room id as the last
		/// request sent is suppressed. If no room id property exists, roomId stays empty and the
		/// request carries an empty room id.
		/// </summary>
		public static void DeleteBubble(AppointmentItem appointmentItem)
		{
			log.Debug("[DeleteBubble]");
			try
			{
				String roomId = "";
				String rainbowBubbleUrl = GetRainbowBubbleUrl(appointmentItem, ref roomId);
				if (String.IsNullOrEmpty(rainbowBubbleUrl))
				{
					log.Debug("[DeleteBubble] no bubble inserted");
					return;
				}

				DeleteBubbleInfo deleteBubbleInfo = new DeleteBubbleInfo();
				deleteBubbleInfo.roomId = roomId;

				if (lastDeleteBubbleInfo == null || !deleteBubbleInfo.IsRequestInfoEqual(lastDeleteBubbleInfo)) { 
					
					String jsonData = deleteBubbleInfo.ToJson();
					ThisAddIn.Action.PerformAction(ToolboxAction.Type.DeleteBubble, "", jsonData);

					lastDeleteBubbleInfo = deleteBubbleInfo;
					lastDeleteBubbleUrl = rainbowBubbleUrl;
				}

			}
			catch (Exception e)
			{
				log.Warn("[DeleteBubble] Exception: " + ToolboxUtil.SerializeException(e));
			}
		}

		/// <summary>
		/// Success is only logged; the appointment's bubble properties are not cleared here.
		/// </summary>
		public static void DeleteBubbleSuccess(DeleteBubbleInfo deleteBubbleInfo)
		{
			log.InfoFormat("[DeleteBubbleSuccess] - roomId:[{0}]", deleteBubbleInfo.roomId);
		}

		/// <summary>
		/// Every delete failure shows the same label, whatever the return code.
		/// </summary>
		public static void DeleteBubbleError(DeleteBubbleInfo deleteBubbleInfo)
		{
			log.DebugFormat("[DeleteBubbleError] - roomId:[{0}]", deleteBubbleInfo.roomId);
			log.Warn("[DeleteBubbleError] TODO need a label for popup");
			TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblDeleteBubbleErrorPopup"), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
		}

		/// <summary>
		/// Joins the bubble whose room id is stored on the appointment in the active inspector.
		/// Subject and timestamp go out empty because only the room id identifies the bubble. A
		/// missing or empty room id, as while an insert is still pending, only logs a warning.
		/// </summary>
		public static void JoinBubbleFromInspector()
		{
			log.Info("[JoinBubbleFromInspector]");
			Inspector inspector = null;
			AppointmentItem appointmentItem = null;
			UserProperties userProperties = null;
			UserProperty userProperty = null;
			try
			{
				inspector = Globals.ThisAddIn.Application.ActiveInspector();
				appointmentItem = (AppointmentItem)inspector.CurrentItem;
				userProperties = appointmentItem.UserProperties;
				userProperty = userProperties["rainbowRoomId"];
				if (userProperty != null && !String.IsNullOrEmpty((String)userProperty.Value))
				{
					InsertBubbleInfo insertBubbleInfo = new InsertBubbleInfo();
					insertBubbleInfo.subject = "";
					insertBubbleInfo.timestampIdentifier = "";
					insertBubbleInfo.roomId = (String)userProperty.Value;
					String jsonData = insertBubbleInfo.ToJson();
					ThisAddIn.Action.PerformAction(ToolboxAction.Type.JoinBubble, "", jsonData);
				}else
                {
					log.Warn("[JoinBubbleFromInspector] invalid roomId");					
				}

			}
			catch (Exception e)
			{
				log.ErrorFormat("[JoinBubbleFromInspector] Exception Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
			}
			finally
			{
				ComExtensions.ReleaseComObject(userProperty);
				ComExtensions.ReleaseComObject(userProperties);
				ComExtensions.ReleaseComObject(appointmentItem);
				ComExtensions.ReleaseComObject(inspector);
			}
		}

		/// <summary>
		/// Asks for a new bubble built from a subject, the creator and the recipients, without
		/// linking it to any appointment. Each early exit shows a message box instead of sending a
		/// request.
		/// </summary>
		public static void AskToCreateBubble(String subject, String emailCreator, Recipients recipients)
		{
			log.InfoFormat("[AskToCreateBubble] - subject=[{0}] emailCreator=[{1}]", ToolboxUtil.LogFirstAndLastCharacter(subject), ToolboxUtil.LogEmail(emailCreator));
			List<String> recipientsEmail = new List<String>();
			try
			{
				if (String.IsNullOrEmpty(subject))
				{
					TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblNoSubjectBubble"), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
					return;
				}
				//replace some caracters 
				subject = subject.Replace("\"", "'");

				if (recipients == null)
				{
					TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblNoMembersBubble"), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
					return;
				}
				// Recipients are resolved before their SMTP addresses are read in the loop below.
				recipients.ResolveAll();
				foreach (Recipient recipient in recipients)
				{
					String recipientEmail = ToolboxOutlook.GetSMTPAddressForRecipient(recipient);
					if (!String.IsNullOrEmpty(recipientEmail) && !recipientEmail.Equals(ThisAddIn.userEmailAddress, StringComparison.InvariantCultureIgnoreCase))
					{
						recipientsEmail.Add(recipientEmail);
					}
				}

				// The creator is added only when not already listed. This Contains check is
				// case-sensitive, unlike the self-exclusion above.
				String creatorEmail = ToolboxOutlook.GetSMTPEmailAddress(emailCreator);
				if (!recipientsEmail.Contains(creatorEmail)) recipientsEmail.Add(creatorEmail);
				
				// Example: recipients a and the user give [a], and adding creator c gives [a, c]
				// with count 2, which passes. If the creator were a, the list would stay [a] and
				// the request would be refused.
				if (recipientsEmail.Count < 2)
				{
					TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblNoMembersBubble"), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
					return;
				}

				// This marker goes only into the request; no appointment property records it, so
				// the create handlers look nothing up.
				var timestampIdentifier = DateTime.Now.Ticks.ToString();
				String pendingIdentifier = "PENDING_" + timestampIdentifier;

				CreateBubbleInfo createBubbleInfo = new CreateBubbleInfo()
				{
					subject = subject,
					timestampIdentifier = pendingIdentifier,
					emails = recipientsEmail
				};
				String jsonData = createBubbleInfo.ToJson();
				log.DebugFormat("[AskToCreateBubble] - emails:[{0}]", ToolboxUtil.LogEmails(recipientsEmail));
				ThisAddIn.Action.PerformAction(ToolboxAction.Type.CreateBubble, "", jsonData);

			}
			catch (Exception ex)
			{
				log.ErrorFormat("[AskToCreateBubble] - Exception:{0}", ToolboxUtil.SerializeException(ex));
			}
		}

		/// <summary>
		/// Only return code 2 produces a visible warning.
		/// </summary>
		public static void CreateBubbleSuccess(CreateBubbleInfo createBubbleInfo)
		{
			log.InfoFormat("[CreateBubbleSuccess] - returnCode:[{0}]", createBubbleInfo.returnCode);
			if (createBubbleInfo.returnCode == 2)
			{
				log.Warn("[CreateBubbleSuccess] warning");
				TopMostMessageBox.Show(String.Format(ThisAddIn.labels.GetProperty("LblMaxBubblesSoonReached"), createBubbleInfo.createdBubbles, createBubbleInfo.maxBubbles), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
			}
		}

		/// <summary>
		/// Here return code 2 selects the max-bubbles-reached label, and any other code shows the
		/// generic insert error label.
		/// </summary>
		public static void CreateBubbleError(CreateBubbleInfo createBubbleInfo)
		{
			log.InfoFormat("[CreateBubbleError] - returnCode:[{0}]", createBubbleInfo.returnCode);
			if (createBubbleInfo.returnCode == 2)
			{
				log.Warn("[CreateBubbleError] Max bubbles reached");
				TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblMaxBubblesReached"), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
			}
			else
			{
				log.Warn("[CreateBubbleError] TODO need a label for popup");
				TopMostMessageBox.Show(ThisAddIn.labels.GetProperty("LblInsertBubbleErrorPopup"), "Rainbow", MessageBoxIcon.Exclamation, MessageBoxButtons.OK);
			}
		}

		#region Rainbow Bubble Helper

		/// <summary>
		/// The appointment that holds the pending marker: in its window, active or not, else in the
		/// default calendar once its window is closed; null when no appointment holds it.
		/// inspector is set to the window it was found in.
		/// </summary>
		private static AppointmentItem FindPendingAppointment(String pendingIdentifier, ref Inspector inspector)
		{
			// A null room id tells GetRainbowBubbleUrl to skip the room id property.
			String noRoomId = null;
			// Open windows are searched first, so an item being edited is matched in its live
			// copy. The matching inspector and item are returned unreleased for the caller to
			// release, while non-matching ones are released as the loop goes.
			foreach (Inspector open in Globals.ThisAddIn.Application.Inspectors)
			{
				AppointmentItem item = open.CurrentItem as AppointmentItem;
				if (item != null && GetRainbowBubbleUrl(item, ref noRoomId) == pendingIdentifier)
				{
					inspector = open;
					return item;
				}
				ComExtensions.ReleaseComObject(item);
				ComExtensions.ReleaseComObject(open);
			}
			MAPIFolder calendar = null;
			try
			{
				calendar = Globals.ThisAddIn.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
				// Items.Find with a filter on the user property returns the first stored item with
				// exactly this value, or null, which the cast also gives for a non-appointment
				// match.
				return calendar.Items.Find("[rainbowBubbleUrl] = '" + pendingIdentifier + "'") as AppointmentItem;
			}
			finally
			{
				ComExtensions.ReleaseComObject(calendar);
			}
		}

		/// <summary>
		/// Returns the rainbowBubbleUrl value, or an empty string when the property is absent or
		/// reading fails. When roomId is passed non-null, the rainbowRoomId value is also copied
		/// into it if that property exists; otherwise roomId keeps the value passed in.
		/// </summary>
		private static String GetRainbowBubbleUrl(AppointmentItem appointmentItem, ref String roomId)
		{
			UserProperties userProperties = null;
			UserProperty userProperty = null;
			UserProperty userProperty2 = null;
			String rainbowBubbleUrl = "";
			
			try
			{
				userProperties = appointmentItem.UserProperties;
				userProperty = userProperties["rainbowBubbleUrl"];
				if (userProperty != null)
				{
					rainbowBubbleUrl = (String)userProperty.Value;
					
				}
				if (roomId != null)
				{
					userProperty2 = userProperties["rainbowRoomId"];
					if (userProperty2 != null)
					{
						roomId = (String)userProperty2.Value;
					}
				}
			}
			catch (Exception e)
			{
				log.Warn("[GetRainbowBubbleUrl] Exception: " + ToolboxUtil.SerializeException(e));
			}
			finally
			{
				ComExtensions.ReleaseComObject(userProperty2);
				ComExtensions.ReleaseComObject(userProperty);
				ComExtensions.ReleaseComObject(userProperties);
			}
			return rainbowBubbleUrl;
		}

		/// <summary>
		/// Reports whether the subject differs from the copy kept in rainbowPrevSubject and updates
		/// that copy. The first call on an item creates the property and reports true. The item is
		/// not saved here.
		/// </summary>
		private static bool HasRainbowSubjectChanged(AppointmentItem appointmentItem)
		{
			UserProperties userProperties = null;
			UserProperty userProperty = null;
			bool hasSubjectChanged = false;

			try
			{
				userProperties = appointmentItem.UserProperties;
				userProperty = userProperties["rainbowPrevSubject"];
				if (userProperty != null)
				{
					if (!((string)userProperty.Value).Equals(appointmentItem.Subject))
					{
						hasSubjectChanged = true;
						userProperty.Value = appointmentItem.Subject;
					}
				}
                else
                {
					//create user property to save current subject
					hasSubjectChanged = true;
					userProperty = userProperties.Add("rainbowPrevSubject", OlUserPropertyType.olText, true, OlFormatText.olFormatTextText);
					userProperty.Value = appointmentItem.Subject;
				}
			}
			catch (Exception e)
			{
				log.Warn("[HasRainbowSubjectChanged] Exception: " + ToolboxUtil.SerializeException(e));
			}
			finally
			{
				ComExtensions.ReleaseComObject(userProperty);
				ComExtensions.ReleaseComObject(userProperties);
			}
			return hasSubjectChanged;
		}

		#endregion


		/// <summary>
		/// Creates the calendar monitor only once, and later calls return immediately. The folder
		/// reference is released after the monitor has been built from it.
		/// </summary>
		public static void MonitorCalendarFolder()
		{
			log.Debug("[MonitorCalendarFolder]");
			if (calendarMonitor != null) return;

			Folder oFolder = null;
			try
			{
				NameSpace nameSpace = Globals.ThisAddIn.Application.Session;
				oFolder = (Folder)nameSpace.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderCalendar);
				calendarMonitor = new OutlookFolderMonitor<AppointmentItem>(nameSpace, oFolder);
				calendarMonitor.ItemModified += CalendarMonitor_ItemModified;
			}
			finally
			{
				ComExtensions.ReleaseComObject(oFolder);
			}
		}

		/// <summary>
		/// Reacts to a modified calendar item. Only appointments whose organizer entry ID equals
		/// the current user's, and which carry a non-empty URL or pending marker, go on to
		/// UpdateBubble. A null organizer entry makes the ID comparison throw, which is logged.
		/// </summary>
		private static void CalendarMonitor_ItemModified(object sender, GenericEventArgs<AppointmentItem> eventArg)
		{
			log.Debug("[CalendarMonitor_ItemModified]");
			AppointmentItem appointmentItem = null;
			UserProperties userProperties = null;
			UserProperty userProperty = null;
			AddressEntry sessionUserAddressEntry = null;
			AddressEntry appointmentItemOrganizerEntry = null;
			if (eventArg == null) return;
			if (eventArg.Value == null) return;
			try
			{
				appointmentItem = eventArg.Value;

				
				sessionUserAddressEntry = Globals.ThisAddIn.Application.Session.CurrentUser.AddressEntry;
				appointmentItemOrganizerEntry = appointmentItem.GetOrganizer();
				bool organizedByUs =  appointmentItemOrganizerEntry.ID == sessionUserAddressEntry.ID;
				log.DebugFormat("[CalendarMonitor_ItemModified] the appointmentItem is {0}organized by us", (organizedByUs ? "" : "not "));

				userProperties = appointmentItem.UserProperties;
				if (organizedByUs){ 
					userProperty = userProperties["rainbowBubbleUrl"];
					if (userProperty != null && !String.IsNullOrEmpty((String)userProperty.Value))
					{
						log.DebugFormat("[CalendarMonitor_ItemModified] - updating bubble with url [{0}]", userProperty.Value);
						UpdateBubble(appointmentItem);
					}
				}
			}
			catch (Exception e)
			{
				log.Warn("[CalendarMonitor_ItemModified] Exception: " + ToolboxUtil.SerializeException(e));
			}
			finally
			{
				ComExtensions.ReleaseComObject(appointmentItem);
				ComExtensions.ReleaseComObject(userProperties);
				ComExtensions.ReleaseComObject(userProperty);
				ComExtensions.ReleaseComObject(sessionUserAddressEntry);
				ComExtensions.ReleaseComObject(appointmentItemOrganizerEntry);
			}
		}
	}
}
