using System;
using System.IO;
using Xunit;

namespace OutlookAddIn2010.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void LauncherDialogSwitchesFullLogsAtOnceAndTheChoiceHoldsAfterARestart()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lormevan-Talrovio Enterprise", "Rainbow");
            string xml = Path.Combine(folder, "outlookExtensions-log.xml"), logFile = Path.Combine(folder, "outlookExtensions.log");
            string saved = File.Exists(xml) ? File.ReadAllText(xml) : null;
            string store = Path.GetTempFileName();
            File.Delete(store);
            if (saved != null) File.WriteAllText(xml, saved.Replace("\"DEBUG\"", "\"INFO\""));
            try
            {
                long logged = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
                string first = HostSession.RunProcess(store, "ribbon", "click ALEGroupTabMailLauncher", "tick Activate full logs", "answer OK");
                Assert.Contains("dialog \"Rainbow options\" | 1.0.0.0 [ ] Activate full logs <OK> <Cancel>", first);
                Assert.Contains("<level value=\"DEBUG\" />", File.ReadAllText(xml));
                Assert.Contains("[Apply] new log level [DEBUG]", File.ReadAllText(logFile).Substring((int)Math.Min(logged, new FileInfo(logFile).Length)));

                string second = HostSession.RunProcess(store, "ribbon", "click ALEGroupTabMailLauncher", "tick Activate full logs", "answer OK");
                Assert.Contains("dialog \"Rainbow options\" | 1.0.0.0 [x] Activate full logs <OK> <Cancel>", second);
                Assert.Contains("<level value=\"INFO\" />", File.ReadAllText(xml));
            }
            finally
            {
                if (saved != null) File.WriteAllText(xml, saved);
            }
        }
    }
}
