using log4net;
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Outlook = Microsoft.Office.Interop.Outlook;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace OutlookAddIn2010
{
    /// <summary>
    /// Represents the "Rainbow" property page for the Options dialog box.
    /// Called when the Tools -> Options menu item is clicked.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public partial class OptionPropertyPage : UserControl, Outlook.PropertyPage
    {
        /// <summary>
        /// The site of the property page, used to call OnStatusChanged when the
        /// page becomes dirty.
        /// </summary>
        private Outlook.PropertyPageSite site;

        /// <summary>
        /// Stores whether the page is dirty (had changes to its values made by
        /// the user).
        /// </summary>
        private bool isDirty;

        /// <summary>
        /// Stores whether the PropertyPage initialization is done.
        /// </summary>
        private bool initDone;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(OptionPropertyPage));

        public OptionPropertyPage()
        {
            log.Debug("[OptionPropertyPage] constructor");

            InitializeComponent();
            // UpdateFields runs before initDone is set, so setting CBActivateLogs.Checked here
            // fires CheckStateChanged without marking the page dirty.
            UpdateFields();

            GBLogs.Text = ThisAddIn.labels.GetProperty("LblLogLevel");
            CBActivateLogs.Text = ThisAddIn.labels.GetProperty("LblActivateFullLogs");

            var attribute = Assembly.GetExecutingAssembly().GetCustomAttributes(true).OfType<AssemblyConfigurationAttribute>().FirstOrDefault();

            if (attribute != null)
            { LBL_AssemblyConfiguration.Text = attribute.Configuration; }
            else
            { LBL_AssemblyConfiguration.Text = ""; }

            // Must stay after every programmatic change to the controls, or opening the page would
            // already enable Apply.
            initDone = true;
        }

        /// <summary>
        /// Sets the fields in the disposition with the current values.
        /// </summary>
        public void UpdateFields()
        {
            LblVersionNumber.Text = typeof(OptionPropertyPage).Assembly.GetName().Version.ToString();

            Level repoLogLevel = ((Hierarchy)log4net.LogManager.GetRepository()).Root.EffectiveLevel;
            // Only an effective root level of exactly Debug ticks the box; any other level, lower
            // or higher, shows it unticked.
            CBActivateLogs.Checked = repoLogLevel == log4net.Core.Level.Debug;
            log.DebugFormat("[OptionPropertyPage] UpdateFields - effective log level is [{0}]", repoLogLevel.ToString());
        }

        /// <summary>
        /// Called when the user chooses the Apply button in the Options dialog box.
        /// </summary>
        protected virtual void OnApply()
        {
            // An unticked box means Info, so applying while the level is, say, Warn resets it to
            // Info.
            Level newLogLevelToApply = log4net.Core.Level.Info;
            if (CBActivateLogs.Checked)
            { newLogLevelToApply = log4net.Core.Level.Debug; }
            Level currentEffectiveLogLevel = ((Hierarchy)log4net.LogManager.GetRepository()).Root.EffectiveLevel;
            // Compared with the effective level so that an unchanged choice writes nothing.
            if (newLogLevelToApply != currentEffectiveLogLevel)
            {
                ((Hierarchy)log4net.LogManager.GetRepository()).Root.Level = newLogLevelToApply;
                // The root level set above takes effect at once; this call passes the same level
                // on with the read configuration so it is saved there.
                ThisAddIn.ChangeLog4NetRootLogLevel(ThisAddIn.ReadLog4NetConf(), newLogLevelToApply);
                // Logged after the change, so this line only appears when Debug was just switched
                // on.
                log.DebugFormat("[OnApply] new log level [{0}]", newLogLevelToApply.ToString());
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            log.Debug("[OnLoad]");

            //
            // Get the "site" for the page.
            //

            Type oleObjectType = typeof(UserControl).Assembly.GetType("System.Windows.Forms.UnsafeNativeMethods+IOleObject");
            if (oleObjectType == null)
            {
                throw new InvalidOperationException("Could not get 'System.Windows.Forms.UnsafeNativeMethods+IOleObject'.");
            }

            MethodInfo getClientSiteMethod = oleObjectType.GetMethod("GetClientSite");
            if (getClientSiteMethod == null)
            {
                throw new InvalidOperationException("Could not get method 'IOleObject.GetClientSite'.");
            }

            // Yields null if the site is not a PropertyPageSite; IsDirty then just skips notifying
            // Outlook.
            this.site = getClientSiteMethod.Invoke(this, null) as Outlook.PropertyPageSite;

            // Runs after the site is stored, so later dirty changes can reach Outlook.
            base.OnLoad(e);
        }

        /// <summary>
        /// True if the page is dirty (has had changes made by the user to it's
        /// settings); false otherwise.
        /// </summary>
        /// <remarks>
        /// This property is the implementation of IsDirty. Microsoft Outlook
        /// checks the value of this property to determine whether to call OnOK
        /// (the Apply button) or not.
        /// </remarks>
        [System.ComponentModel.Browsable(false)]
        public bool IsDirty
        {
            get
            {
                return this.isDirty;
            }
            set
            {
                // Ignored until the constructor finishes, and when the value is unchanged, so
                // Outlook is notified once per real change.
                if (this.initDone && this.isDirty != value)
                {
                    this.isDirty = value;

                    if (this.site != null)
                    {
                        this.site.OnStatusChange();
                    }
                }
            }
        }

        /// <summary>
        /// Apply changes to the settings. Note that Outlook may call this more
        /// than once if multiple Apply buttons are pressed or the dialog OK
        /// button is pressed (which also calls Apply).
        /// </summary>
        public void Apply()
        {
            OnApply();
            // Writes the field directly, so Outlook gets no status change for the reset.
            this.isDirty = false;
        }

        #region Unused Outlook.PropertyPage methods, properties and events.

        /// <summary>
        /// Dirty property of the IPropertyPage. Called by Outlook when it's about to
        /// close the Options dialog box to determine if OnOK should be called.
        /// </summary>
        bool Outlook.PropertyPage.Dirty
        {
            get { return this.IsDirty; }
        }

        /// <summary>
        /// Not used.
        /// </summary>
        public virtual void GetPageInfo(ref string HelpFile, ref int HelpContext)
        {
        }

        #endregion

        private void CBActivateLogs_CheckStateChanged(object sender, EventArgs e)
        {
            // Any toggle marks the page dirty, even one back to the start value; OnApply then
            // finds nothing to change.
            this.IsDirty = true;
        }
    }
}
