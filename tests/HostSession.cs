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
