using System;
using System.Diagnostics;
using System.Text;

namespace OutlookAddIn2010.Tests
{
    /// <summary>The desktop-client stand-in run as its own process, as its start command runs it.</summary>
    internal sealed class ClientProcess : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public ClientProcess(params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Rainbow.Program).Assembly.CodeBase).LocalPath + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            for (int i = 0; i < 100 && !Output.Contains("waiting for the add-in"); i++) System.Threading.Thread.Sleep(100);
            if (!Output.Contains("waiting for the add-in")) throw new InvalidOperationException("the client did not start: " + Output);
        }

        public void Send(string command) { process.StandardInput.WriteLine(command); }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Dispose()
        {
            foreach (Process p in Process.GetProcessesByName("Rainbow")) p.Kill();
            process.WaitForExit(5000);
        }
    }
}
