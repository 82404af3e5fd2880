/*
 * Tests of the full-logs option, switched from the ribbon's launcher dialog and from the options
 * page. Each test checks the host's output, the level in the log XML, and the lines appended to
 * the log file, all in the user's application-data folder. FromInfo sets the stored level to INFO
 * first and hands the test the log's length at that moment. It restores the user's XML afterwards
 * even if the test fails. LoggedSince then returns only what the test's runs appended.
 */
using System;
using System.IO;
using Xunit;

namespace OutlookAddIn2010.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// The log XML and the log file both live in this folder, which is shared with the user's
        /// own setup.
        /// </summary>
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lormevan-Talrovio Enterprise", "Rainbow");
        private static readonly string Xml = Path.Combine(Folder, "outlookExtensions-log.xml"), LogFile = Path.Combine(Folder, "outlookExtensions.log");

        /// <summary>Runs the test from full logs off, given what the log held before, and puts the user's XML back after.</summary>
        private static void FromInfo(Action<long> test)
        {
            // When no XML exists, saved stays null: nothing is rewritten or restored, and the
            // level asserts then depend on what the add-in writes.
            string saved = File.Exists(Xml) ? File.ReadAllText(Xml) : null;
            // Only the quoted "DEBUG" value is replaced, so every test begins with full logs off.
            if (saved != null) File.WriteAllText(Xml, saved.Replace("\"DEBUG\"", "\"INFO\""));
            try
            {
                test(File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0);
            }
            finally
            {
                if (saved != null) File.WriteAllText(Xml, saved);
            }
        }

        private static string LoggedSince(long logged)
        {
            string log = File.ReadAllText(LogFile);
            // Math.Min returns an empty string if the log shrank below the recorded offset. For
            // example, an offset of 500 against a 300-character log gives Substring(300), which is
            // "".
            return log.Substring((int)Math.Min(logged, log.Length));
        }

        [Fact]
        public void LauncherDialogSwitchesFullLogsAtOnceAndTheChoiceHoldsAfterARestart()
        {
            // The temp file is deleted so the host gets a fresh store path with no store behind
            // it.
            string store = Path.GetTempFileName();
            File.Delete(store);
            FromInfo(logged =>
            {
                string first = HostSession.RunProcess(store, "ribbon", "click ALEGroupTabMailLauncher", "tick Activate full logs", "answer OK");
                Assert.Contains("dialog \"Rainbow options\" | 1.0.0.0 [ ] Activate full logs <OK> <Cancel>", first);
                Assert.Contains("<level value=\"DEBUG\" />", File.ReadAllText(Xml));
                Assert.Contains("[Apply] new log level [DEBUG]", LoggedSince(logged));

                // The second run uses the same store and finds the box ticked, so ticking it again
                // toggles back to INFO.
                string second = HostSession.RunProcess(store, "ribbon", "click ALEGroupTabMailLauncher", "tick Activate full logs", "answer OK");
                Assert.Contains("dialog \"Rainbow options\" | 1.0.0.0 [x] Activate full logs <OK> <Cancel>", second);
                Assert.Contains("<level value=\"INFO\" />", File.ReadAllText(Xml));
            });
        }

        [Fact]
        public void OptionsPageTickedAndOkAppliesFullLogs()
        {
            FromInfo(logged =>
            {
                string output = HostSession.RunProcess(null, "options", "tick Activate full logs", "answer OK");
                Assert.Contains("[x] Activate full logs <OK>", output);
                Assert.Contains("applied OptionPropertyPage", output);
                Assert.Contains("<level value=\"DEBUG\" />", File.ReadAllText(Xml));
                // The options page logs under [OnApply], while the launcher dialog logs under
                // [Apply].
                Assert.Contains("[OnApply] new log level [DEBUG]", LoggedSince(logged));
            });
        }
    }
}
