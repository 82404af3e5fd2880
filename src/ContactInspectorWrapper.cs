/*
 * Keeps one contact inspector's ribbon in step with the contact it shows. The constructor hooks
 * the item's PropertyChange and the inspector's Activate, Deactivate and Close events. Each
 * property change calls UpdateContactInspectorRibbon. That method writes the contact's address,
 * phones and WebRTC permissions into the static ThisAddIn.inspectorPhonesAndUserContext,
 * recomputes ThisAddIn.buttonsStatus.inpectorButtons and raises ContactInspectorInvalidateControl
 * so a listener can redraw the group. On Close all handlers are detached before
 * ContactInspectorClose is raised.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.Xml.Serialization;
using log4net;
using log4net.Appender;
using Microsoft.Office.Interop.Outlook;

namespace OutlookAddIn2010
{
    // *
    // * Contact inspector events per instance
    // *
    class ContactInspectorWrapper
    {
        private Microsoft.Office.Interop.Outlook.Inspector inspector;
        /// <summary>
        /// Taken once from inspector.CurrentItem in the constructor, so the wrapper follows that
        /// item for its whole life.
        /// </summary>
        private ContactItem contactItem;

        #region Events

        public event EventHandler ContactInspectorClose;
        /// <summary>
        /// Carries the ID of the ribbon control to redraw, and is raised only after the shared
        /// button status has been recomputed.
        /// </summary>
        public event EventHandler<IdEventArgs> ContactInspectorInvalidateControl;
        #endregion

        public ContactInspectorWrapper(Microsoft.Office.Interop.Outlook.Inspector inspector)
        {
            this.inspector = inspector;
            contactItem = inspector.CurrentItem as ContactItem;
            contactItem.PropertyChange += ContactItem_PropertyChange;
            ((InspectorEvents_10_Event)inspector).Activate += ContactInspectorWrapper_Activate;
            inspector.Deactivate += ContactInspectorWrapper_Deactivate;
            ((InspectorEvents_10_Event)inspector).Close += ContactInspector_Close;
        }

        /// <summary>
        /// Handlers are removed before RaiseClose, so no further PropertyChange can reach this
        /// wrapper once a listener drops it.
        /// </summary>
        private void ContactInspector_Close()
        {
            contactItem.PropertyChange -= ContactItem_PropertyChange;
            ((InspectorEvents_10_Event)inspector).Activate -= ContactInspectorWrapper_Activate;
            inspector.Deactivate -= ContactInspectorWrapper_Deactivate;
            ((InspectorEvents_10_Event)inspector).Close -= ContactInspector_Close;
            RaiseClose();
        }

        /// <summary>
        /// Name is not inspected: every property change triggers a full recompute of the contact's
        /// buttons.
        /// </summary>
        private void ContactItem_PropertyChange(string Name)
        {
            UpdateContactInspectorRibbon();
        }

        private void ContactInspectorWrapper_Deactivate()
        {
        }

        private void ContactInspectorWrapper_Activate()
        {
        }
        
        static readonly ILog log = LogManager.GetLogger(typeof(ContactInspectorWrapper));


        /// <summary>
        /// Reads the contact, fills the shared inspector context and button status, then asks for
        /// the contact group to be redrawn. Every exception is logged and swallowed, so this
        /// handler does not throw back into Outlook.
        /// </summary>
        public void UpdateContactInspectorRibbon()
        {
            try
            {
                log.Debug("[UpdateContactInspectorRibbon] - START");

                if (ThisAddIn.shutDown) return;

                // Takes the first non-empty of the three email slots. With Email1 empty and Email2
                // set, Email2 is used and Email3 is not read. If all three are empty, the empty
                // value is still passed on to the SMTP conversion.
                string smtpAddress = contactItem.Email1Address;
                if (string.IsNullOrEmpty(smtpAddress))
                {
                    smtpAddress = contactItem.Email2Address;
                    if (string.IsNullOrEmpty(smtpAddress))
                    {
                        smtpAddress = contactItem.Email3Address;
                    }
                }

                smtpAddress = ToolboxOutlook.GetSMTPEmailAddress(smtpAddress);

                // The context is static and shared with every other inspector, so the inspector
                // updated last decides what the buttons show. A null phone list becomes an empty
                // list before button status is computed.
                ThisAddIn.inspectorPhonesAndUserContext.PhonesList = ToolboxOutlook.GetPhoneslistFromContact(contactItem, null);
                if (ThisAddIn.inspectorPhonesAndUserContext.PhonesList == null)
                {
                    ThisAddIn.inspectorPhonesAndUserContext.PhonesList = new System.Collections.Generic.List<ThisAddIn.Phone>();
                }

                bool webRTCAvailable = false;
                bool sharingAvailable = false;

                ThisAddIn.usersPool.GetWebRtcPermissions(smtpAddress, ref webRTCAvailable, ref sharingAvailable);

                ThisAddIn.inspectorPhonesAndUserContext.WebRTCAvailable = webRTCAvailable;
                ThisAddIn.inspectorPhonesAndUserContext.SharingAvailable = sharingAvailable;
                ThisAddIn.inspectorPhonesAndUserContext.SmtpAddress = smtpAddress;

                ThisAddIn.inspectorPhonesAndUserContext.ImAddress = contactItem.IMAddress;

                // A single contact counts as one selection, and CallSubMenuName names the contact
                // tab's call sub-menu control.
                ButtonsEnvironment env = new ButtonsEnvironment();
                env.NbSelected = 1;
                env.PhonesAndUserContext = ThisAddIn.inspectorPhonesAndUserContext;
                env.CallSubMenuName = "ALEBtnTabContactCall_btn";
                env.CalendarView = false;

                // Writes into the shared inspector button table through the ref. The invalidation
                // that follows lets the ribbon read the new states.
                ThisAddIn.buttonsGlobalStatus.SetButtonsStatus(env, ref ThisAddIn.buttonsStatus.inpectorButtons);

                RaiseInvalidateControl("ALEGroupTabContact");

                log.Debug("[UpdateContactInspectorRibbon] - END");
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[UpdateContactInspectorRibbon] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        private void RaiseInvalidateControl(String controlID)
        {
            if (ContactInspectorInvalidateControl != null)
            {
                ContactInspectorInvalidateControl(this, new IdEventArgs(controlID));
            }
        }

        private void RaiseClose()
        {
            if (ContactInspectorClose != null)
            {
                ContactInspectorClose(this, EventArgs.Empty);
            }
        }

        public Microsoft.Office.Interop.Outlook.Inspector Inspector
        {
            get { return inspector; }
        }
    }
}
