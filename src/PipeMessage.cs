namespace OutlookAddIn2010
{
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;

	/// <summary>
	/// Builds outgoing pipe messages and parses incoming ones. Each message is wrapped in
	/// MESSAGE_START/MESSAGE_END, and an empty wrapper is a keep-alive ping.
	/// </summary>
	internal class PipeMessage
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Values travel as their names (ToString and Enum.Parse), so renaming a member changes the
		/// wire text. The -1 start makes STATUS equal 0.
		/// </summary>
		public enum ActionType
		{
			ACTION_UNKNOWN = 0 - 1,
			// Current Outlook user status
			STATUS,
			// Current permissions description
			PERMISSIONS,
			// Current OUTLOOK users group size
			OUTLOOK_USERS_COUNT,
			// Clear OUTLOOK users list
			CLEAR_OUTLOOK_USERS,
			// Users list
			USERS_LIST,
			// User removed
			USER_REMOVED,
			// User updated (status, etc...)
			USER_UPDATED,
			// Start IM action
			START_IM,
			// Start WebRTC audio action
			START_WEB_RTC_AUDIO,
			// Start WebRTC audio/video action
			START_WEB_RTC_VIDEO,
			// Start WebRTC sharing only action
			START_WEB_RTC_SHARING_ONLY,
			// Start WebRTC audio with sharing action
			START_WEB_RTC_SHARING_WITH_AUDIO,
			// Start audio (iotum) action
			START_AUDIO, 
			// Create a new bubble
			CREATE_BUBBLE,
			// Insert a new bubble
			INSERT_BUBBLE,
			// Insert a new bubble URL
			INSERT_BUBBLE_URL,
			// Insert a new bubble error
			INSERT_BUBBLE_ERROR,
			// Update an existing bubble
			UPDATE_BUBBLE,
			// Update an existing bubble was successful
			UPDATE_BUBBLE_SUCCESS,
			// Update an existing bubble was unsuccessful
			UPDATE_BUBBLE_ERROR,
			// Delete an existing bubble
			DELETE_BUBBLE,
			// Delete an existing bubble was successful
			DELETE_BUBBLE_SUCCESS,
			// Delete an existing bubble was unsuccessful
			DELETE_BUBBLE_ERROR,
			// Create a new bubble was successful
			CREATE_BUBBLE_SUCCESS,
			// Create a new bubble was unsuccessful
			CREATE_BUBBLE_ERROR,
			// Join a bubble
			JOIN_BUBBLE
		};

		/// <summary>
		/// Parsed by name through ParseUserStatus, so member names are part of the protocol.
		/// </summary>
		public enum UserStatus
		{
			USER_STATUS_UNKNOWN = 0 - 1,
			// Outlook Add-In is closing
			CLOSING,
			// User logout
			LOGOUT,
			// User login
			LOGIN,
			// User is in conversation (for web RTC audio)
			IN_CONVERSATION_WEB_RTC_AUDIO,
			// User is in conversation (for web RTC video)
			IN_CONVERSATION_WEB_RTC_VIDEO,
			// User is in conversation (for Desktop application: IOTUM audio)
			IN_CONVERSATION_AUDIO,
			// User is in conference (for web RTC conf)
			IN_CONFERENCE_WEB_RTC,
			// User is not in conversation
			NOT_IN_CONVERSATION,
			// User permissions are not allowed
			NOT_ALLOWED
		};

		public const string MESSAGE_START = "<message>";
		public const string MESSAGE_END = "</message>";

		// <message><connection sessionID="session-id" client="Outlook" account="account-address" email="email-address" version="product-version"/></message>
		public static string GetConnectionMessage(string sessionID, string client, string account, string email, string version)
		{
			return string.Format("{0}<connection sessionID=\"{1}\" client=\"{2}\" account=\"{3}\" email=\"{4}\" version=\"{5}\"/>{6}",
									MESSAGE_START, sessionID, client, account, email, version, MESSAGE_END);
		}

		// <message><action sessionID="session-id" type="action-type" param="action-type-param" />DATA</message>
		public static string GetActionMessage(string sessionID, PipeMessage.ActionType action, string param, string data = "")
		{
			return string.Format("{0}<action sessionID=\"{1}\" type=\"{2}\" param=\"{3}\" />{4}{5}", 
				MESSAGE_START, sessionID, action.ToString(), param, data, MESSAGE_END);
		}

		/// <summary>
		/// Returns true only when a session tag carries a non-empty sessionID. domainName may still
		/// come back empty.
		/// </summary>
		public static bool IsSessionMessage(string message, ref string sessionID, ref string domainName)
		{
			if (message.Contains("<session"))
			{
				sessionID = GetValueOfToken(message, "sessionID");
				domainName = GetValueOfToken(message, "domainName");
				return !string.IsNullOrEmpty(sessionID);
			}
			return false;
		}

		// <connectionResult sessionID="session-id" result="result-value"/>
		public static bool IsConnectionResultMessage(string message, ref bool connected)
		{
			// The result text must be "True" or "False" (any case). Other text, including empty,
			// makes Convert.ToBoolean throw to the caller.
			if (message.Contains("<connectionResult"))
			{
				string resultStr = GetValueOfToken(message, "result");
				connected = Convert.ToBoolean(resultStr);
				return true;
			}

			// The out values are reset on a non-matching message, so callers can test them without
			// clearing them first.
			connected = false;
			return false;
		}

		public static bool IsActionResultOrEventMessage(string message, ref ActionType action, ref string param)
		{
			// Action results and events share one layout, so both are parsed the same way. An
			// unknown type name yields false.
			if (message.Contains("<actionResult") || message.Contains("<event"))
			{
				string actionStr = GetValueOfToken(message, "type");
				param = GetValueOfToken(message, "param");
				action = ParseActionType(actionStr);
				return action != ActionType.ACTION_UNKNOWN;
			}

			action = ActionType.ACTION_UNKNOWN;
			param = "";
			return false;
		}

		private static string LogMessage(string message)
		{
			// Short messages are logged whole. Longer ones keep the first 100 and last 50
			// characters plus the length, e.g. a 300-char message logs 150 chars + "... -
			// [length:300]".
			if (message.Length < 255)
			{
				return message;
			}

			return message.Substring(0, 100) + "..." + message.Substring(message.Length - 50) + " - [length:" + message.Length + "]";
		}

		/// <summary>
		/// Splits one whole message off the front of the received text. The remainder goes to
		/// messageBuffer, to be prepended to the next read. Returns false for pings and partial
		/// input, even though the ping is still consumed. Example:
		/// "&lt;message&gt;&lt;/message&gt;&lt;message&gt;a" gives validMessage
		/// "&lt;message&gt;&lt;/message&gt;", buffer "&lt;message&gt;a", result false.
		/// </summary>
		public static bool IsValidMessage(string message, string sessionID, ref string validMessage, ref string messageBuffer)
		{
			bool result = false;

			log.DebugFormat("[IsValidMessage] message:[{0}]", LogMessage(message));

			// Check message syntax

			// message should start with "<message>"
			if (message.Length < MESSAGE_START.Length)
			{
				// A fragment such as "<mess" is kept for the next read. Any other short text
				// leaves both ref values untouched.
				if (MESSAGE_START.StartsWith(message))
				{
					log.Debug("[IsValidMessage] message starts with begining of MESSAGE_START (unfinished message)");
					validMessage = "";
					messageBuffer = message;
				}
			}
			else if (message.StartsWith(MESSAGE_START))
			{
				log.Debug("[IsValidMessage] message starts with MESSAGE_START");

				// Search MESSAGE_END marker
				int end = message.IndexOf(MESSAGE_END);

				// Search MESSAGE_START marker (must be the begining of a message)
				int foundStart = message.Substring(MESSAGE_START.Length).IndexOf(MESSAGE_START);
				// foundStart is relative to the text after the first marker. A second start before
				// the end means the first message is incomplete, so it is dropped and parsing
				// restarts at the newer one.
				if ((foundStart > 0) && (foundStart < end))
				{
					message = message.Substring(MESSAGE_START.Length + foundStart);
					end = message.IndexOf(MESSAGE_END);
					log.WarnFormat("[IsValidMessage] found another MESSAGE_START before MESSAGE_END.");
				}

				if (end > 0)
				{
					log.DebugFormat("[IsValidMessage] message contains MESSAGE_END position:[{0}]", end);
					// Extract valid message
					validMessage = message.Substring(0, end + MESSAGE_END.Length);
					// Extract remaining buffer
					if (end + MESSAGE_END.Length == message.Length)
					{
						messageBuffer = "";
					}
					else
					{
						messageBuffer = message.Substring(end + MESSAGE_END.Length, message.Length - (end + MESSAGE_END.Length));
					}

					// Pings are split off like any message but are not reported as valid.
					result = !IsPingMessage(validMessage);
				}
				else
				{
					log.Debug("[IsValidMessage] no MESSAGE_END tag (unfinished message)");
					// Not a valid message
					validMessage = "";
					messageBuffer = message;
				}
			}
			else
			{
				// Text not starting with the marker cannot be resynchronised, so the whole buffer
				// is discarded.
				log.ErrorFormat("[IsValidMessage] message does not start with {0} : message:[{1}] validMessage:[{2}] messageBuffer:[{3}]", MESSAGE_START, message, validMessage, messageBuffer);
				// Not a valid message
				validMessage = "";
				messageBuffer = "";
			}

			log.DebugFormat("[IsValidMessage] result:[{0}] validMessage:[{1}] messageBuffer:[{2}]", result, LogMessage(validMessage), LogMessage(messageBuffer));

			return result;
		}

		public static bool IsMessageHasValidSessionID(string message, string sessionID)
		{
			// With no session yet, every message is accepted.
			if (string.IsNullOrEmpty(sessionID))
			{
				return true;
			}

			return message.Contains(string.Format("sessionID=\"{0}\"", sessionID));
		}

		public static bool IsPingMessage(string message)
		{
			return message == string.Format("{0}{1}", MESSAGE_START, MESSAGE_END);
		}

		public static ActionType ParseActionType(string param)
		{
			// Parse using enum name
			try
			{
				// Enum.Parse also accepts numeric strings, and it throws on null or unknown names.
				// Those cases map to ACTION_UNKNOWN.
				return (ActionType)Enum.Parse(typeof(ActionType), param);
			}
			catch (Exception e)
			{
				log.ErrorFormat("[ParseActionType] - param:[{0}] - Global try/catch:\r\n{1}", param, ToolboxUtil.SerializeException(e));
				return ActionType.ACTION_UNKNOWN;
			}
		}

		public static UserStatus ParseUserStatus(string param)
		{
			try
			{
				// Parse using enum name
				return (UserStatus)Enum.Parse(typeof(UserStatus), param);
			}
			catch (Exception e)
			{
				log.ErrorFormat("[ParseUserStatus] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
				return UserStatus.USER_STATUS_UNKNOWN;
			}
		}

		public static void ParsePermissions(string param, ref Dictionary<ActionType, bool> mediaPermissions, ref bool withMediaPermissions, ref bool domainRestriction, ref List<string> domainsList, ref bool userRestriction)
		{
			withMediaPermissions = false;

			// Media permissions
			bool permission;
			var actionIndex = 0;
			// Walks the dictionary by index instead of foreach, because assigning entries while
			// enumerating would throw. Only keys already present are read from param.
			while (actionIndex < mediaPermissions.Count)
			{
				var mediaPermission = mediaPermissions.ElementAt(actionIndex);
				// A missing media key means not allowed. A missing domainRestriction means
				// restricted.
				var permissionStr = GetValueOfPermissionToken(param, mediaPermission.Key.ToString(), "false");
				permission = Convert.ToBoolean(permissionStr);

				if (permission)
					withMediaPermissions = true;

				log.DebugFormat("[ParsePermissions] permission - key:[{0}] - value:[{1}]", mediaPermission.Key, permission);
				mediaPermissions[mediaPermission.Key] = permission;
				actionIndex++;
			}

			// Domain restriction
			var restrictionStr = GetValueOfPermissionToken(param, "domainRestriction", "true");
			domainRestriction = Convert.ToBoolean(restrictionStr);

			// Domains list restriction
			var domainListStr = GetValueOfPermissionToken(param, "domainsList", "");
			// The list is the bracketed value split on ';', with duplicates and empty parts
			// removed; a missing key gives an empty list.
			domainsList = new List<string>(domainListStr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)).Distinct().ToList();

			// User restriction
			var userRestrictionStr = GetValueOfPermissionToken(param, "userRestriction", "false");
			userRestriction = Convert.ToBoolean(userRestrictionStr);
		}

		public static bool ParseUsersList(string json)
		{
			try
			{
				// Parse json
				var jsonResult = JToken.Parse(json);

				// Only a JSON array is accepted. Entries that fail to deserialize are skipped
				// without failing the whole list.
				if (jsonResult.Type == JTokenType.Array)
				{
					var jsonArray = (JArray)jsonResult;
					for (int i = 0; i < jsonArray.Count; i++)
					{
						var jsonUser = jsonArray[i];

						UserDetails ud = new UserDetails();
						if (ParseUserDetails(jsonUser.ToString(), ref ud))
						{
							ThisAddIn.usersPool.UpdateUserDetails(ud);
						}

					}

					return true;
				}
			}
			catch (Exception e)
			{
				log.ErrorFormat("[ParseUsersList] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
			}

			return false;
		}

		public static int ParseOutlookUsersCount(string json)
		{
			int count = 0;
			try
			{
				// Parse json
				var jsonResult = JToken.Parse(json);

				// A missing nbOutlookContacts yields 0, the same as a parse failure.
				var jsonCount = jsonResult["nbOutlookContacts"];
				if (jsonCount != null)
				{
					count = (int)jsonCount;
				}
			}
			catch (Exception e)
			{
				log.ErrorFormat("[ParseOutlookUsersCount] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
				return 0;
			}

			return count;
		}

		public static bool ParseUserDetails(string json, ref UserDetails userDetails)
		{
			try
			{
				// Parse json
				userDetails = JsonConvert.DeserializeObject<UserDetails>(json);
			}
			catch (Exception e)
			{
				log.ErrorFormat("[ParseUserDetails] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
				return false;
			}

			return true;
		}

		// Extract token value from <token="value"> using token research.
		public static string GetValueOfToken(string msg, string token)
		{
			string result = "";

			string tag = token + "=\"";
			int startPosition = msg.IndexOf(tag);
			// Expects the token after the first character, which holds for messages starting with
			// '<'. A missing token or closing quote yields "".
			if (startPosition > 0)
			{
				startPosition += tag.Length;
				int endPosition = msg.IndexOf("\"", startPosition);
				if (endPosition > 0)
				{
					result = msg.Substring(startPosition, endPosition - startPosition);
				}
			}

			return result;
		}

		public static string GetMessageData(string message)
		{
			string bodyValue = "";
			// The data is everything after the first "/>" with the trailing MESSAGE_END length cut
			// off. The message must therefore end with that marker.
			int startPosition = message.IndexOf("/>");
			if (startPosition > -1)
			{
				bodyValue = message.Substring(startPosition + 2);
				bodyValue = bodyValue.Substring(0, bodyValue.Length - MESSAGE_END.Length);
			}
			return bodyValue;
		}

		// Extract permission token value
		public static string GetValueOfPermissionToken(string msg, string token, string defaultValue)
		{
			string result = defaultValue;

			string tag = token + ":";
			string separator = ";";
			int startPosition = msg.IndexOf(tag);
			if (startPosition > -1)
			{
				startPosition += tag.Length;

				// value begin with '['
				if (msg.Substring(startPosition, 1) == "[")
				{
					startPosition++;
					separator = "]";
				}

				int endPosition = msg.IndexOf(separator, startPosition);
				if (endPosition > 0)
				{
					result = msg.Substring(startPosition, endPosition - startPosition);
				}
			}

			return result;
		}
	}
}
