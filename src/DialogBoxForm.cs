using System;
using System.Drawing;
using System.Windows.Forms;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace OutlookAddIn2010
{
    /// <summary>
    /// The options dialog that the ribbon group's dialog launcher shows: the add-in's version and
    /// the full-logs choice, applied on OK as the Options page applies it.
    /// </summary>
    public class DialogBoxForm : Form
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DialogBoxForm));

        private readonly Label LblVersionNumber = new Label { AutoSize = true, Location = new Point(12, 12) };
        private readonly CheckBox CBActivateLogs = new CheckBox { AutoSize = true, Location = new Point(12, 44) };

        public DialogBoxForm()
        {
            Text = ThisAddIn.labels.GetProperty("LblOptions");
            CBActivateLogs.Text = ThisAddIn.labels.GetProperty("LblActivateFullLogs");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(320, 120);

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(150, 84) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(235, 84) };
            ok.Click += (sender, e) => Apply();
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { LblVersionNumber, CBActivateLogs, ok, cancel });
        }

        /// <summary>
        /// Shows the current version and log level.
        /// </summary>
        public void UpdateFields()
        {
            LblVersionNumber.Text = typeof(DialogBoxForm).Assembly.GetName().Version.ToString();
            CBActivateLogs.Checked = ((Hierarchy)log4net.LogManager.GetRepository()).Root.EffectiveLevel == Level.Debug;
        }

        private void Apply()
        {
            Level newLogLevelToApply = CBActivateLogs.Checked ? Level.Debug : Level.Info;
            Hierarchy hierarchy = (Hierarchy)log4net.LogManager.GetRepository();
            if (newLogLevelToApply != hierarchy.Root.EffectiveLevel)
            {
                hierarchy.Root.Level = newLogLevelToApply;
                ThisAddIn.ChangeLog4NetRootLogLevel(ThisAddIn.ReadLog4NetConf(), newLogLevelToApply);
                log.DebugFormat("[Apply] new log level [{0}]", newLogLevelToApply.ToString());
            }
        }
    }
}
