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
            process = StartMono(typeof(Host.MailHost), "--address me@corp.example" + (storeFile == null ? "" : " --store \"" + storeFile + "\""), output);
        }

        /// <summary>Runs the program that holds the type under mono; what it prints goes to output.</summary>
        public static Process StartMono(Type program, string args, StringBuilder output)
        {
            var start = new ProcessStartInfo("mono", "\"" + new Uri(program.Assembly.CodeBase).LocalPath + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            Process process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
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
