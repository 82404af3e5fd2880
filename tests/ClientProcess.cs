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
            process = HostSession.StartMono(typeof(Rainbow.Program), string.Join(" ", args), output);
            // Polls every 100 ms, up to 100 times (about 10 seconds), for the line that Serve
            // prints before it first waits on the pipe.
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
