/*
 * Works out, for each button of the add-in, whether it is shown and whether it can be clicked. A
 * static boolean array, indexed by ButtonName, holds what the registry restriction string and the
 * user's rights allow. UpdateStaticStatus rebuilds that array and then copies it into the dynamic
 * array. SetButtonsStatus combines both arrays with the current selection (ButtonsEnvironment),
 * the global call state and the connection state. It writes label, visibility and enabled flag
 * into a caller-owned dictionary of Status entries, keyed by button name as
 * CreateDefaultButtonsStatus builds it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;

namespace OutlookAddIn2010
{
    public class ButtonsGlobalStatus
    {
        // Status of static elements (restriction list...)
        bool[] buttonsStatus;

        // Status of dynamic elements (NbSelected...)
        bool[] buttonsDynamicStatus;
        /// <summary>
        /// Built from the registry string in the constructor and again by every UpdateStaticStatus
        /// that is not in the stopped state; RestrictByRegistry asks it about each button.
        /// </summary>
        ButtonsRestriction buttonsRestriction;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ButtonsGlobalStatus));

        public ButtonsGlobalStatus()
        {

            log.Debug("[ButtonsGlobalStatus] constructor");
            buttonsRestriction = new ButtonsRestriction(OutlookAddIn2010.ToolboxUtil.ReadHKCUKey("SOFTWARE\\RenbeZa Enterprise\\Rainbow\\Outlook", "ButtonsRestrictions", ""));


            // Both arrays are indexed by (int)ButtonName, so each enum value must lie between 0
            // and the value count minus one. The enum is looked up by its full name as a string,
            // so renaming or moving ButtonName makes this lookup return null and the constructor
            // throw.
            int enumLength = Enum.GetValues(Type.GetType("OutlookAddIn2010.ButtonName")).Length;
            buttonsStatus = new bool[enumLength];
            buttonsDynamicStatus = new bool[enumLength];
            // The static array must be filled before it is copied; UpdateStaticStatus already ends
            // with UpdateDynamicStatus, so the next call repeats that copy.
            UpdateStaticStatus();
            UpdateDynamicStatus();

        }


        /// <summary>
        /// The buttonsStatus parameter hides the field of the same name: in this method the name
        /// means the dictionary, while IsVisible and IsEnabled read the arrays. Every key used
        /// below must exist in the dictionary. cmContext is only logged.
        /// </summary>
        public void SetButtonsStatus(ButtonsEnvironment buttonsEnvironment, ref Dictionary<string, ThisAddIn.Status> buttonsStatus, bool cmContext = false)
        {

            try
            {

                int nbSel = buttonsEnvironment.NbSelected;
                bool calendarView = buttonsEnvironment.CalendarView;

                log.DebugFormat("[SetButtonsStatus] - cmContext:[{0}] - nbSelected:[{1}] - PhonesAndUserContext:[{2}] - User status:[A:{3} AW:{4} VW:{5} CW:{6}]",
                                cmContext, nbSel, buttonsEnvironment.PhonesAndUserContext.ToString(), ThisAddIn.userStatus.InAudioCall, ThisAddIn.userStatus.InAudioWebRTCCall, ThisAddIn.userStatus.InVideoWebRTCCall, ThisAddIn.userStatus.InConferenceWebRTCCall);



                int nbPhones;
                bool showCM;
                ThisAddIn.Status status;
                bool isVisible;

                string smtp = buttonsEnvironment.PhonesAndUserContext.SmtpAddress;

                // Update CallMenu visibility & state
                nbPhones = buttonsEnvironment.PhonesAndUserContext.PhonesList == null ? 0 : buttonsEnvironment.PhonesAndUserContext.PhonesList.Count;
                // nbPhones is the number of the contact's phone numbers, or 0 when the list is
                // null. It is forced to 0 when the address is the user's own, so the call buttons
                // take the disabled branch below.
                if (buttonsEnvironment.PhonesAndUserContext.PhonesList != null && ThisAddIn.usersPool.IsEmailInvolvedMyself(smtp))
                {
                    log.Debug("[SetButtonsStatus]  - Avoid to start audio/video conversation with himself");
                    nbPhones = 0;
                }


                //
                // Update TAB status - no item selected or calendar view
                //

                // Set status of connect button
                status = buttonsStatus["Connect"];
                // Status entries are assigned through the dictionary indexer in the sub-menu loop,
                // so Status is a reference type, and changes made through this local land in the
                // dictionary entry.
                status.label = ConnectButtonLabel();
                status.isVisible = ConnectButtonVisible();
                status.isEnabled = ConnectButtonEnabled();

                showCM = false;


                // Update Call visibility & state
                isVisible = IsVisible(ButtonName.CALL);
                status = buttonsStatus["Call"];
                // With no usable number, or with other than exactly one selected item, Call keeps
                // its static visibility but is disabled, and CallMenu is hidden and disabled.
                if (nbPhones == 0 || showCM || nbSel != 1)
                {
                    status.isVisible = isVisible;
                    status.isEnabled = false;
                    status = buttonsStatus["CallMenu"];
                    status.isVisible = false;
                    status.isEnabled = false;
                }
                else
                {
                    // Exactly one of Call and CallMenu can show. With nbPhones 1, Call shows and
                    // is enabled if the dynamic CALL entry is true. With nbPhones 3, CallMenu
                    // shows instead.
                    status.isVisible = isVisible && nbPhones <= 1;
                    status.isEnabled = nbPhones == 1 && IsEnabled(ButtonName.CALL);
                    log.DebugFormat("[SetButtonsStatus] Call - isVisible=[{0}] - isEnabled=[{1}] - cmContext=[{2}]", status.isVisible, status.isEnabled, cmContext);

                    status = buttonsStatus["CallMenu"];
                    status.isVisible = isVisible && nbPhones > 1;
                    status.isEnabled = nbPhones > 1 && IsEnabled(ButtonName.CALL);
                    log.DebugFormat("[SetButtonsStatus] CallMenu - isVisible=[{0}] - isEnabled=[{1}] - cmContext=[{2}]", status.isVisible, status.isEnabled, cmContext);

                    // Sub-menu keys are the prefix plus the digits 1 to 5, and only their
                    // visibility is set. With nbPhones 3, entries 1 to 3 are visible and 4 to 5
                    // are hidden. If a key is missing, the lookup throws, and the catch below logs
                    // it.
                    if (nbPhones > 1)
                    {
                        // Update CM for sub-menu entries (personal and professional)
                        for (int i = 1; i < 6; i++)
                            buttonsStatus[buttonsEnvironment.CallSubMenuName + i.ToString()].isVisible = (i <= nbPhones) && IsEnabled(ButtonName.CALL);

                        // The optional second sub-menu follows the same numbering and visibility
                        // rule as the first.
                        if (!String.IsNullOrEmpty(buttonsEnvironment.CallSubMenu2Name)) // There is a second sub-menu
                            for (int i = 1; i < 6; i++)
                                buttonsStatus[buttonsEnvironment.CallSubMenu2Name + i.ToString()].isVisible = (i <= nbPhones) && IsEnabled(ButtonName.CALL);

                    }
                }

                // Video call
                isVisible = IsVisible(ButtonName.VIDEOCALL);
                status = buttonsStatus["VideoCall"];
                status.isVisible = isVisible;
                // Video is enabled only for a single selection when WebRTC is available and,
                // through IsEnabled, no WebRTC call is in progress.
                if (showCM || nbSel != 1)
                    status.isEnabled = false;
                else
                    status.isEnabled = buttonsEnvironment.PhonesAndUserContext.WebRTCAvailable && IsEnabled(ButtonName.VIDEOCALL);

                // Sharing
                isVisible = IsVisible(ButtonName.SHARING);
                status = buttonsStatus["Sharing"];
                status.isVisible = isVisible;
                // Sharing reuses the VIDEOCALL enable rule, so any WebRTC call in progress also
                // disables it.
                if (showCM || nbSel != 1)
                    status.isEnabled = false;
                else
                    status.isEnabled = buttonsEnvironment.PhonesAndUserContext.SharingAvailable && IsEnabled(ButtonName.VIDEOCALL);

                // IM
                isVisible = IsVisible(ButtonName.IM);



                if (showCM || nbSel != 1)
                {
                    status = buttonsStatus["Im"];
                    status.isVisible = isVisible;
                    status.isEnabled = false;
                }
                else
                {
                    status = buttonsStatus["Im"];
                    status.isVisible = isVisible;
                    // Visibility has already been written above, so an empty address or the user's
                    // own address disables IM but leaves it shown.
                    if (isVisible)
                    {
                        if (String.IsNullOrEmpty(smtp))
                            isVisible = false;
                        else
                        {
                            if (ThisAddIn.usersPool.IsEmailInvolvedMyself(smtp))
                            {
                                log.Debug("SetButtonsStatus - Avoid to start IM conversation with himself");
                                isVisible = false;
                            }
                        }
                    }

                    status.isEnabled = isVisible;
                }

                // Bubble
                isVisible = IsVisible(ButtonName.CREATEBUBBLE);


                if (showCM || nbSel != 1)
                {
                    status = buttonsStatus["Bubble"];
                    status.isVisible = isVisible;
                    status.isEnabled = false;
                }
                else
                {
                    status = buttonsStatus["Bubble"];
                    status.isVisible = isVisible;
                    // Bubble is disabled when the context is a mail with a single recipient.
                    status.isEnabled = !buttonsEnvironment.PhonesAndUserContext.MailAndOneRecipient;

                }

                // Hang up
                status = buttonsStatus["HangUp"];
                status.isVisible = IsVisible(ButtonName.HANGUP);
                // HangUp needs both its dynamic entry and a Connected connection state.
                status.isEnabled = IsEnabled(ButtonName.HANGUP) && ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.Connected;


                // insert bubble
                isVisible = IsVisible(ButtonName.INSERTBUBBLE);
                status = buttonsStatus["InsertBubble"];
                status.isVisible = isVisible;
                status.isEnabled = true; // We can use this button whatever the conversation has already been created or not
                log.DebugFormat("[SetButtonsStatus] insert bubble is [{0}]", status.isVisible ? "VISIBLE" : "HIDDEN");
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing key or a null context, is logged and swallowed.
                // Entries written before it keep their new values, and the rest keep their old
                // ones.
                log.WarnFormat("[SetButtonsStatus] Exception [{0}]", OutlookAddIn2010.ToolboxUtil.SerializeException(ex));
            }

        }

        /// <summary>
        /// Clears only the static array; UpdateStaticStatus copies the result into the dynamic
        /// array afterwards.
        /// </summary>
        private void ResetButtonsStatus()
        {

            foreach (var element in Enum.GetValues(typeof(ButtonName)).Cast<ButtonName>())
            {
                log.DebugFormat("[ResetButtonsStatus] - ButtonName:[{0}] is set to false", element);
                buttonsStatus[(int)element] = false;
            }

        }

        /// <summary>
        /// When the Connect button is visible, every entry is cleared. Otherwise registry
        /// restriction runs first and overwrites every entry, and user rights then only turn true
        /// entries false, so a button stays on only when both allow it.
        /// </summary>
        public void UpdateStaticStatus()
        {
            IEnumerable<ButtonName> buttonValues = Enum.GetValues(typeof(ButtonName)).Cast<ButtonName>();

            if (ConnectButtonVisible())
            {
                // Add-in is stopped: enforce NONE of function/buttons status (whatever compile, restriction & rights)
                this.ResetButtonsStatus();
            }
            else
            {
                // Button availability is limited by personal restriction (registry)? And then update status
                buttonsRestriction = new ButtonsRestriction(OutlookAddIn2010.ToolboxUtil.ReadHKCUKey("SOFTWARE\\RenbeZa Enterprise\\Rainbow\\Outlook", "ButtonsRestrictions", ""));
                RestrictByRegistry(buttonValues);

                // Button availability is limited by personal rights? And then update status
                RestrictByUserRights(buttonValues);

            }


            // Because there are now static status (see RestrictByUserRights), we synchronize the lists of static and dynamic status
            this.UpdateDynamicStatus();
        }

        /// <summary>
        /// Copies element by element; both arrays have the enum length set in the constructor.
        /// IsVisible reads the static array and IsEnabled reads the dynamic one.
        /// </summary>
        public void UpdateDynamicStatus()
        {
            int nbElements = buttonsStatus.Length;

            for (int i = 0; i < nbElements; i++)
            {
                buttonsDynamicStatus[i] = buttonsStatus[i];
            }
        }

        /// <summary>
        /// type picks the key prefixes of the numbered call sub-menu entries for mail and for
        /// contacts. "inspector", "contextMenuExplorerButtons" and "contextMenuContactCardButtons"
        /// each have their own pair, and any other value, null included, keeps the first pair. The
        /// result holds 20 entries: Call, CallMenu, ten numbered entries with empty labels and
        /// eight other buttons.
        /// </summary>
        public static Dictionary<string, ThisAddIn.Status> CreateDefaultButtonsStatus(string type)
        {
            string ismail = "ALEMenuTabMailCall_btn";
            string iscontact = "ALEMenuTabContactsCall_btn";
            if (type == "inspector")
            {
                ismail = "ALEBtnTabReadMessageCall_btn";
                iscontact = "ALEBtnTabContactCall_btn";
            }
            else if (type == "contextMenuExplorerButtons")
            {
                ismail = "ALECMMenuTabMailCall_btn";
                iscontact = "ALECMMenuTabContactsCall_btn";
            }
            else if (type == "contextMenuContactCardButtons")
            {
                ismail = "ALECCMenuTabMailCall_btn";
                iscontact = "ALECCMenuTabContactsCall_btn";
            }

            Dictionary<string, ThisAddIn.Status> buttonsStatus = new Dictionary<string, ThisAddIn.Status>();
            buttonsStatus.Add("Call", new ThisAddIn.Status(ThisAddIn.labels.GetProperty("LblCall")));
            buttonsStatus.Add("CallMenu", new ThisAddIn.Status(ThisAddIn.labels.GetProperty("LblCall")));
            for (int i = 1; i < 6; i++)
            {
                buttonsStatus.Add(ismail + i, new ThisAddIn.Status(""));
                buttonsStatus.Add(iscontact + i, new ThisAddIn.Status(""));
            }
            buttonsStatus.Add("Im", new ThisAddIn.Status(ThisAddIn.labels.GetProperty("LblIm")));
            buttonsStatus.Add("Bubble", new ThisAddIn.Status(ThisAddIn.labels.GetProperty("LblIm")));
            buttonsStatus.Add("Group", new ThisAddIn.Status(ThisAddIn.labels.GetProperty("LblGrpALE")));
            buttonsStatus.Add("Connect", new ThisAddIn.Status(ThisAddIn.labels.GetProperty("LblConnect")));
            buttonsStatus.Add("VideoCall", new ThisAddIn.Status(ThisAddIn.labels.GetProperty("LblVideoCall")));
            buttonsStatus.Add("Sharing", new ThisAddIn.Status(ThisAddIn.labels.GetProperty("LblSharing")));
            buttonsStatus.Add("HangUp", new ThisAddIn.Status(ThisAddIn.labels.GetProperty("LblHangUp")));
            buttonsStatus.Add("InsertBubble", new ThisAddIn.Status(ThisAddIn.labels.GetProperty("LblInsertBubble")));

            foreach (var element in buttonsStatus)
            {
                log.DebugFormat("[CreateDefaultButtonsStatus] button: key [{0}] status [isVisible:{1}, isEnabled:{2}, label:{3}]", element.Key, element.Value.isVisible, element.Value.isEnabled, element.Value.label);
            }

            return buttonsStatus;
        }

        /// <summary>
        /// These three forward to the add-in instance. UpdateStaticStatus treats a visible Connect
        /// button as the stopped state.
        /// </summary>
        public bool ConnectButtonVisible()
        {
            return Globals.ThisAddIn.ConnectButtonVisible();
        }
        bool ConnectButtonEnabled()
        {
            return Globals.ThisAddIn.ConnectButtonEnabled();
        }

        string ConnectButtonLabel()
        {
            return Globals.ThisAddIn.ConnectButtonLabel();
        }

        /// <summary>
        /// Sets every entry from the restriction object, where true means the button is allowed.
        /// </summary>
        void RestrictByRegistry(IEnumerable<ButtonName> buttonValues)
        {
            // Restriction scan for menu elements
            foreach (var element in buttonValues)
            {
                buttonsStatus[(int)element] = buttonsRestriction.IsAvailable(element);
            }

        }


        /// <summary>
        /// Maps each button to a user right. CALL needs Call or PabxCall, VIDEOCALL and SHARING
        /// need VideoCall, and CREATEBUBBLE and INSERTBUBBLE need CreateBubble. IM and HANGUP each
        /// have their own right. Buttons without a case keep the registry result.
        /// </summary>
        void RestrictByUserRights(IEnumerable<ButtonName> buttonValues)
        {
            int indexAccess;

            foreach (ButtonName element in buttonValues)
            {
                indexAccess = (int)element;
                // Test only if the button is not yet disabled
                if (buttonsStatus[indexAccess])
                {
                    switch (element)
                    {
                        case ButtonName.CALL:
                            buttonsStatus[indexAccess] = ThisAddIn.userStatus.Call || ThisAddIn.userStatus.PabxCall;
                            break;
                        case ButtonName.VIDEOCALL:
                            buttonsStatus[indexAccess] = ThisAddIn.userStatus.VideoCall;
                            break;
                        case ButtonName.SHARING:
                            buttonsStatus[indexAccess] = ThisAddIn.userStatus.VideoCall;
                            break;
                        case ButtonName.IM:
                            buttonsStatus[indexAccess] = ThisAddIn.userStatus.Im;
                            break;

                        case ButtonName.HANGUP:
                            buttonsStatus[indexAccess] = ThisAddIn.userStatus.Hangup;
                            break;

                        case ButtonName.CREATEBUBBLE:
                            buttonsStatus[indexAccess] = ThisAddIn.userStatus.CreateBubble;
                            break;

                        case ButtonName.INSERTBUBBLE:
                            buttonsStatus[indexAccess] = ThisAddIn.userStatus.CreateBubble;
                            break;

                    }
                }

            }
        }

        /// <summary>
        /// With no array, every button counts as visible.
        /// </summary>
        private bool IsVisible(ButtonName name)
        {
            if (buttonsStatus == null)
                return true;
            return buttonsStatus[(int)name];
        }

        private bool IsEnabled(ButtonName name)
        {
            if (buttonsDynamicStatus == null)
                return true;

            // VIDEOCALL ignores the dynamic array and depends only on the three WebRTC call flags.
            // Its visibility still comes from the static array.
            if (name == ButtonName.VIDEOCALL)
            {
                // WebRTC VideoCall capability is constrained by the busy capability
                return !ThisAddIn.userStatus.InAudioWebRTCCall && !ThisAddIn.userStatus.InVideoWebRTCCall && !ThisAddIn.userStatus.InConferenceWebRTCCall;
            }

            return buttonsDynamicStatus[(int)name];
        }

    }
}
