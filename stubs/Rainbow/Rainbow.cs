// Stand-in for the desktop chat client that the add-in talks to (the client itself cannot be had
// here). It serves the named pipe the add-in's PipeClient connects to and does the client's side of
// the conversation for real: it sends the session, the LOGIN status and its permissions, prints every
// message it receives, keeps the contacts the add-in sends and answers the count from them, answers
// the users list from its settings and the bubble requests with results built from each request.
// Typed commands on standard input send what the client would send on its own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Rainbow
{
    public static class Program
    {
        private const string RegistryPath = "Software\\Lormevan-Talrovio Enterprise\\Rainbow";

        public static int Main(string[] args)
        {
            string exe = typeof(Program).Assembly.Location;
            if (args.Contains("--register"))
            {
                // What the client's installer does: tells the add-in where to start it from.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                    key.SetValue("Path", Path.GetDirectoryName(exe) + Path.DirectorySeparatorChar);
                Console.WriteLine("registered " + Path.GetDirectoryName(exe));
                return 0;
            }
            // The add-in finds the client by its process name, and a process run by mono is named
            // after the mono binary: run again through a copy of it named Rainbow.
            if (File.Exists("/proc/self/comm") && File.ReadAllText("/proc/self/comm").Trim() != "Rainbow")
            {
                string copy = Path.Combine(Path.GetTempPath(), "rainbow-stand-in", "Rainbow");
                if (!File.Exists(copy))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy("/proc/self/exe", copy);
                    Process.Start("chmod", "+x \"" + copy + "\"").WaitForExit();
                }
                var start = new ProcessStartInfo(copy, "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
                using (Process child = Process.Start(start))
                {
                    child.WaitForExit();
                    return child.ExitCode;
                }
            }
            var client = new Client(Settings.FromArgs(args));
            new Thread(client.Serve) { IsBackground = true }.Start();
            // A client that the mail program starts (its Connect button) reads no terminal, as the real
            // one: what is typed there is the mail program's.
            string line = null;
            if (Environment.GetEnvironmentVariable("STARTED_BY_MAIL_PROGRAM") == null)
                while ((line = Console.In.ReadLine()) != null && line.Trim() != "quit")
                    client.Command(line.Trim());
            // Without a terminal the client keeps running until it is stopped.
            if (line == null) Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    public class Settings
    {
        public string Permissions = "START_AUDIO:true;START_IM:true;START_WEB_RTC_AUDIO:true;START_WEB_RTC_VIDEO:true;CREATE_BUBBLE:true;domainRestriction:false;userRestriction:false;";
        public string DomainName = "chat.example";
        public JArray Users = new JArray();
        public int MaxBubbles = 10;

        /// <summary>--permissions "START_AUDIO:true;...", --domain NAME, --users FILE (a JSON array of users), --max-bubbles N.</summary>
        public static Settings FromArgs(string[] args)
        {
            var settings = new Settings();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--permissions": settings.Permissions = args[i + 1]; break;
                    case "--domain": settings.DomainName = args[i + 1]; break;
                    case "--users": settings.Users = JArray.Parse(File.ReadAllText(args[i + 1])); break;
                    case "--max-bubbles": settings.MaxBubbles = int.Parse(args[i + 1]); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            return settings;
        }
    }

    public class Client
    {
        private const string Start = "<message>", End = "</message>";
        private readonly Settings settings;
        private readonly Dictionary<string, JObject> contacts = new Dictionary<string, JObject>();
        private readonly object sync = new object();
        private NamedPipeServerStream pipe;
        private string sessionID;
        private int createdBubbles;
        private int lastRoom;

        public Client(Settings settings) { this.settings = settings; }

        private static string PipeName()
        {
            string custom = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lormevan-Talrovio Enterprise", "Rainbow", "OutlookPipeName");
            return File.Exists(custom) ? File.ReadAllText(custom) : "Rainbow_341256897";
        }

        /// <summary>Serves one add-in after the other on the pipe.</summary>
        public void Serve()
        {
            Console.WriteLine("client: waiting for the add-in on pipe " + PipeName());
            while (true)
            {
                using (pipe = new NamedPipeServerStream(PipeName(), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.WriteThrough))
                {
                    pipe.WaitForConnection();
                    sessionID = Guid.NewGuid().ToString("N");
                    Console.WriteLine("client: add-in connected");
                    Send("<session sessionID=\"" + sessionID + "\" domainName=\"" + settings.DomainName + "\"/>");
                    Send("<event type=\"STATUS\" param=\"LOGIN\"/>");
                    Send("<event type=\"PERMISSIONS\" param=\"" + settings.Permissions + "\"/>");
                    Read();
                    Console.WriteLine("client: add-in disconnected");
                }
            }
        }

        private void Read()
        {
            var buffer = new byte[65536];
            string pending = "";
            try
            {
                int n;
                while ((n = pipe.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending += Encoding.UTF8.GetString(buffer, 0, n);
                    int end;
                    while ((end = pending.IndexOf(End, StringComparison.Ordinal)) >= 0)
                    {
                        string message = pending.Substring(0, end + End.Length);
                        pending = pending.Substring(end + End.Length);
                        int start = message.LastIndexOf(Start, StringComparison.Ordinal);
                        Handle(message.Substring(start + Start.Length, message.Length - start - Start.Length - End.Length));
                    }
                }
            }
            catch (IOException) { }
        }

        private void Send(string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Start + body + End);
            lock (sync)
            {
                try
                {
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ObjectDisposedException)
                {
                    Console.WriteLine("client: cannot send, no add-in connected");
                }
            }
        }

        private void SendResult(string type, JObject result)
        {
            Send("<actionResult type=\"" + type + "\" param=\"\"/>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(result.ToString(Newtonsoft.Json.Formatting.None))));
        }

        private static string Attribute(string tag, string name)
        {
            string marker = name + "=\"";
            int i = tag.IndexOf(marker, StringComparison.Ordinal);
            if (i < 0) return "";
            i += marker.Length;
            return tag.Substring(i, tag.IndexOf('"', i) - i);
        }

        private void Handle(string body)
        {
            if (body.Length == 0) return; // a ping
            int close = body.IndexOf("/>", StringComparison.Ordinal);
            string tag = close < 0 ? body : body.Substring(0, close);
            string data = close < 0 ? "" : body.Substring(close + 2);
            if (tag.StartsWith("<connection"))
            {
                Console.WriteLine("received connection: client=" + Attribute(tag, "client") + " account=" + Attribute(tag, "account")
                    + " email=" + Attribute(tag, "email") + " version=" + Attribute(tag, "version"));
                Send("<connectionResult result=\"true\"/>");
                return;
            }
            string type = Attribute(tag, "type"), param = Attribute(tag, "param");
            Console.WriteLine("received action " + type + " param=" + param + (data.Length > 0 ? " data=" + data : ""));
            switch (type)
            {
                case "USER_UPDATED":
                    foreach (JObject contact in JArray.Parse(data).Children<JObject>())
                        contacts[(string)contact["contactID"]] = contact;
                    Console.WriteLine("client: holds " + contacts.Count + " contact(s)");
                    break;
                case "USER_REMOVED":
                    foreach (string id in JObject.Parse(data)["contactsID"].Values<string>()) contacts.Remove(id);
                    Console.WriteLine("client: holds " + contacts.Count + " contact(s)");
                    break;
                case "CLEAR_OUTLOOK_USERS":
                    contacts.Clear();
                    Console.WriteLine("client: holds 0 contact(s)");
                    break;
                case "OUTLOOK_USERS_COUNT":
                    Send("<actionResult type=\"OUTLOOK_USERS_COUNT\" param=\"\"/>" + new JObject { ["nbOutlookContacts"] = contacts.Count }.ToString(Newtonsoft.Json.Formatting.None));
                    break;
                case "USERS_LIST":
                    SendUsers();
                    break;
                case "CREATE_BUBBLE":
                {
                    JObject request = JObject.Parse(data);
                    SendResult(CountBubble(request) ? "CREATE_BUBBLE_SUCCESS" : "CREATE_BUBBLE_ERROR", request);
                    break;
                }
                case "INSERT_BUBBLE":
                {
                    JObject request = JObject.Parse(data);
                    bool allowed = CountBubble(request);
                    if (allowed)
                    {
                        string room = "room" + Interlocked.Increment(ref lastRoom);
                        request["roomId"] = room;
                        request["url"] = "https://" + settings.DomainName + "/meeting/" + room;
                    }
                    SendResult(allowed ? "INSERT_BUBBLE_URL" : "INSERT_BUBBLE_ERROR", request);
                    break;
                }
                case "UPDATE_BUBBLE":
                {
                    JObject request = JObject.Parse(data);
                    request["returnCode"] = 0;
                    SendResult("UPDATE_BUBBLE_SUCCESS", request);
                    break;
                }
                case "DELETE_BUBBLE":
                {
                    JObject request = JObject.Parse(data);
                    request["returnCode"] = 0;
                    SendResult("DELETE_BUBBLE_SUCCESS", request);
                    break;
                }
            }
        }

        /// <summary>A new bubble counts against the maximum; the result says whether it could be made.</summary>
        private bool CountBubble(JObject request)
        {
            bool allowed = createdBubbles < settings.MaxBubbles;
            if (allowed) createdBubbles++;
            request["returnCode"] = allowed ? 0 : 1;
            request["createdBubbles"] = createdBubbles;
            request["maxBubbles"] = settings.MaxBubbles;
            return allowed;
        }

        private void SendUsers()
        {
            Send("<event type=\"USERS_LIST\" param=\"\"/>" + settings.Users.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// status NAME (LOGIN, LOGOUT, IN_CONVERSATION_AUDIO, ...), permissions TEXT, users (sends the
        /// users list), user JSON (a user's update), contacts (prints what it holds).
        /// </summary>
        public void Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "status": Send("<event type=\"STATUS\" param=\"" + rest + "\"/>"); break;
                case "permissions": settings.Permissions = rest; Send("<event type=\"PERMISSIONS\" param=\"" + rest + "\"/>"); break;
                case "users": SendUsers(); break;
                case "user":
                    JObject user = JObject.Parse(rest);
                    JToken known = settings.Users.FirstOrDefault(u => (string)u["id"] == (string)user["id"]);
                    if (known != null) known.Replace(user); else settings.Users.Add(user);
                    Send("<event type=\"USER_UPDATED\" param=\"\"/>" + user.ToString(Newtonsoft.Json.Formatting.None));
                    break;
                case "contacts":
                    foreach (JObject c in contacts.Values)
                        Console.WriteLine("  " + c["displayName"] + " <" + c["emailAddress"] + "> business " + c["businessPhone"] + " mobile " + c["mobilePhone"]);
                    Console.WriteLine("client: holds " + contacts.Count + " contact(s)");
                    break;
                case "": break;
                default: Console.WriteLine("commands: status NAME, permissions TEXT, users, user JSON, contacts, quit"); break;
            }
        }
    }
}
