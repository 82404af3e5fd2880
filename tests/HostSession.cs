using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutlookAddIn2010.Tests
{
    /// <summary>The mail-program stand-in with the add-in loaded, as its start command runs it; Output is what it printed.</summary>
    internal sealed class HostSession : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        private readonly Host.MailHost host;
        private readonly System.Windows.Forms.Control ui = new System.Windows.Forms.Control();
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> answers = new System.Collections.Concurrent.ConcurrentQueue<string>();
        private readonly System.Threading.Thread dialogs;
        private volatile bool done;

        public HostSession()
        {
            Console.SetOut(output);
            // each start of the mail program is a new process, with the add-in's static state new
            ThisAddIn.connectionStatus = ThisAddIn.ConnectionStatus.NeedConnection;
            ThisAddIn.permissionsReceived = false;
            ThisAddIn.withMediaPermissions = true;
            ThisAddIn.userStatus = new UserStatus();
            ThisAddIn.usersPool.Clear();
            host = new Host.MailHost("Me", "me@corp.example", "16.0.0.0", 1033);
            host.Load();
            ui.CreateControl();
            // The user at the screen: answers each modal dialog the add-in opens with the next queued answer.
            dialogs = new System.Threading.Thread(() =>
            {
                while (!done)
                {
                    System.Threading.Thread.Sleep(200);
                    string dialog = done ? null : (string)ui.Invoke((Func<string>)Host.MailHost.DescribeDialog);
                    if (dialog == null) continue;
                    Console.WriteLine(dialog);
                    answers.TryDequeue(out string answer);
                    ui.Invoke((Action)(() => Host.MailHost.AnswerDialog(answer)));
                }
            }) { IsBackground = true };
            dialogs.Start();
        }

        /// <summary>Answers for the dialogs to come, in order ("answer Yes", "tick Activate full logs").</summary>
        public HostSession Answer(params string[] lines)
        {
            foreach (string line in lines) answers.Enqueue(line);
            return this;
        }

        public string Output { get { return output.ToString(); } }

        public HostSession Run(params string[] commands)
        {
            foreach (string command in commands) host.Run(command);
            return this;
        }

        public void Dispose()
        {
            try
            {
                host.Run("quit");
                done = true;
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        /// <summary>Runs the mail program as its own process (as its start command does) until the commands end.</summary>
        public static string RunProcess(string storeFile, params string[] commands)
        {
            string exe = new Uri(typeof(Host.MailHost).Assembly.CodeBase).LocalPath;
            var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\" --address me@corp.example --store \"" + storeFile + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var process = System.Diagnostics.Process.Start(start))
            {
                foreach (string command in commands) process.StandardInput.WriteLine(command);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public static string RunAll(params string[] commands)
        {
            var session = new HostSession();
            try
            {
                session.Run(commands);
            }
            finally
            {
                session.Dispose();
            }
            return session.Output;
        }
    }
}
