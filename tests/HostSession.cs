using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutlookAddIn2010.Tests
{
    /// <summary>Runs the mail-program stand-in with the add-in loaded, as its start command does, and returns what it printed.</summary>
    internal static class HostSession
    {
        public static string Run(params string[] commands)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                var host = new Host.MailHost("Me", "me@corp.example", "16.0.0.0", 1033);
                host.Load();
                foreach (string command in commands) host.Run(command);
                host.Run("quit");
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
