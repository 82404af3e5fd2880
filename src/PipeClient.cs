/*
 * Connects this add-in to a local named pipe served by a companion desktop process, reads messages
 * from it in a loop, and turns them into state held here and into events for the rest of the
 * add-in. Connect either starts the companion process (only after ForceRainbowAndPipeConnection)
 * or opens the pipe; once connected, StartReading posts a read, and PipeReadCallback decodes the
 * bytes, splits them into messages through PipeMessage, handles each message by its action, then
 * calls StartReading again. Two timers drive recovery: timerConnection retries through
 * CheckRainbowAndPipeConnection, which closes and reconnects, and timerPipeAlive sends an empty
 * message every five seconds so a broken pipe is noticed. Status, permission, session and user
 * messages update fields and raise events, and user created/updated events are held back and
 * merged by two-second one-shot timers. The read callback and the timer callbacks run on
 * thread-pool threads, so the fields here are shared across threads.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Pipes;
using System.Threading;
using System.IO;

namespace OutlookAddIn2010
{
    /// <summary>
    /// Owns one pipe connection at a time; the fields below are the shared state between Connect,
    /// the read loop, the timers and the public getters.
    /// </summary>
    internal class PipeClient
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raised only when the new status differs from the last status that was raised; see
        /// RaiseUserStatusChanged.
        /// </summary>
        public event EventHandler UserStatusChanged;
        /// <summary>
        /// Raised only when at least one of the five tracked media permissions differs from the
        /// last raised snapshot.
        /// </summary>
        public event EventHandler PermissionsChanged;
        public event EventHandler SessionIDChanged;
        /// <summary>
        /// Raised after every USERS_LIST message, even when parsing was only partly done.
        /// </summary>
        public event EventHandler UsersListChanged;
        /// <summary>
        /// Carries the count parsed from an OUTLOOK_USERS_COUNT message's data.
        /// </summary>
        public event EventHandler<int> OutlookUsersCountReceived;
        /// <summary>
        /// Both id events are delayed and merged by timers, so a handler may receive an id up to
        /// two seconds after its message arrived.
        /// </summary>
        public event EventHandler<IdEventArgs> UserUpdated;
        public event EventHandler<IdEventArgs> UserCreated;

        /// <summary>
        /// Used both as the one-shot delay before a reconnect attempt and as the period of the
        /// keep-alive timer.
        /// </summary>
        private const Int32 PIPE_CHECK_DELAY = 5000;      // 5 sec - while only in the first time we try to connect to the pipe
        private const Int32 RAINBOW_CHECK_DELAY = 5000;   // 5 sec - while only in the first time we try to connect

        /// <summary>
        /// Quiet period for user created/updated events: each new event restarts the countdown, so
        /// the held id is raised 2000 ms after the last related message.
        /// </summary>
        private const Int32 RAINBOW_USERS_LIST_CHANGED_DELAY = 2000;   // 2 sec  - while without 'user created/updated' message, then we raise 'users list changed'

        /// <summary>
        /// Default pipe name, replaced by the contents of the file named by CUSTOM_PIPE_FILENAME
        /// when that file exists.
        /// </summary>
        private const String PIPE_NAME = "Rainbow_341256897";
        /// <summary>
        /// File name looked up under the application data path by GetPipeName.
        /// </summary>
        private const String CUSTOM_PIPE_FILENAME = "OutlookPipeName";

        /// <summary>
        /// Maximum bytes taken per read; longer traffic arrives over several reads and is joined
        /// through _messageBuffer.
        /// </summary>
        private Int32 _bufferLength = 2048;
        /// <summary>
        /// Single buffer shared by every read, which is why _isReading allows only one pending
        /// BeginRead at a time.
        /// </summary>
        private Byte[] _byteBuffer;
        /// <summary>
        /// Keeps the bytes of a character split between two reads until the next read completes it.
        /// </summary>
        private readonly Decoder _utf8Decoder = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// Text left over after PipeMessage.IsValidMessage takes the first complete message; it is
        /// passed by ref and is put in front of the next decoded chunk.
        /// </summary>
        private String _messageBuffer;
        /// <summary>
        /// True from BeginRead until the read callback has finished with the buffer; StartReading
        /// does not post a second read while it is set.
        /// </summary>
        private Boolean _isReading;

        /// <summary>
        /// One-shot retry timer that calls CheckRainbowAndPipeConnection; at most one is kept,
        /// since Connect and ClosePipeConnection dispose the old one first.
        /// </summary>
        private System.Threading.Timer timerConnection;
        /// <summary>
        /// Keep-alive timer, created on the first StartReading of a connection and disposed by
        /// ClosePipeConnection.
        /// </summary>
        private System.Threading.Timer timerPipeAlive;
        /// <summary>
        /// Null when no connection exists; after a failed Connect it can be non-null but not
        /// connected, which is why IsConnected checks both.
        /// </summary>
        private System.IO.Pipes.NamedPipeClientStream _pipeClient;

        /// <summary>
        /// Set by a session message and passed to PipeMessage.IsValidMessage for every message; it
        /// is null until that session message is handled.
        /// </summary>
        private String _sessionID;
        private String _domainName;
        /// <summary>
        /// Filled by PipeMessage.ParsePermissions; RaisePermissionsChanged indexes the five keys
        /// set in the constructor, so both permission dictionaries must always contain them.
        /// </summary>
        private Dictionary<PipeMessage.ActionType, Boolean> _mediaPermissions;
        private Boolean _withMediaPermissions;
        /// <summary>
        /// Snapshot of the permissions at the last PermissionsChanged, used to decide whether a new
        /// PERMISSIONS message changed anything.
        /// </summary>
        private Dictionary<PipeMessage.ActionType, Boolean> _previousMediaPermissions;
        private Boolean _domainRestriction;
        private List<String> _domainsList;
        private Boolean _userRestriction;
        private PipeMessage.UserStatus _userStatus;
        /// <summary>
        /// Status at the last UserStatusChanged; compared with _userStatus to suppress repeated
        /// events.
        /// </summary>
        private PipeMessage.UserStatus _previouUserStatus;

        private System.Threading.Timer timerUserUpdated;
        private System.Threading.Timer timerUserCreated;

        /// <summary>
        /// Id waiting to be reported by UserCreated; an empty string means no id is pending.
        /// </summary>
        private String lastUserCreated = "";
        private String lastUserUpdated = "";

        /// <summary>
        /// Set by ForceRainbowAndPipeConnection and cleared by the next Connect, so one force
        /// allows at most one attempt to start the companion process.
        /// </summary>
        private bool forceRainbowToStart;

        /// <summary>
        /// Starts in LOGOUT with an equal previous status, so the first UserStatusChanged fires
        /// only when a real change arrives; all media permissions start false until the first
        /// PERMISSIONS message.
        /// </summary>
        public PipeClient()
        {
            log.Debug("[PipeClient]");
            _userStatus = PipeMessage.UserStatus.LOGOUT;
            _previouUserStatus = _userStatus;
            _domainRestriction = true;
            _domainsList = new List<string>();
            _userRestriction = false;

            _mediaPermissions = new Dictionary<PipeMessage.ActionType, Boolean>
            {
                { PipeMessage.ActionType.START_AUDIO, false },
                { PipeMessage.ActionType.START_IM, false },
                { PipeMessage.ActionType.START_WEB_RTC_AUDIO, false },
                { PipeMessage.ActionType.START_WEB_RTC_VIDEO, false },
                { PipeMessage.ActionType.CREATE_BUBBLE, false }
            };
            // A separate dictionary, so later changes to _mediaPermissions can be compared against
            // it.
            _previousMediaPermissions = new Dictionary<PipeMessage.ActionType, Boolean>(_mediaPermissions);
            _withMediaPermissions = true;

            _byteBuffer = new Byte[_bufferLength];
            _messageBuffer = "";
            _pipeClient = null;
        }

        /// <summary>
        /// Returns the default name unless the override file exists, in which case the file's whole
        /// text is used as the name as it stands.
        /// </summary>
        private String GetPipeName()
        {
            String pipeName = PIPE_NAME;
            if (ToolboxUtil.FileExists(ToolboxUtil.GetApplicationDataPath() + "\\" + CUSTOM_PIPE_FILENAME))
            {
                pipeName = File.ReadAllText(ToolboxUtil.GetApplicationDataPath() + "\\" + CUSTOM_PIPE_FILENAME);
            }

            log.DebugFormat("[GetPipeName] pipe name is : {0}", pipeName);
            return pipeName;
        }

        /// <summary>
        /// Returns true when the pipe is connected and reading has started, or when the companion
        /// process was just started; otherwise false.
        /// </summary>
        public Boolean Connect()
        {
            if (!ToolboxUtil.RainbowIsRunning())
            {
                // Without a pending force, nothing is started and no retry timer is scheduled, so
                // the caller gets false and no further attempt follows on its own.
                if (!this.forceRainbowToStart)
                    return false;

                // Else we force Rainbow to start (|after 5sec, by timerConnection)
                this.forceRainbowToStart = false;
                Boolean canConnect = ToolboxUtil.StartRainbow();
                log.DebugFormat("[Connect] - can start Rainbow:{0}", canConnect);

                if (canConnect)
                {
                    ThisAddIn.connectionStatus = ThisAddIn.ConnectionStatus.Started;
                    // Gives the started process five seconds to create its pipe; the callback then
                    // closes and calls Connect again, this time taking the running branch.
                    timerConnection = new System.Threading.Timer(new TimerCallback(CheckRainbowAndPipeConnection), "", PIPE_CHECK_DELAY, 0);
                }
                return canConnect;
            }
            else
            {
                this.forceRainbowToStart = false;
                log.Debug("[Connect] - Rainbow is running");
                // An already connected pipe is kept as it is, so calling Connect again while
                // connected only restarts reading.
                if (!IsConnected())
                {
                    try
                    {
                        log.Debug("[Connect] - Create Pipe");
                        // Asynchronous is required for BeginRead and BeginWrite to run as
                        // overlapped operations; Identification lets the server identify the
                        // client without impersonating it.
                        _pipeClient = new NamedPipeClientStream(".", GetPipeName(),
                            PipeDirection.InOut,
                            PipeOptions.WriteThrough | PipeOptions.Asynchronous,
                            System.Security.Principal.TokenImpersonationLevel.Identification);
                        // Waits up to 400 ms for the server; on timeout the exception is logged
                        // and the pipe object stays unconnected, so the retry branch below is
                        // taken.
                        _pipeClient.Connect(400);
                    }
                    catch (TimeoutException eTimeout)
                    {
                        log.ErrorFormat("[Connect] pipe creation - Time out occurs:\r\n{0}", ToolboxUtil.SerializeException(eTimeout));
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("[Connect] pipe creation - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
                    }
                }

                // Any earlier retry timer is dropped here before a new one may be created, keeping
                // at most one pending retry.
                try
                {
                    if (timerConnection != null)
                    {
                        timerConnection.Dispose();
                        timerConnection = null;
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat("[Connect] Timer dispose - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
                }

                // Else we check every X sec if the pipe is created by Rainbow and we can connect
                if (IsConnected())
                {
                    log.Info("[Connect] - we are connected");
                    // Starts the keep-alive timer and the first read.
                    StartReading();
                    return true;
                }
                else
                {
                    log.Info("[Connect] - Not connected - timer to retry is launched");
                    // Retries in five seconds through CheckRainbowAndPipeConnection; the cycle
                    // repeats until the pipe connects or the companion process is no longer
                    // running, where Connect returns false without a timer.
                    timerConnection = new System.Threading.Timer(new TimerCallback(CheckRainbowAndPipeConnection), "", PIPE_CHECK_DELAY, 0);
                    return false;
                }
            }
        }

        public Boolean IsConnected()
        {
            return (_pipeClient != null && _pipeClient.IsConnected);
        }

        /// <summary>
        /// Closes only the pipe: unlike ClosePipeConnection it leaves both timers running, keeps
        /// the user status, and raises no event.
        /// </summary>
        public void Close()
        {
            try
            {
                _isReading = false;
                _pipeClient.Close();
                _pipeClient = null;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[Close] pipe closed - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        public String GetSessionID()
        {
            return _sessionID;
        }

        /// <summary>
        /// Returns the field's current dictionary object itself, not a copy.
        /// </summary>
        public Dictionary<PipeMessage.ActionType, Boolean> GetPermissions()
        {
            return _mediaPermissions;
        }

        public Boolean GetDomainRestriction()
        {
            return _domainRestriction;
        }

        /// <summary>
        /// Returns the list object held in the field, not a copy.
        /// </summary>
        public List<String> GetDomainsList()
        {
            return _domainsList;
        }

        public Boolean GetUserRestriction()
        {
            return _userRestriction;
        }

        public PipeMessage.UserStatus GetUserStatus()
        {
            return _userStatus;
        }

        /// <summary>
        /// Encodes the text as UTF-8 and starts an asynchronous write; null or empty text is
        /// ignored, and text sent while the pipe is not connected or not writable is dropped
        /// without notice.
        /// </summary>
        public void SendMessage(String msg)
        {
            try
            {
                if (String.IsNullOrEmpty(msg))
                    return;

                // Send a message to the pipe server.
                if (_pipeClient.IsConnected && _pipeClient.CanWrite)
                {
                    byte[] tmpBuffer = Encoding.UTF8.GetBytes(msg);
                    _pipeClient.BeginWrite(tmpBuffer, 0, tmpBuffer.Length, new AsyncCallback(PipeWriteCallback), null);
                }
            }
            catch (Exception ex)
            {
                // Any exception while starting the write, for instance when no pipe object exists,
                // tears the whole connection down and sets the status to CLOSING.
                log.ErrorFormat("[SendMessage] begin write - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
                ClosePipeConnection();
            }
        }

        /// <summary>
        /// Completes the write begun by SendMessage and flushes it; a failure here also tears the
        /// connection down.
        /// </summary>
        private void PipeWriteCallback(IAsyncResult ar)
        {
            try
            {
                if (_pipeClient.IsConnected && _pipeClient.CanRead)
                {
                    _pipeClient.EndWrite(ar);
                    _pipeClient.Flush();
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[PipeWriteCallback] end write - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
                ClosePipeConnection();
            }
        }

        /// <summary>
        /// Disposes both timers and the pipe, clears _isReading, and sets the status to CLOSING
        /// before raising the status event; called on every failure and before each reconnect.
        /// </summary>
        public void ClosePipeConnection()
        {
            log.Debug("[ClosePipeConnection]");
            try
            {
                if (timerConnection != null)
                {
                    timerConnection.Dispose();
                    timerConnection = null;
                }

                if (timerPipeAlive != null)
                {
                    timerPipeAlive.Dispose();
                    timerPipeAlive = null;
                }

                if (_pipeClient != null)
                {
                    _pipeClient.Close();
                    _pipeClient.Dispose();
                    _pipeClient = null;
                }

                _isReading = false;
                // A later STATUS message replaces CLOSING with the status the server sends.
                _userStatus = PipeMessage.UserStatus.CLOSING;
                log.Debug("[ClosePipeConnection]");
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[ClosePipeConnection] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }

            // Outside the try block, so the status event is still raised when teardown threw.
            RaiseUserStatusChanged();
        }

        /// <summary>
        /// Reads from the named pipe client
        /// </summary>
        private void StartReading()
        {
            try
            {
                // With no pipe, a reconnect is attempted instead; a successful Connect calls
                // StartReading again.
                if (_pipeClient == null)
                {
                    _isReading = false;
                    CheckRainbowAndPipeConnection(null);
                    return;
                }

                // Created once per connection; ClosePipeConnection sets it to null, so the next
                // connection gets a fresh timer.
                if (timerPipeAlive == null)
                {
                    // Check the client connection every 5 seconds
                    log.Debug("[StartReading] - start timer to check pipe connection");
                    timerPipeAlive = new System.Threading.Timer(new TimerCallback(CheckPipeConnection), "", PIPE_CHECK_DELAY, PIPE_CHECK_DELAY);
                }

                if (!_isReading)
                {
                    _isReading = true;
                    // Reads at most 2048 bytes; PipeReadCallback runs on a pool thread when data
                    // arrives or the pipe closes.
                    _pipeClient.BeginRead(_byteBuffer, 0, _byteBuffer.Length, new AsyncCallback(PipeReadCallback), null);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[StartReading] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
                // A failure to post the read triggers a full close and reconnect.
                CheckRainbowAndPipeConnection(null);
            }
        }

        /// <summary>
        /// Decodes one read, handles every complete message it holds, then posts the next read; a
        /// read that returns no bytes posts the next read without handling anything.
        /// </summary>
        private void PipeReadCallback(IAsyncResult ar)
        {
            Int32 bytesRead = 0;
            try
            {
                if (_pipeClient != null && _pipeClient.IsConnected && _pipeClient.CanRead)
                {
                    // bytesRead stays 0 when the pipe is gone or unreadable, which sends control
                    // to the no-data branch.
                    bytesRead = _pipeClient.EndRead(ar);
                }

                if (bytesRead > 0)
                {
                    log.DebugFormat("[PipeReadCallback] bytesRead:[{0}] messageBuffer was:[{1}]", bytesRead, LogMessage(_messageBuffer));
                    // A multi-byte UTF-8 character split across two reads is decoded whole once its
                    // last bytes arrive.
                    Char[] chars = new Char[_utf8Decoder.GetCharCount(_byteBuffer, 0, bytesRead)];
                    _utf8Decoder.GetChars(_byteBuffer, 0, bytesRead, chars, 0);
                    // Leftover text from earlier reads goes first, so a message split across reads
                    // is seen whole once its end arrives.
                    String message = _messageBuffer + new String(chars);
                    PipeMessage.ActionType action = PipeMessage.ActionType.ACTION_UNKNOWN;
                    String param = "";
                    Boolean isConnectedToServer = false;
                    String validMessage = "";
                    Boolean checkBuffer = false;

                    // Each pass handles one complete message: IsValidMessage puts it into
                    // validMessage and the rest into _messageBuffer, and a non-empty rest is run
                    // through the loop again.
                    do    // we check there isn't more that one message in received message
                    {
                        checkBuffer = false;

                        // When no complete message is found, the loop ends and the text is kept
                        // only as far as IsValidMessage keeps it in _messageBuffer.
                        if (PipeMessage.IsValidMessage(message, _sessionID, ref validMessage, ref _messageBuffer))
                        {
                            if (PipeMessage.IsActionResultOrEventMessage(validMessage, ref action, ref param))
                            {
                                switch (action)
                                {
                                    case PipeMessage.ActionType.PERMISSIONS:
                                        // ParsePermissions writes all five fields by ref; the
                                        // media-permissions flag is then copied into the static
                                        // ThisAddIn field for the rest of the add-in.
                                        PipeMessage.ParsePermissions(param, ref _mediaPermissions, ref _withMediaPermissions, ref _domainRestriction, ref _domainsList, ref _userRestriction);
                                        ThisAddIn.withMediaPermissions = _withMediaPermissions;
                                        log.DebugFormat("[PipeReadCallback] - PERMISSIONS - withMediaPermissions [{0}]", _withMediaPermissions);
                                        RaisePermissionsChanged();
                                        break;
                                    case PipeMessage.ActionType.STATUS:
                                        _userStatus = PipeMessage.ParseUserStatus(param);
                                        log.Debug("[PipeReadCallback] - STATUS");
                                        RaiseUserStatusChanged();
                                        break;
                                    case PipeMessage.ActionType.OUTLOOK_USERS_COUNT:
                                        {
                                            log.DebugFormat("[PipeReadCallback] OUTLOOK_USERS_COUNT response: validMessage: [{0}] param [{1}]", validMessage, param);
                                            // The count comes from the message data, not from the
                                            // param value parsed above.
                                            int outlookUsersCount = PipeMessage.ParseOutlookUsersCount(PipeMessage.GetMessageData(validMessage));
                                            OutlookUsersCountReceived?.Invoke(this, outlookUsersCount);
                                            break;
                                        }
                                    case PipeMessage.ActionType.USERS_LIST:
                                        // The count logged on success is read from
                                        // ThisAddIn.usersPool.
                                        if (PipeMessage.ParseUsersList(PipeMessage.GetMessageData(validMessage)))
                                        {
                                            log.DebugFormat("[PipeReadCallback] - USERS_LIST - nb:[{0}]", ThisAddIn.usersPool.Count());
                                        }
                                        else
                                            log.Warn("[PipeReadCallback] - USERS_LIST Parsing not done totally");
                                        // Raised whether or not parsing completed, so handlers may
                                        // see a partial list.
                                        RaiseUsersListChanged();
                                        break;
                                    case PipeMessage.ActionType.USER_UPDATED: // if it's a new user (not in the list), then it's a user created...
                                        {
                                            UserDetails userDetails = new UserDetails();
                                            if (!PipeMessage.ParseUserDetails(PipeMessage.GetMessageData(validMessage), ref userDetails))
                                            {
                                                log.Warn("[PipeReadCallback] - USER_UPDATED Parsing not done");
                                                // This break leaves only the switch; any further
                                                // messages still waiting in _messageBuffer are still
                                                // handled.
                                                break;
                                            }

                                            // A true result is treated as a newly seen user and
                                            // reported as created; a false result as an update.
                                            if (ThisAddIn.usersPool.UpdateUserDetails(userDetails))
                                            {
                                                log.DebugFormat("[PipeReadCallback] (update user event) new user [{0}]", userDetails.Id);
                                                RaiseUserCreated(userDetails.Id);
                                            }
                                            else
                                                RaiseUserUpdated(userDetails.Id);
                                            break;
                                        }
                                    // Each bubble result carries Base64-encoded JSON; a payload
                                    // that does not parse is logged and dropped without notifying
                                    // ToolboxMeeting.
                                    case PipeMessage.ActionType.INSERT_BUBBLE_URL:
                                        {
                                            String textData = ToolboxUtil.Base64_decode(PipeMessage.GetMessageData(validMessage));
                                            log.Debug("[PipeReadCallback] - INSERT_BUBBLE_URL");
                                            log.DebugFormat("[PipeReadCallback] [{0}]", validMessage);
                                            var insertedBubbleInfo = JsonExtensions.FromJson<ToolboxMeeting.InsertBubbleInfo>(textData);
                                            if (insertedBubbleInfo != null)
                                                ToolboxMeeting.InsertBubbleSuccess(insertedBubbleInfo);
                                            else
                                                log.ErrorFormat("[PipeReadCallback] Impossible to parse the insert bubble info...");
                                            break;
                                        }
                                    // Same decoding as INSERT_BUBBLE_URL, passed to the error
                                    // handler instead.
                                    case PipeMessage.ActionType.INSERT_BUBBLE_ERROR:
                                        {
                                            String textData = ToolboxUtil.Base64_decode(PipeMessage.GetMessageData(validMessage));
                                            log.Debug("[PipeReadCallback] - INSERT_BUBBLE_ERROR");
                                            var insertedBubbleInfo = JsonExtensions.FromJson<ToolboxMeeting.InsertBubbleInfo>(textData);
                                            if (insertedBubbleInfo != null)
                                                ToolboxMeeting.InsertBubbleError(insertedBubbleInfo);
                                            else
                                                log.ErrorFormat("[PipeReadCallback] Impossible to parse the insert bubble info...");
                                            break;
                                        }
                                    case PipeMessage.ActionType.UPDATE_BUBBLE_SUCCESS:
                                        {
                                            String textData = ToolboxUtil.Base64_decode(PipeMessage.GetMessageData(validMessage));
                                            log.Debug("[PipeReadCallback] - UPDATE_BUBBLE_SUCCESS");
                                            var insertedBubbleInfo = JsonExtensions.FromJson<ToolboxMeeting.InsertBubbleInfo>(textData);
                                            if (insertedBubbleInfo != null)
                                                ToolboxMeeting.UpdateBubbleSuccess(insertedBubbleInfo);
                                            else
                                                log.ErrorFormat("[PipeReadCallback] Impossible to parse the insert bubble info...");
                                            break;
                                        }
                                    case PipeMessage.ActionType.UPDATE_BUBBLE_ERROR:
                                        {
                                            String textData = ToolboxUtil.Base64_decode(PipeMessage.GetMessageData(validMessage));
                                            log.Debug("[PipeReadCallback] - UPDATE_BUBBLE_ERROR");
                                            var insertedBubbleInfo = JsonExtensions.FromJson<ToolboxMeeting.InsertBubbleInfo>(textData);
                                            if (insertedBubbleInfo != null)
                                                ToolboxMeeting.UpdateBubbleError(insertedBubbleInfo);
                                            else
                                                log.ErrorFormat("[PipeReadCallback] Impossible to parse the insert bubble info...");
                                            break;
                                        }
                                    // Delete results parse into DeleteBubbleInfo rather than
                                    // InsertBubbleInfo.
                                    case PipeMessage.ActionType.DELETE_BUBBLE_SUCCESS:
                                        {
                                            String textData = ToolboxUtil.Base64_decode(PipeMessage.GetMessageData(validMessage));
                                            log.Debug("[PipeReadCallback] - DELETE_BUBBLE_SUCCESS");
                                            var deletedBubbleInfo = JsonExtensions.FromJson<ToolboxMeeting.DeleteBubbleInfo>(textData);
                                            if (deletedBubbleInfo != null)
                                                ToolboxMeeting.DeleteBubbleSuccess(deletedBubbleInfo);
                                            else
                                                log.ErrorFormat("[PipeReadCallback] Impossible to parse the delete bubble info...");
                                            break;
                                        }
                                    case PipeMessage.ActionType.DELETE_BUBBLE_ERROR:
                                        {
                                            String textData = ToolboxUtil.Base64_decode(PipeMessage.GetMessageData(validMessage));
                                            log.Debug("[PipeReadCallback] - DELETE_BUBBLE_ERROR");
                                            var deletedBubbleInfo = JsonExtensions.FromJson<ToolboxMeeting.DeleteBubbleInfo>(textData);
                                            if (deletedBubbleInfo != null)
                                                ToolboxMeeting.DeleteBubbleError(deletedBubbleInfo);
                                            else
                                                log.ErrorFormat("[PipeReadCallback] Impossible to parse the delete bubble info...");
                                            break;
                                        }
                                    // Create results parse into CreateBubbleInfo.
                                    case PipeMessage.ActionType.CREATE_BUBBLE_SUCCESS:
                                        {
                                            String textData = ToolboxUtil.Base64_decode(PipeMessage.GetMessageData(validMessage));
                                            log.Debug("[PipeReadCallback] - CREATE_BUBBLE_SUCCESS");
                                            var createdBubbleInfo = JsonExtensions.FromJson<ToolboxMeeting.CreateBubbleInfo>(textData);
                                            if (createdBubbleInfo != null)
                                                ToolboxMeeting.CreateBubbleSuccess(createdBubbleInfo);
                                            else
                                                log.ErrorFormat("[PipeReadCallback] Impossible to parse the create bubble info...");
                                            break;
                                        }
                                    case PipeMessage.ActionType.CREATE_BUBBLE_ERROR:
                                        {
                                            String textData = ToolboxUtil.Base64_decode(PipeMessage.GetMessageData(validMessage));
                                            log.Debug("[PipeReadCallback] - CREATE_BUBBLE_ERROR");
                                            var createdBubbleInfo = JsonExtensions.FromJson<ToolboxMeeting.CreateBubbleInfo>(textData);
                                            if (createdBubbleInfo != null)
                                                ToolboxMeeting.CreateBubbleError(createdBubbleInfo);
                                            else
                                                log.ErrorFormat("[PipeReadCallback] Impossible to parse the create bubble info...");
                                            break;
                                        }
                                    default:
                                        // Unknown actions are logged and skipped; the loop still
                                        // goes on to the rest of the buffer.
                                        log.Warn("[PipeReadCallback] - EVENT/ACTION NOT TAKEN INTO ACCOUNT - action:[" + action + "] - param:[" + param + "]");
                                        break;
                                }
                            }
                            else if (PipeMessage.IsConnectionResultMessage(validMessage, ref isConnectedToServer))
                            {
                                // Only logged; a failed server connection result does not close
                                // the pipe or change the status.
                                if (isConnectedToServer)
                                    log.Debug("[PipeReadCallback] - Correctly connected to server");
                                else
                                    log.Debug("[PipeReadCallback] - WARNING - NOT correctly connected to server ...");
                            }
                            else if (PipeMessage.IsSessionMessage(validMessage, ref _sessionID, ref _domainName))
                            {
                                // IsSessionMessage has already stored the session id and domain
                                // name through ref.
                                log.DebugFormat("[PipeReadCallback] - SESSION MESSAGE - _domainName:[{0}]", _domainName);
                                // Published statically for other parts of the add-in before
                                // SessionIDChanged is raised.
                                ThisAddIn.serverDomainName = _domainName;
                                RaiseSessionIDChanged();
                            }
                            else
                                log.WarnFormat("[PipeReadCallback] - message not handled [{0}]", validMessage);

                            // Leftover text is moved into message and the buffer is emptied, so
                            // the next IsValidMessage call can refill it with whatever still
                            // remains.
                            if (!String.IsNullOrEmpty(_messageBuffer)) // if there is a second message
                            {
                                validMessage = "";
                                message = _messageBuffer;
                                _messageBuffer = "";
                                checkBuffer = true;
                                log.DebugFormat("[PipeReadCallback] (messageBuffer not empty) validMessage:[{0}] message:[{1}] messageBuffer:[] checkBuffer:[true]", validMessage, LogMessage(message));
                            }
                        }
                        else
                            log.DebugFormat("[PipeReadCallback] - not a valid or unfinished message:[{0}]", LogMessage(message));
                    } while (checkBuffer);

                    log.Debug("[PipeReadCallback] after do while loop. isReading:[false] => StartReading()");
                    // Must be cleared first, because StartReading does not post a read while the
                    // flag is set.
                    _isReading = false;
                    StartReading();
                }
                else
                {
                    log.Debug("[PipeReadCallback] - no data in pipe - we retry");
                    _isReading = false;
                    // An empty read still posts the next read; if the pipe has broken, the failure
                    // in StartReading leads to a reconnect.
                    StartReading();
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[PipeReadCallback] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
                // This path disposes both timers and schedules no retry, so reconnection waits for
                // an outside call to Connect or CheckRainbowAndPipeConnection.
                ClosePipeConnection();
            }
        }

        /// <summary>
        /// Shortens long text for logs: under 255 characters it is returned unchanged; otherwise a
        /// 300-character message becomes its first 100 characters, "...", its last 50, then " -
        /// [length:300]".
        /// </summary>
        String LogMessage(String message)
        {
            if (message.Length < 255)
                return message;
            else
                return message.Substring(0, 100) + "..." + message.Substring(message.Length - 50) + " - [length:" + message.Length + "]";
        }

        /// <summary>
        /// Keep-alive callback, fired every five seconds: while connected it writes an empty
        /// message element so a broken pipe fails the write; when not connected it closes the
        /// connection, which also disposes this timer.
        /// </summary>
        void CheckPipeConnection(Object state)
        {
            log.Debug("[CheckPipeConnection]");

            if (IsConnected())
                SendMessage("<message></message>");
            else
            {
                log.Debug("[CheckPipeConnection] !isConnected() => closepipeconnection");
                ClosePipeConnection();
            }
        }

        /// <summary>
        /// Always closes first, discarding any stale pipe and timers and raising a CLOSING status
        /// change, then tries a fresh Connect; also used as the retry timer callback.
        /// </summary>
        public void CheckRainbowAndPipeConnection(Object state)
        {
            log.Debug("[CheckRainbowAndPipeConnection]");
            ClosePipeConnection();
            Connect();
        }

        /// <summary>
        /// Sets the force flag so the following Connect may start the companion process when it is
        /// not running.
        /// </summary>
        public void ForceRainbowAndPipeConnection()
        {
            log.Debug("[ForceRainbowAndPipeConnection]");
            this.forceRainbowToStart = true;
            CheckRainbowAndPipeConnection(null);
        }

        /// <summary>
        /// With no subscriber nothing happens and the snapshot is not updated, so a later
        /// subscriber is compared against the older snapshot.
        /// </summary>
        private void RaisePermissionsChanged()
        {
            if (PermissionsChanged != null)
            {
                // Compares each of the five keys; a missing key in either dictionary would throw
                // KeyNotFoundException.
                if (_previousMediaPermissions[PipeMessage.ActionType.START_AUDIO] == _mediaPermissions[PipeMessage.ActionType.START_AUDIO]
                    && _previousMediaPermissions[PipeMessage.ActionType.START_IM] == _mediaPermissions[PipeMessage.ActionType.START_IM]
                    && _previousMediaPermissions[PipeMessage.ActionType.START_WEB_RTC_AUDIO] == _mediaPermissions[PipeMessage.ActionType.START_WEB_RTC_AUDIO]
                    && _previousMediaPermissions[PipeMessage.ActionType.START_WEB_RTC_VIDEO] == _mediaPermissions[PipeMessage.ActionType.START_WEB_RTC_VIDEO]
                    && _previousMediaPermissions[PipeMessage.ActionType.CREATE_BUBBLE] == _mediaPermissions[PipeMessage.ActionType.CREATE_BUBBLE])
                {
                    log.Debug("[RaisePermissionsChanged] PermissionsChanged not raised (permissions unchanged)");
                }
                else
                {
                    log.Debug("[RaisePermissionsChanged] PermissionsChanged raised");
                    // The snapshot is copied only when the event is raised, so unchanged messages
                    // never move it.
                    _previousMediaPermissions = new Dictionary<PipeMessage.ActionType, Boolean>(_mediaPermissions);
                    PermissionsChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Like permissions, _previouUserStatus moves only when the event is raised; with no
        /// subscriber it stays at the old value.
        /// </summary>
        private void RaiseUserStatusChanged()
        {
            if (UserStatusChanged != null)
            {
                if (_previouUserStatus != _userStatus)
                {
                    log.Debug("[RaiseUserStatusChanged] UserStatusChanged raised");
                    _previouUserStatus = _userStatus;
                    UserStatusChanged(this, EventArgs.Empty);
                }
                else
                {
                    log.Debug("[RaiseUserStatusChanged] UserStatusChanged not raised (user status unchanged)");
                }
            }
        }

        private void RaiseSessionIDChanged()
        {
            SessionIDChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseUsersListChanged()
        {
            UsersListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Merges bursts of updates: for updates of A, A then B within two seconds, A is held, the
        /// second A only restarts the timer, B raises A at once and is held, and B is raised two
        /// seconds after its message by TimeoutUserUpdated.
        /// </summary>
        private void RaiseUserUpdated(String userId)
        {
            if (UserUpdated != null)
            {
                if (userId != lastUserUpdated)
                {
                    // On a new id the event is raised with the id held so far, if any, then the new
                    // id is held until the next different id or the timer.
                    if (!String.IsNullOrEmpty(lastUserUpdated))
                        UserUpdated.Invoke(this, new IdEventArgs(lastUserUpdated));
                    lastUserUpdated = userId;
                }

                // One timer is created and then reused; Change restarts its one-shot countdown, so
                // repeated updates of the same id keep postponing the event.
                if (timerUserUpdated == null)
                    timerUserUpdated = new System.Threading.Timer(new TimerCallback(TimeoutUserUpdated), "", RAINBOW_USERS_LIST_CHANGED_DELAY, 0);
                else
                    timerUserUpdated.Change(RAINBOW_USERS_LIST_CHANGED_DELAY, 0);
            }
        }

        /// <summary>
        /// Same merging as RaiseUserUpdated: a different id first raises the held id, then the new
        /// id waits for the two-second timer.
        /// </summary>
        private void RaiseUserCreated(String userId)
        {
            if (UserCreated != null)
            {
                if (userId != lastUserCreated // on note l'id de l'utilisateur
                    && !String.IsNullOrEmpty(lastUserCreated))
                {
                    UserCreated(this, new IdEventArgs(lastUserCreated));
                }
                lastUserCreated = userId; // on note l'id pour ne pas le traiter plusieurs fois

                if (timerUserCreated == null) // on déclenche un timer pour envoyer l'event
                    timerUserCreated = new System.Threading.Timer(new TimerCallback(TimeoutUserCreated), "", RAINBOW_USERS_LIST_CHANGED_DELAY, 0);
                else
                    timerUserCreated.Change(RAINBOW_USERS_LIST_CHANGED_DELAY, 0);
            }
        }

        /// <summary>
        /// Raises UsersListChanged when it has subscribers; the timer state argument is ignored.
        /// </summary>
        private void TimeoutUsersListChanged(Object state)
        {
            if (UsersListChanged != null)
            {
                log.Debug("[TimeoutUsersListChanged]");
                UsersListChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs on a timer thread two seconds after the last update; raises the held id and then
        /// clears it, while with no subscriber the id stays held.
        /// </summary>
        private void TimeoutUserUpdated(Object state)
        {
            if (UserUpdated != null)
            {
                UserUpdated(this, new IdEventArgs(lastUserUpdated));
                lastUserUpdated = "";
            }
        }

        /// <summary>
        /// Timer counterpart of RaiseUserCreated: raises the held id and clears it so the next
        /// created user starts a new burst.
        /// </summary>
        private void TimeoutUserCreated(Object state)
        {
            if (UserCreated != null)
            {
                log.Debug("[TimeoutUserCreated]");
                UserCreated(this, new IdEventArgs(lastUserCreated));
                lastUserCreated = "";
            }
        }
    }
}
