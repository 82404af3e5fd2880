using System;
using System.Diagnostics;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutlookAddIn2010.Tests
{
    /// <summary>
    /// The mail-program stand-in with the add-in loaded, run as its own process as its start command
    /// runs it: commands go to its standard input, Output is what it printed.
    /// </summary>
    internal sealed class HostSession : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public HostSession(string storeFile = null)
        {
            string exe = new Uri(typeof(Host.MailHost).Assembly.CodeBase).LocalPath;
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" --address me@corp.example" + (storeFile == null ? "" : " --store \"" + storeFile + "\""))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public HostSession Run(params string[] commands)
        {
            foreach (string command in commands) process.StandardInput.WriteLine(command);
            return this;
        }

        /// <summary>Waits until the program has printed the text (or a minute has passed).</summary>
        public HostSession WaitFor(string text)
        {
            for (int i = 0; i < 600 && !Output.Contains(text); i++) System.Threading.Thread.Sleep(100);
            return this;
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            process.WaitForExit();
        }

        public static string RunProcess(string storeFile, params string[] commands)
        {
            var session = new HostSession(storeFile);
            session.Run(commands).Dispose();
            return session.Output;
        }
    }
}
