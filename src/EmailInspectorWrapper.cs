/*
 * Keeps the ribbon of one mail inspector in step with the message it shows. The constructor hooks
 * Activate, Deactivate, PageChange and Close, and each activation runs UpdateEmailInspectorRibbon.
 * That method uses MailItem.Sent to decide whether the window composes or reads a message. For
 * read messages it fills the static ThisAddIn.inspectorPhonesAndUserContext with phones, SMTP
 * address, IM address and WebRTC permissions, then recomputes the shared inspector button table
 * and raises EmailInspectorInvalidateControl with the matching group ID. CheckComposeWindow offers
 * the same compose test to callers, and Close detaches every handler before raising
 * EmailInspectorClose.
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
    // * Mail inspector events per instance
    // *
    class EmailInspectorWrapper
    {
        private Microsoft.Office.Interop.Outlook.Inspector inspector;

        #region Events

        public event EventHandler EmailInspectorClose;
        public event EventHandler<IdEventArgs> EmailInspectorInvalidateControl;
        #endregion

        public EmailInspectorWrapper(Microsoft.Office.Interop.Outlook.Inspector inspector)
        {
            this.inspector = inspector;
            ((Microsoft.Office.Interop.Outlook.InspectorEvents_10_Event)inspector).Activate += EmailInspector_Activate;
            inspector.Deactivate += EmailInspector_Deactivate;
            inspector.PageChange += EmailInspector_PageChange;
            ((Microsoft.Office.Interop.Outlook.InspectorEvents_10_Event)inspector).Close += EmailInspector_Close;
        }

        /// <summary>
        /// Handlers go first, so no later Activate can update the shared context for a closed
        /// window after listeners have been told.
        /// </summary>
        private void EmailInspector_Close()
        {
            ((Microsoft.Office.Interop.Outlook.InspectorEvents_10_Event)inspector).Activate -= EmailInspector_Activate;
            inspector.Deactivate -= EmailInspector_Deactivate;
            inspector.PageChange -= EmailInspector_PageChange;
            ((Microsoft.Office.Interop.Outlook.InspectorEvents_10_Event)inspector).Close -= EmailInspector_Close;
            RaiseClose();
        }

        ~EmailInspectorWrapper()
        {
        }

        static readonly ILog log = LogManager.GetLogger(typeof(EmailInspectorWrapper));

        /// <summary>
        /// Returns true only when the current item is a MailItem that has not been sent, that is, a
        /// compose window. A null item, any other item type, a sent message or an exception all
        /// give false.
        /// </summary>
        public bool CheckComposeWindow()
        {
            log.Debug("[CheckComposeWindow]");

            object currentItem = inspector.CurrentItem;
            if (currentItem != null)
            {
                Microsoft.Office.Interop.Outlook.MailItem mailItem = null;

                try
                {
                    mailItem = currentItem as MailItem;
                    if (mailItem != null)
                    {
                        return !mailItem.Sent;
                    }
                }
                catch (System.Exception ex)
                {
                    log.ErrorFormat("[EmailInspectorWrapper] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
                }
                finally
                {
                    mailItem.ReleaseComObject();
                }
            }
            return false;
        }

        private void EmailInspector_Deactivate()
        {
        }

        /// <summary>
        /// Runs on every activation, so switching between mail windows reloads the shared context
        /// for the window now in front; errors are logged, not thrown.
        /// </summary>
        private void EmailInspector_Activate()
        {
            try
            {
                UpdateEmailInspectorRibbon();
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[EmailInspector_Activate] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        private void EmailInspector_PageChange(ref string ActivePageName)
        {
        }

        /// <summary>
        /// Returns early without touching shared state when there is no inspector, when the add-in
        /// is shutting down, or when the current item is not a MailItem.
        /// </summary>
        public void UpdateEmailInspectorRibbon()
        {
            log.Debug("[UpdateEmailInspectorRibbon] - START");

            if ((inspector == null) || (ThisAddIn.shutDown))
            {
                return;
            }

            Microsoft.Office.Interop.Outlook.MailItem mail = null;

            try
            {
                object currentItem = inspector.CurrentItem;
                if ((currentItem == null) || !(currentItem is Microsoft.Office.Interop.Outlook.MailItem))
                {
                    log.Debug("[UpdateEmailInspectorRibbon] - current item null or not mailitem");
                    return;
                }
                mail = (Microsoft.Office.Interop.Outlook.MailItem)currentItem;

                bool webRTCAvailable = false;
                bool sharingAvailable = false;

                // Every field of the shared context is cleared first, so values left by another
                // inspector or an earlier message never carry over into this one. A compose window
                // keeps these empty values.
                ThisAddIn.inspectorPhonesAndUserContext.PhonesList = null;
                ThisAddIn.inspectorPhonesAndUserContext.SmtpAddress = "";
                ThisAddIn.inspectorPhonesAndUserContext.ImAddress = "";
                ThisAddIn.inspectorPhonesAndUserContext.WebRTCAvailable = false;
                ThisAddIn.inspectorPhonesAndUserContext.SharingAvailable = false;

                // An unsent item is treated as a window being written, for example a reply or a
                // new mail; a sent or received message is a read window.
                bool bIsAReplyWindow = !mail.Sent;
                log.DebugFormat("[UpdateEmailInspectorRibbon] - isAReply [{0}]", bIsAReplyWindow);

                // True only for exactly one recipient; zero or two recipients give false.
                ThisAddIn.inspectorPhonesAndUserContext.MailAndOneRecipient = mail.Recipients.Count == 1;

                // Contact data is looked up only for read windows, using the message's phones and
                // its SMTP address.
                if (!bIsAReplyWindow)
                {
                    ThisAddIn.inspectorPhonesAndUserContext.PhonesList = ToolboxOutlook.GetPhoneslistFromEmail(mail, null);
                    ThisAddIn.inspectorPhonesAndUserContext.SmtpAddress = ToolboxOutlook.GetSMTPEmailAddress(mail);

                    String smtpAddress = ThisAddIn.inspectorPhonesAndUserContext.SmtpAddress;
                    // Permissions and the IM address need an address. With an empty one, both
                    // permissions stay false and ImAddress stays empty.
                    if (!string.IsNullOrEmpty(smtpAddress))
                    {
                        ThisAddIn.usersPool.GetWebRtcPermissions(smtpAddress, ref webRTCAvailable, ref sharingAvailable);

                        ContactItem contact = null;

                        try
                        {
                            // The personal address book is searched first, and the global address
                            // list only when it finds no contact, so a personal entry's IM address
                            // wins.
                            contact = ToolboxOutlook.FindContactItemByEmailAddressInPAB(smtpAddress);
                            if (contact != null)
                            {
                                ThisAddIn.inspectorPhonesAndUserContext.ImAddress = contact.IMAddress;
                            }
                            else
                            {
                                contact = ToolboxOutlook.FindContactItemByEmailAddressInGAL(smtpAddress);
                                if (contact != null)
                                {
                                    ThisAddIn.inspectorPhonesAndUserContext.ImAddress = contact.IMAddress;
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A lookup failure is logged here and does not stop the permissions
                            // already read from being applied below.
                            log.ErrorFormat("[UpdateEmailInspectorRibbon] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
                        }
                        finally
                        {
                            contact.ReleaseComObject();
                        }
                    }
                }

                // Copied after the lookup block, so a compose window, which skipped that block,
                // stores the false defaults.
                ThisAddIn.inspectorPhonesAndUserContext.WebRTCAvailable = webRTCAvailable;
                ThisAddIn.inspectorPhonesAndUserContext.SharingAvailable = sharingAvailable;

                ButtonsEnvironment env = new ButtonsEnvironment();
                env.NbSelected = 1;
                env.PhonesAndUserContext = ThisAddIn.inspectorPhonesAndUserContext;
                // PhonesList stays null for compose windows and may be null from the lookup, so an
                // empty list is supplied before button status is computed.
                if (env.PhonesAndUserContext.PhonesList == null)
                {
                    env.PhonesAndUserContext.PhonesList = new System.Collections.Generic.List<ThisAddIn.Phone>();
                }
                env.CallSubMenuName = "ALEBtnTabReadMessageCall_btn";
                env.CalendarView = false;

                ThisAddIn.buttonsGlobalStatus.SetButtonsStatus(env, ref ThisAddIn.buttonsStatus.inpectorButtons);

                // Compose and read windows show different ribbon groups, so only the group for the
                // current mode is redrawn.
                if (bIsAReplyWindow)
                {
                    log.Debug("[UpdateEmailInspectorRibbon] - Update 'ALEGroupTabNewMailMessage'");
                    RaiseInvalidateControl("ALEGroupTabNewMailMessage");
                }
                else
                {
                    log.Debug("[UpdateEmailInspectorRibbon] - Update 'ALEGroupTabReadMessage'");
                    RaiseInvalidateControl("ALEGroupTabReadMessage");
                }
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[UpdateEmailInspectorRibbon] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                // The mail reference cast from CurrentItem is released on every path through the
                // try, including the early return inside it.
                mail.ReleaseComObject();
            }
        }

        private void RaiseInvalidateControl(String controlID)
        {
            if (EmailInspectorInvalidateControl != null)
            {
                EmailInspectorInvalidateControl(this, new IdEventArgs(controlID));
            }
        }

        private void RaiseClose()
        {
            if (EmailInspectorClose != null)
            {
                EmailInspectorClose(this, EventArgs.Empty);
            }
        }

        public Microsoft.Office.Interop.Outlook.Inspector Inspector
        {
            get { return inspector; }
        }
    }
}
