/*
 * Looks up the phone numbers, SMTP address, IM address and WebRTC/sharing flags of whoever is
 * behind an Outlook item or an Office contact card. The GetSMTPEmailAddress overloads bring
 * addresses to SMTP form, resolving any address without '@' through Outlook recipients, address
 * entries and MAPI properties read with GetProperty. Contacts are then sought first in the default
 * Contacts folder tree with DASL or Jet filters (the PAB methods) and, when ThisAddIn.searchGAL is
 * set, in Active Directory, where the first hit is copied into a new ContactItem. The
 * background-worker handler keys its results by entry ID in a static dictionary and merges them
 * with ThisAddIn.usersPool data. It skips mail in sent, deleted, drafts and outbox folders, whose
 * IDs BuildBadItemsStoreCache must collect before InBadItemsStore can recognize them. A static
 * flag latches once no GAL is found or the domain lookup fails, after which GAL searches return
 * null without contacting AD.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Text;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;
using System.DirectoryServices; 
using System.Linq;
using ActiveDirectory = System.DirectoryServices.ActiveDirectory;

namespace OutlookAddIn2010
{
    class ToolboxOutlook
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ToolboxOutlook)); 
        /// <summary>
        /// MAPI property paths read through PropertyAccessor.GetProperty and placed in DASL
        /// filters. The surname, given-name and display-name paths are also written out again as
        /// literals in FindContactItemStartingByNameInPAB, so editing a constant here does not
        /// change that filter.
        /// </summary>
        private const string PR_NORMALIZED_SUBJECT = "http://schemas.microsoft.com/mapi/proptag/0x0E1D001F";
        private const string PR_CONVERSATION_TOPIC = "http://schemas.microsoft.com/mapi/proptag/0x0070001F";
        private const string PR_SUBJECT = "http://schemas.microsoft.com/mapi/proptag/0x0037001F";
        public const string PR_DISPLAY_NAME = "http://schemas.microsoft.com/mapi/proptag/0x3001001F";
        private const string PR_GIVEN_NAME = "http://schemas.microsoft.com/mapi/proptag/0x3A06001F";
        private const string PR_SURNAME_NAME = "http://schemas.microsoft.com/mapi/proptag/0x3A11001F";
        private const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        /// <summary>
        /// Named-property paths for the three contact e-mail address slots;
        /// FindContactItemByEmailAddressInPAB compares a resolved address against all three,
        /// together with the urn:schemas:contacts email fields, using equality.
        /// </summary>
        private const string PR_EMAIL1_DISPLAY_ADDRESS = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/8084001f";
        private const string PR_EMAIL2_DISPLAY_ADDRESS = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/8094001f";
        private const string PR_EMAIL3_DISPLAY_ADDRESS = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/80a4001f";
        private const string PR_MESSAGE_CLASS = "http://schemas.microsoft.com/mapi/proptag/0x001A001F";
        public const string FInvited = "http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8229000B";
        /// <summary>
        /// Read from mail, meeting and task items as the sender's SMTP address; the worker's
        /// meeting and task branches use its value as it comes, without any further resolution.
        /// </summary>
        private const string PR_RECIPIENT_SENDER_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x5D01001F";
        /// <summary>
        /// Read by GetPhonesListFromSender, which hands the value to the PAB search as read and
        /// only resolves it with GetSMTPEmailAddress(string) for the GAL fallback.
        /// </summary>
        private const string PR_SENDER_EMAIL_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x0C1F001F";
        private const string PR_INTERNET_MESSAGE_ID = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";
        private const string PR_IN_REPLY_TO_ID = "http://schemas.microsoft.com/mapi/proptag/0x1042001F";
        /// <summary>
        /// Multi-valued property read only in cached Exchange modes by
        /// GetSMTPEmailAddress(ContactItem); each value carries a type prefix, and only entries
        /// with the upper-case "SMTP:" prefix are taken.
        /// </summary>
        private const string PR_EMS_AB_PROXY_ADDRESSES = "http://schemas.microsoft.com/mapi/proptag/0x800F101E";

        /// <summary>
        /// Latched to true by IsGALPresent when no Exchange GAL list is found or its scan throws,
        /// and by the simple AD search when the current domain cannot be reached. Nothing in this
        /// class sets it back, so once true every GAL search returns null for the rest of the
        /// process.
        /// </summary>
        private static bool GALNotPresentOrException = false;    // very important for performances


        /// <summary>
        /// Entry IDs of the sent, deleted, drafts and outbox folders of every store, filled once by
        /// BuildBadItemsStoreCache and read by InBadItemsStore(string); while it is empty no folder
        /// counts as non-handled.
        /// </summary>
        private static List<string> NonHandledFoldersEntryIDList = new List<string>();

        /// <summary>
        /// Results of the background worker keyed by entry ID (the item's own, or the sender's
        /// address-entry ID for mail). It is a plain static dictionary cleared wholesale when it
        /// grows past 1000 entries.
        /// </summary>
        private static Dictionary<string, ThisAddIn.PhonesAndUserContext> phonesAndUserContextCache = new Dictionary<string, ThisAddIn.PhonesAndUserContext>();

        /// <summary>
        /// Builds a context for an Office contact card: finds an Outlook contact for the card
        /// (directly, via the PAB or via the GAL), takes its phones, SMTP and IM addresses, then
        /// asks ThisAddIn.usersPool for WebRTC and sharing rights. Returns null only if something
        /// outside the inner try throws.
        /// </summary>
        public static ThisAddIn.PhonesAndUserContext GetPhonesAndUserContextFromContactCard(Microsoft.Office.Core.IMsoContactCard card)
        {
            try
            {
                List<ThisAddIn.Phone> pList = new List<ThisAddIn.Phone>();
                ThisAddIn.PhonesAndUserContext context = new ThisAddIn.PhonesAndUserContext();
                string emailAddress = "";
                string imAddress = "";
                Outlook.ContactItem ci = null;
                Outlook.AddressEntry ae = null;

                // Failures in this block are logged and the context is still built from whatever
                // emailAddress, pList and imAddress hold at that point, so a partial card still
                // gets a result.
                try
                {
                    log.Debug("[GetPhonesAndUserContextFromContactCard] - START");
                    // For an Outlook-type card, card.Address is an address-entry ID that the
                    // session turns back into an AddressEntry.
                    if (card.AddressType == Office.MsoContactCardAddressType.msoContactCardAddressTypeOutlook)
                    {
                        log.Debug("[GetPhonesAndUserContextFromContactCard] - card.AddressType = Office.MsoContactCardAddressType.msoContactCardAddressTypeOutlook");
                        ae = Globals.ThisAddIn.Application.Session.GetAddressEntryFromID(card.Address);
                        if (ae != null)
                        {
                            // A contact linked to the address entry is used as is; in that case
                            // emailAddress stays "" until the contact's Email1Address is read
                            // below.
                            ci = ae.GetContact();
                            if (ci == null)
                            {
                                Outlook.ExchangeUser eu = null;
                                try
                                {
                                    eu = ae.GetExchangeUser();
                                    if (eu != null)
                                    {
                                        // eu.Address can be an Exchange-style address without '@';
                                        // the string overload resolves it through a recipient or
                                        // returns it unchanged if resolution fails.
                                        emailAddress = GetSMTPEmailAddress(eu.Address);
                                        log.DebugFormat("[GetPhonesAndUserContextFromContactCard] - [1]Outlook Contact card has this SMTP address:[{0}]", ToolboxUtil.LogEmail(emailAddress));
                                    }
                                    else
                                    {
                                        log.WarnFormat("[GetPhonesAndUserContextFromContactCard] exchangeUser is null");
                                    }
                                }
                                catch (Exception eExc2)
                                {
                                    log.ErrorFormat("[GetPhonesAndUserContextFromContactCard] - Exception:\r\n{0}", ToolboxUtil.SerializeException(eExc2));
                                }
                                finally
                                {
                                    eu.ReleaseComObject();
                                }

                                // If the Exchange user could not be read, emailAddress is still ""
                                // and the PAB search returns null at once before the GAL is tried.
                                ci = FindContactItemByEmailAddressInPAB(emailAddress);
                                if (ci == null)
                                {
                                    ci = FindContactItemByEmailAddressInGAL(emailAddress);
                                }
                            }
                            else
                            {
                                log.DebugFormat("[GetPhonesAndUserContextFromContactCard] - Contact Item found using AddressEntry:[{0}]", ToolboxUtil.LogFirstAndLastCharacter(ci.FullName));
                            }
                        }
                    }
                    else if (card.AddressType == Office.MsoContactCardAddressType.msoContactCardAddressTypeSMTP)
                    {
                        log.Debug("[GetPhonesAndUserContextFromContactCard] - card.AddressType = Office.MsoContactCardAddressType.msoContactCardAddressTypeSMTP");
                        // An SMTP card address normally already contains '@' and comes back
                        // unchanged; otherwise it goes through recipient resolution like an
                        // Exchange address.
                        emailAddress = GetSMTPEmailAddress(card.Address);
                        log.DebugFormat("[GetPhonesAndUserContextFromContactCard] - [1]SMTP Contact card type has this STMP address:[{0}]", ToolboxUtil.LogEmail(emailAddress));
                        ci = FindContactItemByEmailAddressInPAB(emailAddress);
                        if (ci == null)
                        {
                            ci = FindContactItemByEmailAddressInGAL(emailAddress);
                        }
                    }
                    else
                    {
                        // Any other card type ends with no contact, so the context gets an empty
                        // phone list, an empty address and both flags false.
                        log.Warn("[GetPhonesAndUserContextFromContactCard] - Contact card type not managed: " + card.AddressType.ToString("G"));
                    }

                    // Set whenever the lookup steps above finished without throwing, even when no
                    // contact was found.
                    context.ContactCardContext = true;
                    if (ci != null)
                    {
                        // When a contact is found its Email1Address, if it has one, replaces the
                        // address worked out from the card.
                        pList = GetPhoneslistFromContact(ci, null);
                        emailAddress = GetSMTPEmailAddress(ci.Email1Address) ?? emailAddress;
                        // The IM address comes only from a found contact; without one imAddress
                        // stays "".
                        imAddress = ci.IMAddress;
                    }
                }
                catch (Exception eExc1)
                {
                    log.ErrorFormat("[GetPhonesAndUserContextFromContactCard] - Exception:\r\n{0}", ToolboxUtil.SerializeException(eExc1));
                }
                finally
                {
                    // Both locals can still be null here, for example ae is never assigned for an
                    // SMTP card.
                    ci.ReleaseComObject();
                    ae.ReleaseComObject();
                }

                // Both flags stay false unless an address was found, because only
                // GetWebRtcPermissions fills them by ref.
                bool WebRTCAvailable = false;
                bool SharingAvailable = false;
                if (!string.IsNullOrEmpty(emailAddress))
                {
                    ThisAddIn.usersPool.GetWebRtcPermissions(emailAddress, ref WebRTCAvailable, ref SharingAvailable);
                }
                else
                {
                    log.Debug("[GetPhonesAndUserContextFromContactCard] no SMTP address found: webrtc & sharing allowed set to false");
                }

                // Fields are filled in one place after the lookup, so even a failed lookup returns
                // a context with an empty phone list, a possibly empty address and false flags.
                context.PhonesList = pList;
                context.SmtpAddress = emailAddress;
                context.ImAddress = imAddress;
                context.WebRTCAvailable = WebRTCAvailable;
                context.SharingAvailable = SharingAvailable;

                log.Debug("[GetPhonesAndUserContextFromContactCard] - END");

                return context;
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetPhonesAndUserContextFromContactCard] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            return null;
        }

        /// <summary>
        /// Maps the major part of Application.Version to a year: "14.0" gives 14 then 2010, "15.x"
        /// 2013, "16.x" 2016. "12.0", any other major, a string without '.', or a non-numeric major
        /// all give 0.
        /// </summary>
        public static int GetOutlookVersion()
        {

            string version = Globals.ThisAddIn.Application.Version;  // 2010 => 14.0
            log.DebugFormat("[GetOutlookVersion] - Globals.ThisAddIn.Application.Version = [{0}]", version);
            int point = version.IndexOf(".");
            int versionInt = 0;
            // point > 0 also rejects a version starting with '.', which would otherwise leave an
            // empty major part to parse.
            if (point > 0)
            {
                version = version.Substring(0, point);
                if (int.TryParse(version, out versionInt))
                {
                    switch (versionInt)
                    {
                        case 12:
                            versionInt = 0;
                            break;
                        case 14:
                            versionInt = 2010;
                            break;
                        case 15:
                            versionInt = 2013;
                            break;
                        case 16:
                            versionInt = 2016;
                            break;
                        default:
                            versionInt = 0;
                            break;
                    }
                }
            }

            return versionInt;
        }


        /// <summary>
        /// BackgroundWorker handler: e.Argument is the Outlook item and e.Result receives the
        /// context. The sender is the worker itself, passed on so the phone-list builders can poll
        /// CancellationPending. The item from e.Argument is passed to ReleaseComObject in its
        /// branch's finally block.
        /// </summary>
        public static void FindPhonesAndUserContextBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {

            ThisAddIn.PhonesAndUserContext globalContext = new ThisAddIn.PhonesAndUserContext();
            ThisAddIn.PhonesAndUserContext cachedContext = null;
            string entryID = null;



            try
            {
                string smtpAddress = null;
                string imAddress = null;
                Outlook.ContactItem contactItem = null;

                // Early exit with a null result rather than an empty context; nothing is looked up
                // or cached while the connect button shows.
                if (ThisAddIn.buttonsGlobalStatus.ConnectButtonVisible())
                {
                    log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] - EXIT - Connect btn visible");
                    e.Result = null;
                    return;
                }

                log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] - START");

                // Stays null unless a branch sets it; the merge below treats null and empty alike.
                List<ThisAddIn.Phone> phoneList = null;

                // Declared without values and set to false after the type branches, so both cache
                // paths start from false before GetUserInfos may fill them by ref.
                bool WebRTCAvailable;
                bool SharingAvailable;

                // Branches are tested in order and the first matching interface wins; an item of
                // none of these types only logs a warning and gets an empty context that is not
                // cached.
                if (e.Argument is Outlook.ContactItem)
                {
                    log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] - ContactItem");
                    globalContext.ContactContext = true;
                    try
                    {
                        contactItem = (Outlook.ContactItem)e.Argument;
                        // A contact is keyed by its own EntryID, so selecting the same contact
                        // again reuses the stored phones and addresses.
                        entryID = contactItem.EntryID;
                        if (phonesAndUserContextCache.Keys.Contains(entryID))
                        {
                            cachedContext = phonesAndUserContextCache[entryID];
                        }
                        else
                        {
                            // Phones come straight from the contact with cancellation checks; the
                            // SMTP address is Email1Address resolved, which is null when the
                            // contact has none.
                            phoneList = GetPhoneslistFromContact(contactItem, (BackgroundWorker)sender);
                            smtpAddress = GetSMTPEmailAddress(contactItem.Email1Address);
                            imAddress = contactItem.IMAddress;
                        }
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }
                    finally
                    {
                        contactItem.ReleaseComObject();
                    }
                }
                else if (e.Argument is Outlook.MailItem)
                {
                    Outlook.MailItem mailItem = null;
                    contactItem = null;
                    try
                    {
                        mailItem = (Outlook.MailItem)e.Argument;
                        if (mailItem.Sender != null)
                        {
                            // Mail is keyed by the sender's address-entry ID rather than the
                            // mail's, so all mail from one sender shares one cache entry,
                            // including its MailAndOneRecipient value.
                            entryID = mailItem.Sender.ID;
                            if (phonesAndUserContextCache.Keys.Contains(entryID))
                            {
                                cachedContext = phonesAndUserContextCache[entryID];
                            }
                            else
                            {
                                // Mail in sent, deleted, drafts or outbox folders gets an empty
                                // phone list and no SMTP address; this empty result is not
                                // cached, so the sender's mail elsewhere is still looked up.
                                if (!InBadItemsStore(mailItem))
                                {
                                    log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] - MailItem");
                                    phoneList = GetPhoneslistFromEmail(mailItem, (BackgroundWorker)sender);
                                    smtpAddress = GetSMTPEmailAddress(mailItem);
                                    // This PAB/GAL lookup only supplies the IM address; the phones
                                    // above came from GetPhoneslistFromEmail, which runs its own
                                    // PAB and GAL searches for the same sender.
                                    contactItem = FindContactItemByEmailAddressInPAB(smtpAddress);
                                    if (contactItem != null)
                                    {
                                        imAddress = contactItem.IMAddress;
                                    }
                                    else
                                    {
                                        contactItem = FindContactItemByEmailAddressInGAL(smtpAddress);
                                        if (contactItem != null)
                                        {
                                            imAddress = contactItem.IMAddress;
                                        }
                                    }

                                    // Only the mail branch sets MailAndOneRecipient; other item
                                    // types leave it at its default.
                                    int nbRecipients = mailItem.Recipients.Count;
                                    if (nbRecipients == 1)
                                    {
                                        globalContext.MailAndOneRecipient = true;
                                    }
                                    else
                                    {
                                        globalContext.MailAndOneRecipient = false;
                                    }
                                }
                                else
                                {
                                    log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] [3] - we are in bad store");
                                    phoneList = new List<ThisAddIn.Phone>();
                                    entryID = null;
                                }
                            }
                        }
                        else
                        {
                            log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] [3] - mail item has no sender");
                            // No sender means entryID stays null, so this empty result is not
                            // cached either.
                            phoneList = new List<ThisAddIn.Phone>();
                        }
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }
                    finally
                    {
                        mailItem.ReleaseComObject();
                        contactItem.ReleaseComObject();
                    }
                }
                else if (e.Argument is Outlook.MeetingItem)
                {
                    log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] - MeetingItem");
                    Outlook.MeetingItem meetingItem = null;
                    contactItem = null;
                    try
                    {
                        meetingItem = (Outlook.MeetingItem)e.Argument;
                        // Unlike mail, meeting items are keyed by the item's own EntryID, so each
                        // meeting is looked up separately even from the same sender.
                        entryID = meetingItem.EntryID;
                        if (phonesAndUserContextCache.Keys.Contains(entryID))
                        {
                            cachedContext = phonesAndUserContextCache[entryID];
                        }
                        else
                        {
                            // GetProperty never returns null, so a missing property gives "" here;
                            // the PAB search then returns null at once and the usersPool step
                            // below is skipped for lack of an address.
                            smtpAddress = GetProperty(meetingItem.PropertyAccessor, PR_RECIPIENT_SENDER_SMTP_ADDRESS);
                            contactItem = FindContactItemByEmailAddressInPAB(smtpAddress);
                            if (contactItem != null)
                            {
                                imAddress = contactItem.IMAddress;
                            }
                            else
                            {
                                contactItem = FindContactItemByEmailAddressInGAL(smtpAddress);
                                if (contactItem != null)
                                {
                                    imAddress = contactItem.IMAddress;
                                }
                            }
                            // Phones come from a separate lookup of the sender address property
                            // via GetPhonesListFromSender; it returns null when PabxCall is off.
                            phoneList = GetPhoneslistFromMeeting(meetingItem, (BackgroundWorker)sender);
                        }
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }
                    finally
                    {
                        meetingItem.ReleaseComObject();
                        contactItem.ReleaseComObject();
                    }
                }

                else if (e.Argument is Outlook.TaskRequestItem)
                {
                    log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] - TaskRequestItem");
                    Outlook.TaskRequestItem taskRequestItem = null;
                    contactItem = null;
                    try
                    {
                        taskRequestItem = (Outlook.TaskRequestItem)e.Argument;
                        // Same pattern as the meeting branch: keyed by the item's EntryID, SMTP
                        // from the sender SMTP property as read, IM from a PAB or GAL contact,
                        // phones from the type's own helper.
                        entryID = taskRequestItem.EntryID;
                        if (phonesAndUserContextCache.Keys.Contains(entryID))
                        {
                            cachedContext = phonesAndUserContextCache[entryID];
                        }
                        else
                        {
                            smtpAddress = GetProperty(taskRequestItem.PropertyAccessor, PR_RECIPIENT_SENDER_SMTP_ADDRESS);
                            contactItem = FindContactItemByEmailAddressInPAB(smtpAddress);
                            if (contactItem != null)
                            {
                                imAddress = contactItem.IMAddress;
                            }
                            else
                            {
                                contactItem = FindContactItemByEmailAddressInGAL(smtpAddress);
                                if (contactItem != null)
                                {
                                    imAddress = contactItem.IMAddress;
                                }
                            }
                            phoneList = GetPhoneslistFromTaskRequest(taskRequestItem, (BackgroundWorker)sender);
                        }
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }
                    finally
                    {
                        taskRequestItem.ReleaseComObject();
                        contactItem.ReleaseComObject();
                    }
                }
                else if (e.Argument is Outlook.TaskRequestDeclineItem)
                {
                    log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] - TaskRequestDeclineItem");
                    Outlook.TaskRequestDeclineItem taskRequestDeclineItem = null;
                    contactItem = null;
                    try
                    {
                        taskRequestDeclineItem = (Outlook.TaskRequestDeclineItem)e.Argument;
                        // Decline, accept and update items follow the same steps; only the cast
                        // and the phone-list helper differ.
                        entryID = taskRequestDeclineItem.EntryID;
                        if (phonesAndUserContextCache.Keys.Contains(entryID))
                        {
                            cachedContext = phonesAndUserContextCache[entryID];
                        }
                        else
                        {
                            smtpAddress = GetProperty(taskRequestDeclineItem.PropertyAccessor, PR_RECIPIENT_SENDER_SMTP_ADDRESS);
                            contactItem = FindContactItemByEmailAddressInPAB(smtpAddress);
                            if (contactItem != null)
                            {
                                imAddress = contactItem.IMAddress;
                            }
                            else
                            {
                                contactItem = FindContactItemByEmailAddressInGAL(smtpAddress);
                                if (contactItem != null)
                                {
                                    imAddress = contactItem.IMAddress;
                                }
                            }
                            phoneList = GetPhoneslistFromTaskRequestDecline(taskRequestDeclineItem, (BackgroundWorker)sender);
                        }
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }
                    finally
                    {
                        taskRequestDeclineItem.ReleaseComObject();
                        contactItem.ReleaseComObject();
                    }
                }

                else if (e.Argument is Outlook.TaskRequestAcceptItem)
                {
                    log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] - TaskRequestAcceptItem");
                    Outlook.TaskRequestAcceptItem taskRequestAcceptItem = null;
                    contactItem = null;
                    try
                    {
                        taskRequestAcceptItem = (Outlook.TaskRequestAcceptItem)e.Argument;
                        entryID = taskRequestAcceptItem.EntryID;
                        if (phonesAndUserContextCache.Keys.Contains(entryID))
                        {
                            cachedContext = phonesAndUserContextCache[entryID];
                        }
                        else
                        {
                            smtpAddress = GetProperty(taskRequestAcceptItem.PropertyAccessor, PR_RECIPIENT_SENDER_SMTP_ADDRESS);
                            contactItem = FindContactItemByEmailAddressInPAB(smtpAddress);
                            if (contactItem != null)
                            {
                                imAddress = contactItem.IMAddress;
                            }
                            else
                            {
                                contactItem = FindContactItemByEmailAddressInGAL(smtpAddress);
                                if (contactItem != null)
                                {
                                    imAddress = contactItem.IMAddress;
                                }
                            }
                            phoneList = GetPhoneslistFromTaskRequestAccept(taskRequestAcceptItem, (BackgroundWorker)sender);
                        }
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }
                    finally
                    {
                        taskRequestAcceptItem.ReleaseComObject();
                        contactItem.ReleaseComObject();
                 
                    }
                }
                else if (e.Argument is Outlook.TaskRequestUpdateItem)
                {
                    log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] - TaskRequestUpdateItem");
                    Outlook.TaskRequestUpdateItem taskRequestUpdateItem = null;
                    contactItem = null;
                    try
                    {
                        taskRequestUpdateItem = (Outlook.TaskRequestUpdateItem)e.Argument;
                        entryID = taskRequestUpdateItem.EntryID;
                        if (phonesAndUserContextCache.Keys.Contains(entryID))
                        {
                            cachedContext = phonesAndUserContextCache[entryID];
                        }
                        else
                        {
                            smtpAddress = GetProperty(taskRequestUpdateItem.PropertyAccessor, PR_RECIPIENT_SENDER_SMTP_ADDRESS);
                            contactItem = FindContactItemByEmailAddressInPAB(smtpAddress);
                            if (contactItem != null)
                            {
                                imAddress = contactItem.IMAddress;
                            }
                            else
                            {
                                contactItem = FindContactItemByEmailAddressInGAL(smtpAddress);
                                if (contactItem != null)
                                {
                                    imAddress = contactItem.IMAddress;
                                }
                            }
                            phoneList = GetPhoneslistFromTaskRequestUpdate(taskRequestUpdateItem, (BackgroundWorker)sender);
                        }
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[FindPhoneLiFindPhonesAndUserContextBackgroundWorker_DoWorkstBackgroundWorker_DoWork] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }
                    finally
                    {
                        taskRequestUpdateItem.ReleaseComObject();
                        contactItem.ReleaseComObject();                   
                   
                    }
                }
                else if (e.Argument is Outlook.TaskItem)
                {
                    log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] - TaskItem");
                    Outlook.TaskItem taskItem = null;
                    contactItem = null;
                    try
                    {
                        taskItem = (Outlook.TaskItem)e.Argument;
                        // TaskItem is tested after the task request types, so those more specific
                        // items never reach this branch.
                        entryID = taskItem.EntryID;
                        if (phonesAndUserContextCache.Keys.Contains(entryID))
                        {
                            cachedContext = phonesAndUserContextCache[entryID];
                        }
                        else
                        {
                            smtpAddress = GetProperty(taskItem.PropertyAccessor, PR_RECIPIENT_SENDER_SMTP_ADDRESS);
                            contactItem = FindContactItemByEmailAddressInPAB(smtpAddress);
                            if (contactItem != null)
                            {
                                imAddress = contactItem.IMAddress;
                            }
                            else
                            {
                                contactItem = FindContactItemByEmailAddressInGAL(smtpAddress);
                                if (contactItem != null)
                                {
                                    imAddress = contactItem.IMAddress;
                                }
                            }
                            phoneList = GetPhoneslistFromTask(taskItem, (BackgroundWorker)sender);
                        }
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }
                    finally
                    {
                        taskItem.ReleaseComObject();
                        contactItem.ReleaseComObject();
               
                    }
                }
                else
                {
                    log.WarnFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] - Unsupported item type [{0}]", e.Argument.GetType());
                }

                // Must be assigned before being passed by ref to GetUserInfos; they remain false
                // when there is no SMTP address.
                WebRTCAvailable = false;
                SharingAvailable = false;

                // On a hit, phones and addresses come from the cache but WebRTC and sharing are
                // not read from it; they are fetched again below for the cached address.
                if (cachedContext != null)
                {
                    log.DebugFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] Cache hit for entryID [{0}]", entryID);
                    phoneList = cachedContext.PhonesList;
                    globalContext.PhonesList = cachedContext.PhonesList;
                    smtpAddress = cachedContext.SmtpAddress;
                    globalContext.SmtpAddress = smtpAddress;
                    globalContext.ImAddress = cachedContext.ImAddress;
                    globalContext.MailAndOneRecipient = cachedContext.MailAndOneRecipient;
                }
                else
                {
                    // entryID can be null in the log here for unsupported items, mail with no
                    // sender, or mail in a bad store.
                    log.DebugFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] Cache miss for entryID [{0}]", entryID);
                    globalContext.PhonesList = phoneList;
                    globalContext.SmtpAddress = smtpAddress;
                    globalContext.ImAddress = imAddress;

                    // entryID stays null when the argument is an unsupported type or the item
                    // threw before its ID was read, and is null for a mail in a bad store; such
                    // results are not cached.
                    if (entryID != null)
                    {
                        //  we don't let the cache growing too much
                        if (phonesAndUserContextCache.Count > 1000)
                        {
                            phonesAndUserContextCache.Clear();
                        }

                        // The object cached is the one later returned in e.Result, so the phone
                        // merge and flags set below also end up in the entry. The size check runs
                        // before insertion: at 1001 entries the next new key clears the dictionary
                        // and leaves 1.
                        phonesAndUserContextCache[entryID] = globalContext;
                        log.DebugFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] Store in cache. Cache size is [{0}]", phonesAndUserContextCache.Count);
                    }
                }

                if (!string.IsNullOrEmpty(smtpAddress))
                {
                    // usersPool returns its own phone list for the address and fills the two flags
                    // by ref.
                    List<ThisAddIn.Phone> userDetailsPhones = ThisAddIn.usersPool.GetUserInfos(smtpAddress, ref WebRTCAvailable, ref SharingAvailable);

                    log.DebugFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] userDetailsPhones.Count=[{0}]", userDetailsPhones.Count);

                    // Outlook phones take precedence; the pool's list replaces them only when
                    // Outlook found none. Example: 0 Outlook phones and 2 pool phones give a
                    // result of those 2.
                    if (phoneList == null || phoneList.Count == 0) // no phone found from Outlook info
                    {
                        if (userDetailsPhones.Count > 0)
                        {
                            phoneList = userDetailsPhones;
                            globalContext.PhonesList = phoneList;
                            log.DebugFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] set phone list from user pool ([{0}] phones found)", phoneList.Count);
                        }
                    }

                    else // phone list from outlook using AD not empty
                    {
                        if (userDetailsPhones.Count > 0 && phoneList.Count > 0) // internal phone number could be missing in outlook list because it's not in phone number category
                        {

                            // Only the first InternalPhone entry of the pool list is considered,
                            // and it is appended only when no Outlook phone has a Number equal to
                            // it under ==.
                            int index = userDetailsPhones.FindIndex(p => p.type == ThisAddIn.DeviceType.InternalPhone);
                            if (index >= 0)
                            {
                                if (phoneList.FindIndex(p => p.Number == userDetailsPhones[index].Number) < 0) // it means that the number is not already in the Outlook phoneList
                                {
                                    // On a cache hit phoneList is the cached list object itself,
                                    // so the appended phone also lands in the cache entry; the
                                    // next hit finds the number present and does not add it again.
                                    phoneList.Add(userDetailsPhones[index]);
                                    globalContext.PhonesList = phoneList;
                                    log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] added internal phone number from user pool phones list");
                                }
                            }
                        }
                    }
                }

                globalContext.WebRTCAvailable = WebRTCAvailable;
                globalContext.SharingAvailable = SharingAvailable;

                // phoneList can still be null when PabxCall is off and usersPool returned no
                // phones or was not asked.
                if (phoneList != null)
                {
                    foreach (ThisAddIn.Phone p in phoneList)
                    {
                        log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] - phone found:" + ToolboxUtil.LogPhoneNumber(p.Number));
                    }
                }
                log.DebugFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] - SharingAvailable:[{0}] WebRTCAvailable:[{1}]", globalContext.SharingAvailable, globalContext.WebRTCAvailable);
                log.Debug("[FindPhonesAndUserContextBackgroundWorker_DoWork] - DONE");
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[FindPhonesAndUserContextBackgroundWorker_DoWork] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }

            // Also reached after the outer catch, so apart from the connect-button exit the worker
            // always hands back a context, possibly partly filled.
            e.Result = globalContext;
        }

        /// <summary>
        /// Phones of a meeting's sender: null when the item is null, PabxCall is off or reading the
        /// accessor throws; otherwise the result of GetPhonesListFromSender.
        /// </summary>
        private static List<ThisAddIn.Phone> GetPhoneslistFromMeeting(Outlook.MeetingItem item, BackgroundWorker bw)
        {
            if (item == null || !ThisAddIn.userStatus.PabxCall) { return null; }

            log.Debug("[GetPhoneslistFromMeeting]");

            List<ThisAddIn.Phone> pList = null;
            Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = item.PropertyAccessor;
                pList = GetPhonesListFromSender(accessor, bw);

            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetPhoneslistFromMeeting] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                accessor.ReleaseComObject();
            }
            return pList;
        }

        /// <summary>
        /// Same sender-based lookup for a task item; the five item-type variants differ only in
        /// parameter type and log text.
        /// </summary>
        private static List<ThisAddIn.Phone> GetPhoneslistFromTask(Outlook.TaskItem item, BackgroundWorker bw)
        {
            if (item == null || !ThisAddIn.userStatus.PabxCall) { return null; }

            log.Debug("[GetPhoneslistFromTask]");

            List<ThisAddIn.Phone> pList = null;
            Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = item.PropertyAccessor;
                pList = GetPhonesListFromSender(accessor, bw);

            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetPhoneslistFromTask] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                accessor.ReleaseComObject();
            }
            return pList;
        }

        /// <summary>
        /// Sender phones for a task request; null under the same conditions as the meeting variant.
        /// </summary>
        private static List<ThisAddIn.Phone> GetPhoneslistFromTaskRequest(Outlook.TaskRequestItem item, BackgroundWorker bw)
        {
            if (item == null || !ThisAddIn.userStatus.PabxCall) { return null; }

            log.Debug("[GetPhoneslistFromTaskRequest]");

            List<ThisAddIn.Phone> pList = null;
            Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = item.PropertyAccessor;
                pList = GetPhonesListFromSender(accessor, bw);
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetPhoneslistFromTaskRequest] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                accessor.ReleaseComObject();
            }
            return pList;
        }

        /// <summary>
        /// Sender phones for a task decline; null under the same conditions as the meeting variant.
        /// </summary>
        private static List<ThisAddIn.Phone> GetPhoneslistFromTaskRequestDecline(Outlook.TaskRequestDeclineItem item, BackgroundWorker bw)
        {
            if (item == null || !ThisAddIn.userStatus.PabxCall) { return null; }

            log.Debug("[GetPhoneslistFromTaskRequestDecline]");

            List<ThisAddIn.Phone> pList = null;
            Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = item.PropertyAccessor;
                pList = GetPhonesListFromSender(accessor, bw);

            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetPhoneslistFromTaskRequestDecline] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                accessor.ReleaseComObject();
            }
            return pList;
        }

        /// <summary>
        /// Sender phones for a task acceptance; null under the same conditions as the meeting
        /// variant.
        /// </summary>
        private static List<ThisAddIn.Phone> GetPhoneslistFromTaskRequestAccept(Outlook.TaskRequestAcceptItem item, BackgroundWorker bw)
        {
            if (item == null || !ThisAddIn.userStatus.PabxCall) { return null; }

            log.Debug("[GetPhoneslistFromTaskRequestAccept]");

            List<ThisAddIn.Phone> pList = null;
            Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = item.PropertyAccessor;
                pList = GetPhonesListFromSender(accessor, bw);

            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetPhoneslistFromTaskRequestAccept] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                accessor.ReleaseComObject();
            }
            return pList;
        }

        /// <summary>
        /// Sender phones for a task update; null under the same conditions as the meeting variant.
        /// </summary>
        private static List<ThisAddIn.Phone> GetPhoneslistFromTaskRequestUpdate(Outlook.TaskRequestUpdateItem item, BackgroundWorker bw)
        {
            if (item == null || !ThisAddIn.userStatus.PabxCall) { return null; }

            log.Debug("[GetPhoneslistFromTaskRequestUpdate]");

            List<ThisAddIn.Phone> pList = null;
            Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = item.PropertyAccessor;
                pList = GetPhonesListFromSender(accessor, bw);
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetPhoneslistFromTaskRequestUpdate] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                accessor.ReleaseComObject();
            }
            return pList;
        }

        /// <summary>
        /// Reads the sender address property, takes phones from the first PAB contact with that
        /// address, and when that yields none resolves the address to SMTP and tries a GAL contact.
        /// Returns null for a null accessor, PabxCall off, or an exception outside the inner try.
        /// </summary>
        private static List<ThisAddIn.Phone> GetPhonesListFromSender(Outlook.PropertyAccessor propertyAccessor, BackgroundWorker bw)
        {
            log.Debug("[GetPhonesListFromSender] - START");
            try
            {
                if (propertyAccessor == null || !ThisAddIn.userStatus.PabxCall) { log.Debug("[GetPhonesListFromSender] - END (property accessor null or !user status pabxcall"); return null; }

                // The value is used as read for the PAB search, which itself resolves addresses
                // without '@' through a recipient.
                string smtpAddress = GetProperty(propertyAccessor, PR_SENDER_EMAIL_ADDRESS);
                Outlook.ContactItem contactItem = null;
                List<ThisAddIn.Phone> pList = null;
                try
                {
                    contactItem = FindContactItemByEmailAddressInPAB(smtpAddress);

                    log.Debug("[GetPhonesListFromSender] - before GetPhoneslistFromContact()");

                    pList = GetPhoneslistFromContact(contactItem, bw);
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("[GetPhonesListFromSender] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                }
                finally
                {
                    contactItem.ReleaseComObject();
                }
                // A null list means the PAB step was cancelled or threw; the GAL lookup still runs
                // in that case.
                if (pList == null || pList.Count == 0)
                {
                    string smtpString = GetSMTPEmailAddress(smtpAddress);
                    // bw is passed on, so a cancellation during the GAL contact's read makes the
                    // method return null.
                    pList = GetPhoneslistFromContact(FindContactItemByEmailAddressInGAL(smtpString), bw);
                }
                return pList;
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetPhonesListFromSender] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            return null;
        }

        /// <summary>
        /// Turns the contact's phone fields into Phone objects: business, second business and
        /// company main as BusinessPhone, both home fields as HomePhone, mobile as MobilePhone,
        /// other and assistant as OtherPhone. A null contact or PabxCall off gives an empty list, a
        /// pending cancellation gives null.
        /// </summary>
        public static List<ThisAddIn.Phone> GetPhoneslistFromContact(Outlook.ContactItem contactItem, BackgroundWorker bw)
       {
            List<ThisAddIn.Phone> phones = new List<ThisAddIn.Phone>();

            try
            {
                log.Debug("[GetPhoneslistFromContact] - START");

                ThisAddIn.Phone phone;
                List<ThisAddIn.Phone> tmpPhones = new List<ThisAddIn.Phone>();

                // Both cases return the empty list rather than null, so callers testing Count keep
                // working.
                if (contactItem == null || !ThisAddIn.userStatus.PabxCall)
                {
                    log.Debug("[GetPhoneslistFromContact] - END (contactItem null or !user status pabxcall)"); 
                  return phones; }

                if (contactItem.BusinessTelephoneNumber != null)
                {
                    phone = new ThisAddIn.Phone(contactItem.BusinessTelephoneNumber, ThisAddIn.DeviceType.BusinessPhone);
                    tmpPhones.Add(phone);
                    // Each new phone joins tmpPhones and only entries whose Number is not yet in
                    // phones are copied, so a number already seen keeps its first field's type.
                    // Example: business "100" and mobile "100" give one BusinessPhone entry.
                    phones.AddRange(tmpPhones.Where(i => !phones.Any(n => i.Number == n.Number)));
                }
                if (contactItem.Business2TelephoneNumber != null)
                {
                    phone = new ThisAddIn.Phone(contactItem.Business2TelephoneNumber, ThisAddIn.DeviceType.BusinessPhone);
                    tmpPhones.Add(phone);
                    phones.AddRange(tmpPhones.Where(i => !phones.Any(n => i.Number == n.Number)));
                }
                if (contactItem.CompanyMainTelephoneNumber != null)
                {
                    phone = new ThisAddIn.Phone(contactItem.CompanyMainTelephoneNumber, ThisAddIn.DeviceType.BusinessPhone);
                    tmpPhones.Add(phone);
                    phones.AddRange(tmpPhones.Where(i => !phones.Any(n => i.Number == n.Number)));
                }

                // Cancellation is checked only between field groups; a cancel returns null and
                // discards the phones gathered so far.
                if (bw != null && bw.CancellationPending)
                {
                    return null;
                }

                if (contactItem.HomeTelephoneNumber != null)
                {
                    phone = new ThisAddIn.Phone(contactItem.HomeTelephoneNumber, ThisAddIn.DeviceType.HomePhone);
                    tmpPhones.Add(phone);
                    phones.AddRange(tmpPhones.Where(i => !phones.Any(n => i.Number == n.Number)));
                }
                if (contactItem.Home2TelephoneNumber != null)
                {
                    phone = new ThisAddIn.Phone(contactItem.Home2TelephoneNumber, ThisAddIn.DeviceType.HomePhone);
                    tmpPhones.Add(phone);
                    phones.AddRange(tmpPhones.Where(i => !phones.Any(n => i.Number == n.Number)));
                }

                if (bw != null && bw.CancellationPending)
                {
                    return null;
                }

                if (contactItem.MobileTelephoneNumber != null)
                {
                    phone = new ThisAddIn.Phone(contactItem.MobileTelephoneNumber, ThisAddIn.DeviceType.MobilePhone);
                    tmpPhones.Add(phone);
                    phones.AddRange(tmpPhones.Where(i => !phones.Any(n => i.Number == n.Number)));
                }

                if (contactItem.OtherTelephoneNumber != null)
                {
                    phone = new ThisAddIn.Phone(contactItem.OtherTelephoneNumber, ThisAddIn.DeviceType.OtherPhone);
                    tmpPhones.Add(phone);
                    phones.AddRange(tmpPhones.Where(i => !phones.Any(n => i.Number == n.Number)));
                }

                if (bw != null && bw.CancellationPending)
                {
                    return null;
                }

                if (contactItem.AssistantTelephoneNumber != null)
                {
                    phone = new ThisAddIn.Phone(contactItem.AssistantTelephoneNumber, ThisAddIn.DeviceType.OtherPhone);
                    tmpPhones.Add(phone);
                    phones.AddRange(tmpPhones.Where(i => !phones.Any(n => i.Number == n.Number)));
                }

                // The phone list is formatted for the log only when info logging is enabled.
                if (log.IsInfoEnabled)
                {
                    log.DebugFormat("[GetPhoneslistFromContact] - END - Phones List found: {0}", ToolboxUtil.LogPhonesObjectsList(phones) );
                }
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetPhoneslistFromContact] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            // After a caught exception, the phones read before it are still returned.
            return phones;
        }

        /// <summary>
        /// Resolves the mail's sender to SMTP, takes phones from the first matching PAB contact,
        /// and falls back to a GAL contact when none were found. Returns an empty list for a null
        /// item, PabxCall off, no sender address, or a cancellation pending at the start or after
        /// the PAB search.
        /// </summary>
        public static List<ThisAddIn.Phone> GetPhoneslistFromEmail(Outlook.MailItem MailItem, BackgroundWorker bw)
        {
            List<ThisAddIn.Phone> phones = new List<ThisAddIn.Phone>();
            try
            {
                if (MailItem == null || !ThisAddIn.userStatus.PabxCall)
                {
                    return phones;
                }

                log.Debug("[GetPhoneslistFromEmail] - START");

                if (bw != null && bw.CancellationPending)
                {
                    log.Debug("[GetPhoneslistFromEmail] - END (bw cancellation pending)");
                    return phones;
                }

                string smtpString = GetSMTPEmailAddress(MailItem);
                if (string.IsNullOrEmpty(smtpString))
                {
                    log.Debug("[GetPhoneslistFromEmail]- END - Impossible to find an email address for this mail item ...");
                    return phones;
                }

                List<ThisAddIn.Phone> pList = null;
                Outlook.ContactItem contactItem = null;
                try
                {
                    contactItem = FindContactItemByEmailAddressInPAB(smtpString);

                    if (bw != null && bw.CancellationPending)
                    {
                        log.Debug("[GetPhoneslistFromEmail] - END (bw cancellation pending)");
                        return phones;
                    }

                    pList = GetPhoneslistFromContact(contactItem, bw);
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("[GetPhoneslistFromEmail] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                }
                finally
                {
                    contactItem.ReleaseComObject();
                }
                // pList is null after a cancellation inside GetPhoneslistFromContact or when the
                // PAB step threw; the GAL fallback below then runs.
                if (pList != null)
                {
                    phones.AddRange(pList.Where(i => !phones.Any(n => i.Number == n.Number)));
                }

                if (phones.Count == 0)
                {
                    // The GAL result replaces the list outright and can be null if cancellation
                    // arrives during that read.
                    phones = GetPhoneslistFromContact(FindContactItemByEmailAddressInGAL(smtpString), bw);
                }

                log.DebugFormat("[GetPhoneslistFromEmail] - Phones List found: {0}", ToolboxUtil.LogPhonesObjectsList(phones));

            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetPhoneslistFromEmail] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            log.Debug("[GetPhoneslistFromEmail] - END");
            return phones;
        }



        /// <summary>
        /// True when the session has at least one account; a failure while reading the accounts
        /// counts as none.
        /// </summary>
        public static bool HasEmailAccount()
        {
            int count = 0;
            Outlook.Accounts accounts = null;
            try
            {
                accounts = Globals.ThisAddIn.Application.Session.Accounts;
                count = accounts.Count;
                log.DebugFormat("[HasEmailAccount] count = [{0}]", (count > 0).ToString());
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[HasEmailAccount] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                accounts.ReleaseComObject();
            }

            return (count > 0);
        }


        /// <summary>
        /// Scans the session's address lists (COM indexing starts at 1) for an Exchange GAL.
        /// Finding one returns true without touching the flag; finding none, or a failure, sets
        /// GALNotPresentOrException, and from then on the method returns false at once without
        /// scanning.
        /// </summary>
        public static bool IsGALPresent()
        {
            log.Debug("[IsGALPresent]");

            if (!GALNotPresentOrException)
            {
                Outlook.NameSpace session = null;
                Outlook.AddressLists addressLists = null;
                try
                {
                    session = Globals.ThisAddIn.Application.Session;
                    addressLists = session.AddressLists;
                    for (int i = 1; i <= addressLists.Count; i++)
                    {
                        Outlook.AddressList addressList = null;
                        try
                        {
                            addressList = addressLists[i];
                            // A failure on one list is logged and the scan goes on with the next
                            // index.
                            if (addressList.AddressListType == Outlook.OlAddressListType.olExchangeGlobalAddressList)
                            {
                                return true;
                            }
                        }
                        catch (Exception exc)
                        {
                            log.DebugFormat("[IsGALPresent] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                        }
                        finally
                        {
                            addressList.ReleaseComObject();
                        }
                    }
                }
                catch (Exception exc)
                {
                    log.DebugFormat("[IsGALPresent] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                }
                finally
                {
                    session.ReleaseComObject();
                    addressLists.ReleaseComObject();

                }

                // Also reached after an exception in the outer try, so a passing failure disables
                // GAL lookups for the rest of the process.
                GALNotPresentOrException = true;
                log.Warn("[IsGALPresent] - The current user is not connected in Exchange mode ... GAL is not present");
            }
            return false;
        }


        /// <summary>
        /// This function checks if the item parent folder is one of the non handled folders
        /// 
        /// We don't handle sent items, deleted items, drafts and Outbox
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static bool InBadItemsStore(Outlook.MailItem item)
        {
            // Tests the mail's parent folder against the cached non-handled folder IDs.
            log.Debug("[InBadItemsStore(MailItem)]");

            Outlook.MAPIFolder folder = null;
            try
            {
                folder = item.Parent;
                // Relies on BuildBadItemsStoreCache having run; before that the list is empty and
                // every folder counts as handled.
                return InBadItemsStore(folder.EntryID);
            }
            catch (Exception exc)
            {
                log.DebugFormat("[InBadItemsStore(MailItem)] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                folder.ReleaseComObject();
            }
            // Reached only after an exception, so a mail whose folder cannot be read is treated as
            // being in a bad store and skipped.
            return true;
       }

        /// <summary>
        /// This function builds the cache of non-handled folders
        /// </summary>
        public static void BuildBadItemsStoreCache()
        { 
                

            // We build the cache of non-handled folders (very important for perfs)
            if (NonHandledFoldersEntryIDList.Count == 0)
            {
                // The list doubles as the built marker: any content skips rebuilding, so stores
                // added later are never scanned, while a run that collected nothing is retried on
                // the next call.
                log.Debug("[BuildBadItemsStoreCache()] - Build cache");

                Outlook.Stores stores = null;

                try
                {
                    stores = Globals.ThisAddIn.Application.Session.Stores;
                    // Each store and each of its four default folders has its own try, so a store
                    // missing one folder only loses that folder and the remaining ones are still
                    // recorded.
                    for (int i = 1; i <= stores.Count; i++)
                    {
                        Outlook.Store store = null;
                        try
                        {
                            store = stores[i];
                            // we add the sendmail, deleted, draft and outbox folders in a list to check later
                            List<Outlook.OlDefaultFolders> bads = new List<Outlook.OlDefaultFolders>();
                            bads.Add(Outlook.OlDefaultFolders.olFolderSentMail);
                            bads.Add(Outlook.OlDefaultFolders.olFolderDeletedItems);
                            bads.Add(Outlook.OlDefaultFolders.olFolderDrafts);
                            bads.Add(Outlook.OlDefaultFolders.olFolderOutbox);
                            foreach (Outlook.OlDefaultFolders fd in bads)
                            {
                                Outlook.MAPIFolder f = null;
                                try
                                {
                                    f = store.GetDefaultFolder(fd);
                                    // Contains keeps duplicate IDs out of the list.
                                    if (!NonHandledFoldersEntryIDList.Contains(f.EntryID))
                                    {
                                        NonHandledFoldersEntryIDList.Add(f.EntryID);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    log.DebugFormat("[BuildBadItemsStoreCache()] - ItemsStore - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                                }
                                finally
                                {
                                    f.ReleaseComObject();
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            log.DebugFormat("[BuildBadItemsStoreCache()] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                        }
                        finally
                        {
                            store.ReleaseComObject();
                        }
                    }
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("[BuildBadItemsStoreCache()] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
                }
                finally
                {
                    stores.ReleaseComObject();
                }

                log.DebugFormat("[BuildBadItemsStoreCache()] - Cache built, contains [{0}] elements", NonHandledFoldersEntryIDList.Count);
            }
        }

        /// <summary>
        /// This function will check if the user was clicking on a item in the official Inbox folder for example
        /// </summary>
        /// <param name="explorer"></param>
        /// <returns></returns>
        public static bool InBadItemsStore(Outlook.Explorer explorer)
        {
            // Uses the explorer's current folder; as with the mail overload, a failure to read it
            // counts as a bad store.
            log.Debug("[InBadItemsStore(Explorer)]");

            Outlook.MAPIFolder folder = null;
            try
            {
                folder = explorer.CurrentFolder;
                return InBadItemsStore(folder.EntryID);
            }
            catch (Exception exc)
            {
                log.DebugFormat("[InBadItemsStore(Explorer)] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                folder.ReleaseComObject();
            }
            return true;
        }


        /// <summary>
        /// Exact string membership test on the cached list, so the ID must be in the same form
        /// MAPIFolder.EntryID returns.
        /// </summary>
        public static bool InBadItemsStore(string entryID)
        {
            log.Debug("[InBadItemsStore(EntryID)] - START");

            bool btmp = NonHandledFoldersEntryIDList.Contains(entryID);

            log.DebugFormat("[InBadItemsStore(EntryID)] - END - [{0}]", (btmp ? "YES" : "NO"));

            return btmp;
        }

        /// <summary>
        /// Takes the first non-empty of Email1, Email2 and Email3 and resolves it; all three empty
        /// gives null from the string overload. contactItem must be non-null.
        /// </summary>
        public static string GetFirstSMTPEmailAddressFromContact(Outlook.ContactItem contactItem)
        {
            log.Debug("[GetFirstSMTPEmailAddressFromContact] - START");

            string emailAddress = contactItem.Email1Address;
            if (string.IsNullOrEmpty(emailAddress))
            {
                emailAddress = contactItem.Email2Address;
                if (string.IsNullOrEmpty(emailAddress))
                {
                    emailAddress = contactItem.Email3Address;
                }
            }

            return GetSMTPEmailAddress(emailAddress);
        }


        /// <summary>
        /// Picks the current user's address by entry type: PrimarySmtpAddress for Exchange users,
        /// the entry's Address for SMTP entries, Email1Address as stored (not resolved) for contact
        /// entries. Other types or failures give "".
        /// </summary>
        public static string GetEmailAddressOfCurrentUser()
        {
            string emailAddress = "";
            log.Debug("[GetEmailAddressOfCurrentUser] - START");

            Outlook.AddressEntry cae = null;
            try
            {
                cae = Globals.ThisAddIn.Application.Session.CurrentUser.AddressEntry;

                if (cae.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry)
                {
                    Outlook.ExchangeUser eu = null;
                    try
                    {
                        eu = cae.GetExchangeUser();
                        emailAddress = eu.PrimarySmtpAddress;
                        log.DebugFormat("[GetEmailAddressOfCurrentUser] - exchange email address [{0}]", ToolboxUtil.LogEmail(emailAddress));
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[GetEmailAddressOfCurrentUser] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }
                    finally
                    {
                        eu.ReleaseComObject();
                    }
                }
                else if (cae.AddressEntryUserType == Outlook.OlAddressEntryUserType.olSmtpAddressEntry)
                {
                    // For an SMTP entry the Address is already the mail address and is returned
                    // unchanged.
                    emailAddress = cae.Address;
                    log.DebugFormat("[GetEmailAddressOfCurrentUser] - imap address [{0}]", ToolboxUtil.LogEmail(emailAddress));
                }
                else if (cae.AddressEntryUserType == Outlook.OlAddressEntryUserType.olOutlookContactAddressEntry)
                {
                    Outlook.ContactItem ci = null;
                    try
                    {
                        ci = cae.GetContact();
                        emailAddress = ci.Email1Address;
                        log.DebugFormat("[GetEmailAddressOfCurrentUser] - contact address [{0}]", ToolboxUtil.LogEmail(emailAddress));
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[GetEmailAddressOfCurrentUser] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }
                    finally
                    {
                        ci.ReleaseComObject();
                    }
                }
                else
                {
                    log.ErrorFormat("[GetEmailAddressOfCurrentUser] - User email address not found - we are not in a case not managed [{0}] ExchangeConnectionMode [{1}]", cae.AddressEntryUserType.ToString("G"), Globals.ThisAddIn.Application.Session.ExchangeConnectionMode.ToString("G"));
                }
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetEmailAddressOfCurrentUser] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                cae.ReleaseComObject();
            }

            log.Debug("[GetEmailAddressOfCurrentUser] - END");
            return emailAddress;
        }

        // trace all kinds of email accounts being present in Outlook 
        // find bugs where Outlook is using several accounts in different threads concurrently
        // this is something unsupported by Outlook and all the wild hacks we use to get at various data
        // risk throwing random COM-exceptions.  
        public static void LogEmailAccountsUsed()
        {
            try
            {
                // More than one account only logs an error; the loop below still logs every
                // account.
                if (Globals.ThisAddIn.Application.Session.Accounts.Count > 1)
                {
                    log.Error("[LogEmailAccountsUsed] - Outlook is using several accounts in sametime. This is not supported and could fired exceptions !!!");
                }

                string accountType;
                foreach (Outlook.Account a in Globals.ThisAddIn.Application.Session.Accounts)
                {
                    // Account types outside the five cases keep "UNKNOWN".
                    accountType = "UNKNOWN";

                    switch (a.AccountType)
                    {
                        case Outlook.OlAccountType.olExchange:
                            accountType = "Exchange";
                            break;
                        case Outlook.OlAccountType.olHttp:
                            accountType = "HTTP";
                            break;
                        case Outlook.OlAccountType.olImap:
                            accountType = "IMAP";
                            break;
                        case Outlook.OlAccountType.olOtherAccount:
                            accountType = "OTHER";
                            break;
                        case Outlook.OlAccountType.olPop3:
                            accountType = "POP3";
                            break;
                    }

                    log.DebugFormat("[LogEmailAccountsUsed] - {0} Account: UserName=[{1}] - DisplayName=[{2}] - SmtpAddress=[{3}]", accountType, ToolboxUtil.LogEmail(a.UserName), ToolboxUtil.LogEmail(a.DisplayName), ToolboxUtil.LogEmail(a.SmtpAddress));
                }
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[LogEmailAccountsUsed] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
        }

        /// <summary>
        /// Returns the contact's parent folder name, or "" when the parent cannot be read.
        /// </summary>
        public static string GetContactFolderName(Outlook.ContactItem contactItem)
        {
            log.Debug("[GetContactFolderName]");
            string folderName = "";
            Outlook.MAPIFolder folder = null;
            try
            {
                folder = contactItem.Parent;
                folderName = folder.Name;
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetContactFolderName] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                folderName = "";
            }
            finally
            {
                folder.ReleaseComObject();
            }
            return folderName;
        }

        /// <summary>
        /// Reads the display-name property through GetProperty rather than FullName; a null contact
        /// or a failed read leaves "".
        /// </summary>
        public static string GetDisplayName(Outlook.ContactItem contactOutlook)
        {
            log.Debug("[GetDisplayName]");
            string displayName = "";
            if (contactOutlook != null)
            {
                Outlook.PropertyAccessor properties = null;
                try
                {
                    properties = contactOutlook.PropertyAccessor;
                    displayName = GetProperty(properties, PR_DISPLAY_NAME);
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("[GetDisplayName] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                }
                finally
                {
                    properties.ReleaseComObject();
                }
            }
            return displayName;
        }

        /// <summary>
        /// Cached modes and olDisconnected count as cached; online, offline and non-Exchange do
        /// not. GetSMTPEmailAddress(ContactItem) uses this to choose between the proxy-address list
        /// and the single SMTP property.
        /// </summary>
        public static bool IsExchangeCachedMode()
        {
            log.Debug("[IsExchangeCachedMode]");

            switch (Globals.ThisAddIn.Application.Session.ExchangeConnectionMode)
            {
                case Outlook.OlExchangeConnectionMode.olCachedOffline:
                case Outlook.OlExchangeConnectionMode.olDisconnected:
                case Outlook.OlExchangeConnectionMode.olCachedConnectedHeaders:
                case Outlook.OlExchangeConnectionMode.olCachedConnectedDrizzle:
                case Outlook.OlExchangeConnectionMode.olCachedConnectedFull:
                    return true;
                case Outlook.OlExchangeConnectionMode.olNoExchange:
                case Outlook.OlExchangeConnectionMode.olOffline:
                case Outlook.OlExchangeConnectionMode.olOnline:
                default:
                    return false;
            }
        }


        /// <summary>
        /// Loads the item behind an entry ID and resolves an SMTP address only when it is a
        /// contact; other item kinds or failures give "".
        /// </summary>
        public static string GetSMTPEmailAddressFromEntryID(string EntryID)
        {
            log.Debug("[GetSMTPEmailAddressFromEntryID]");

            string emailAddress = "";
            Outlook.ContactItem contactItem = null;
            Outlook.NameSpace mAPINamespace = null;
            try
            {
                mAPINamespace = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                Object item = mAPINamespace.GetItemFromID(EntryID);
                if (item is Outlook.ContactItem)
                {
                    contactItem = item as Outlook.ContactItem;
                    emailAddress = GetSMTPEmailAddress(contactItem);
                }
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetSMTPEmailAddressFromEntryID] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                contactItem.ReleaseComObject();
                mAPINamespace.ReleaseComObject();
            }

            return emailAddress;
        }

        /// <summary>
        /// Tries in order: Email1Address when it already has '@'; the Exchange user behind the
        /// contact's stored address-entry ID; a MAPI SMTP property of that entry, chosen by cached
        /// mode; an address pattern in Email1DisplayName. Each step falls through on failure and ""
        /// means none succeeded.
        /// </summary>
        public static string GetSMTPEmailAddress(Outlook.ContactItem contactItem)
        {
            log.Debug("[GetSMTPEmailAddress(ContactItem)]");

            // test if the address is directly exploitable (ie not an exchange address)
            string emailAddress = contactItem.Email1Address;
            // A missing Email1Address returns "" at once; Email2 and Email3 are not consulted.
            if (string.IsNullOrEmpty(emailAddress))
            {
                log.Debug("[GetSMTPEmailAddress(ContactItem)] - no email1Address");
                return "";
            }
            if (emailAddress.Contains("@"))
            {
                return emailAddress;
            }
            log.DebugFormat("[GetSMTPEmailAddress(ContactItem)] - exchange address [{0}]", ToolboxUtil.LogFirstAndLastCharacter(emailAddress));
            // yes, this is really ugly, but this is the only way I found to find the entry-id :(
            string entryIdProperty = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/80850102";
            Outlook.PropertyAccessor contactAccessor = null;
            string entryId = "";
            try
            {
                contactAccessor = contactItem.PropertyAccessor;
                try
                {
                    // The property value is binary; BinaryToString turns it into the hex string
                    // form that GetAddressEntryFromID takes.
                    entryId = contactAccessor.BinaryToString(contactAccessor.GetProperty(entryIdProperty));
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("[GetSMTPEmailAddress(ContactItem)] - Method2/1 - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    entryId = "";
                }
            }
            finally
            {
                contactAccessor.ReleaseComObject();
            }

            // Without a stored entry ID the method ends here, so the Email1DisplayName step below
            // is reached only when an entry ID was read but the steps between found nothing.
            if (string.IsNullOrEmpty(entryId))
            {
                log.Debug("[GetSMTPEmailAddress(ContactItem)] - no entryId");
                return "";
            }

            //  method 2
            string aso = "";

            Outlook.AddressEntry addressEntry = null;
            Outlook.ExchangeUser user = null;
            Outlook.PropertyAccessor accessor = null;
            try
            {
                try
                {
                    addressEntry = contactItem.Application.Session.GetAddressEntryFromID(entryId);
                    // GetExchangeUser returns null for an entry that is not an Exchange user,
                    // leaving aso empty so the property steps run.
                    user = addressEntry.GetExchangeUser();
                    if (user != null)
                    {
                        aso = user.PrimarySmtpAddress;
                    }
                    else
                    {
                        log.Debug("[GetSMTPEmailAddress(ContactItem)] - GetExchangeUser() returned null");
                    }
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("[GetSMTPEmailAddress(ContactItem)] - Method2/2 - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                }

                // The '@' test also lets a non-SMTP PrimarySmtpAddress fall through to the
                // property steps.
                if (!string.IsNullOrEmpty(aso) && aso.Contains("@"))
                {
                    log.DebugFormat("[GetSMTPEmailAddress(ContactItem)] - smtp address [{0}]", ToolboxUtil.LogEmail(aso));
                    return aso;
                }

                // addressEntry stays null when GetAddressEntryFromID threw, leaving no accessor to
                // read properties from.
                if (addressEntry == null)
                {
                    log.Debug("[GetSMTPEmailAddress(ContactItem)] - address entry is null");
                    return "";
                }

                accessor = addressEntry.PropertyAccessor;
                if (accessor == null)
                {
                    log.Debug("[GetSMTPEmailAddress(ContactItem)] - property accessor is null");
                    return "";
                }

                // Cached or disconnected modes read the proxy-address list; online, offline and
                // non-Exchange modes read the single SMTP address property.
                if (IsExchangeCachedMode())
                {
                    log.Debug("[GetSMTPEmailAddress(ContactItem)] - cached mode");

                    // take PR_EMS_AB_PROXY_ADDRESSES
                    try
                    {
                        // A string[] online, an object[] of strings in cached mode.
                        object[] proxyAddresses = accessor.GetProperty(PR_EMS_AB_PROXY_ADDRESSES) as object[];
                        // Because a string[] is also an object[], the cast accepts both array
                        // kinds; any other value gives null, the foreach throws and the catch
                        // below lets method 4 run. The prefix test is case-sensitive, so "smtp:"
                        // entries are skipped, and "SMTP:a@b" yields "a@b".
                        foreach (string s in proxyAddresses)
                        {
                            if (!string.IsNullOrEmpty(s) && s.Contains("SMTP:") && s.Contains("@")) // warning there is a trick there !!
                            {
                                string proxyAddress = s.Replace("SMTP:", "").Trim();
                                log.DebugFormat("[GetSMTPEmailAddress(ContactItem)] - PR_EMS_AB_PROXY_ADDRESSES [{0}]", ToolboxUtil.LogFirstAndLastCharacter(proxyAddress));
                                return proxyAddress;
                            }
                        }

                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[GetSMTPEmailAddress(ContactItem)] - Method3/1 - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }

                }
                else
                {
                    log.Debug("[GetSMTPEmailAddress(ContactItem)] - direct mode");

                    // take PR_SMTP_ADDRESS
                    string tmp = "";
                    try
                    {
                        // The as-cast yields null for a non-string value, which the IsNullOrEmpty
                        // test treats like a failed read.
                        tmp = accessor.GetProperty(PR_SMTP_ADDRESS) as string;
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[GetSMTPEmailAddress(ContactItem)] - Method3/2 - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }
                    if (!string.IsNullOrEmpty(tmp) && tmp.Contains("@")) // warning there is a trick there !!
                    {
                        log.DebugFormat("[GetSMTPEmailAddress(ContactItem)] - PR_SMTP_ADDRESS [{0}]", ToolboxUtil.LogEmail(tmp));
                        return tmp;
                    }
                }
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetSMTPEmailAddress(ContactItem)] - Global Method2 & Method3 Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                // These releases also run on each early return inside the try, after the address
                // string has been taken.
                user.ReleaseComObject();
                addressEntry.ReleaseComObject();
                accessor.ReleaseComObject();
            }



            // method 4 is used for PAB items that have no entryid but whose email display name contains the email address
            if (!string.IsNullOrEmpty(contactItem.Email1DisplayName) && contactItem.Email1DisplayName.Contains("@"))
            {
                try
                {
                    // Takes the first address-like run of word characters with dots, hyphens or
                    // plus signs before '@' and at least one dot after it; surrounding name text
                    // or brackets are dropped.
                    Regex regex = new Regex(@"\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*", RegexOptions.IgnoreCase);
                    Match match = regex.Match(contactItem.Email1DisplayName);
                    if (match.Success)
                    {
                        string email = match.Value;
                        log.DebugFormat("[GetSMTPEmailAddress(ContactItem)] - smtp address from Email1DisplayName [{0}]", ToolboxUtil.LogEmail(email));
                        return email;
                    }
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("[GetSMTPEmailAddress(ContactItem)] - Method4 - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                }
            }

            log.Debug("[GetSMTPEmailAddress(ContactItem)] - smtp address NOT FOUND");
            return "";
        }

        /// <summary>
        /// Sender SMTP address of a mail: SenderEmailAddress when it has '@', else the sender SMTP
        /// MAPI property, else the string overload's resolution. A null item gives null, a null
        /// SenderEmailAddress gives ThisAddIn.userEmailAddress, and an unresolved address can come
        /// back as "" or without '@'.
        /// </summary>
        public static string GetSMTPEmailAddress(Outlook.MailItem mailItem)
        {
            log.Debug("[GetSMTPEmailAddress(MailItem)]");

            if (mailItem == null)
            {
                return null;
            }

            string emailAddress = mailItem.SenderEmailAddress;

            if (emailAddress == null)
            {
                // for example, when an user use the Address Book to send a call, the field SenderEmailAddress is empty (WTF!)
                // so we use the email address of the current user
                return ThisAddIn.userEmailAddress;
            }

            if (emailAddress.IndexOf("@") != -1)
            {
                log.DebugFormat("[GetSMTPEmailAddress(MailItem)] - FROM OUTLOOK OBJECT - emailAddress=[{0}]", ToolboxUtil.LogEmail(emailAddress));
                return emailAddress;
            }
            string smtpAddress = "";
            Outlook.PropertyAccessor accessor = null;
            try
            {
                // we try to get the smtp address using MAPI
                smtpAddress = GetProperty(mailItem.PropertyAccessor, PR_RECIPIENT_SENDER_SMTP_ADDRESS);
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetSMTPEmailAddress(MailItem)] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                accessor.ReleaseComObject();
            }
            // GetProperty returns "" rather than null on failure, so smtpAddress is never null at
            // this test.
            if (smtpAddress.IndexOf("@") != -1)
            {
                log.DebugFormat("[GetSMTPEmailAddress(MailItem)] - FROM MAPI USING MailItem - smtpAddress=[{0}]", ToolboxUtil.LogEmail(smtpAddress));
                return smtpAddress;
            }

            // This overload returns null for an empty input, which counts as no address.
            smtpAddress = GetSMTPEmailAddress(emailAddress) ?? "";
            // Example: a SenderEmailAddress of "" skips the first '@' test, gets "" from MAPI and
            // null from the string overload, so "" is returned.
            if (smtpAddress.IndexOf("@") != -1)
            {
                log.DebugFormat("[GetSMTPEmailAddress(MailItem)] - USING RECIPIENT - smtpAddress=[{0}]", ToolboxUtil.LogEmail(smtpAddress));
            }
            else
            {
                log.DebugFormat("[GetSMTPEmailAddress(MailItem)] - NOT VALID EMAIL ADDRESS");
            }
            return smtpAddress;
        }

        // This function returns a valid SMTP address from an emailAddress 
        // emailAddress returned by Outlook Object Model are valid for all standard media 
        // but it can be a simple DN (exchange address) in some Exchange mode
        // so we need to make sure that we always has a string compliant with register with the adress
        // This function could be quite long especially if the email address is a simple DN (it must be resolved against AD)
        public static string GetSMTPEmailAddress(string emailAddress)
        {
            // Returns null for null or empty input, the input unchanged when it contains '@' or
            // cannot be resolved, and otherwise the resolved recipient's SMTP property as text.
            string address = emailAddress;
            if (string.IsNullOrEmpty(emailAddress))
            {
                return null;
            }
            if (emailAddress.IndexOf("@") == -1)
            {
                // Exchange address
                log.DebugFormat("[GetSMTPEmailAddress(emailAddress)] - It's an exchange email address [{0}]", ToolboxUtil.LogFirstAndLastCharacter(emailAddress));
                Outlook.Recipient recipient = null;
                try
                {
                    recipient = Globals.ThisAddIn.Application.Session.CreateRecipient(emailAddress);
                    // Resolve runs only when the new recipient is not already resolved; Resolved
                    // is read again because Resolve reports failure through its result rather than
                    // an exception.
                    if (!recipient.Resolved)
                    {
                        recipient.Resolve();
                    }
                    if (recipient.Resolved)
                    {
                        Outlook.PropertyAccessor accessor = null;
                        try
                        {
                            accessor = recipient.PropertyAccessor;
                            // If this read throws, address keeps the original input and is
                            // returned as is.
                            address = accessor.GetProperty(PR_SMTP_ADDRESS).ToString();
                            log.DebugFormat("[GetSMTPEmailAddress(emailAddress)] - We found its SMTP address: [{0}]", ToolboxUtil.LogEmail(address));
                        }
                        catch (Exception exc)
                        {
                            log.ErrorFormat("[GetSMTPEmailAddress(emailAddress)] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                        }
                        finally
                        {
                            accessor.ReleaseComObject();
                        }
                    }
                    else
                    {
                        log.Debug("[GetSMTPEmailAddress(emailAddress)] - We don't found its SMTP address ...");
                    }
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("[GetSMTPEmailAddress(emailAddress)] - Global:\r\n{0}", ToolboxUtil.SerializeException(exc));
                }
                finally
                {
                    recipient.ReleaseComObject();
                }
            }
            return address;
        }


        /// <summary>
        /// Same three-step resolution as the MailItem overload applied to a meeting's sender, with
        /// the same null, "" and userEmailAddress outcomes.
        /// </summary>
        public static string GetSMTPEmailAddress(Outlook.MeetingItem meetingItem)
        {
            log.Debug("[GetSMTPEmailAddress(MeetingItem)]");

            if (meetingItem == null)
            {
                return null;
            }

            string emailAddress = meetingItem.SenderEmailAddress;

            if (emailAddress == null)
            {
                // for example, when an user use the Address Book to send a call, the field SenderEmailAddress is empty (WTF!)
                // so we use the email address of the current user
                return ThisAddIn.userEmailAddress;
            }

            if (emailAddress.IndexOf("@") != -1)
            {
                log.DebugFormat("[GetSMTPEmailAddress(MeetingItem)] - FROM OUTLOOK OBJECT - emailAddress=[{0}]", ToolboxUtil.LogEmail(emailAddress));
                return emailAddress;
            }

            string smtpAddress = "";
            Outlook.PropertyAccessor accessor = null;
            try
            {
                // we try to get the smtp address using MAPI
                smtpAddress = GetProperty(meetingItem.PropertyAccessor, PR_RECIPIENT_SENDER_SMTP_ADDRESS);
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetSMTPEmailAddress(MeetingItem)] - Global:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                accessor.ReleaseComObject();
            }
            if (smtpAddress.IndexOf("@") != -1)
            {
                log.DebugFormat("[GetSMTPEmailAddress(MeetingItem)] - FROM MAPI USING MailItem - smtpAddress=[{0}]", ToolboxUtil.LogEmail(smtpAddress));
                return smtpAddress;
            }

            // because we don't succeed using MAPI, we fallback on the "basic" method
            smtpAddress = GetSMTPEmailAddress(emailAddress) ?? "";
            if (smtpAddress.IndexOf("@") != -1)
            {
                log.DebugFormat("[GetSMTPEmailAddress(MeetingItem)] - USING RECIPIENT - smtpAddress=[{0}]", ToolboxUtil.LogEmail(smtpAddress));
            }
            else
            {
                log.DebugFormat("[GetSMTPEmailAddress(MeetingItem)] - NOT VALID EMAIL ADDRESS");
            }
            return smtpAddress;
        }

        /// <summary>
        /// Reads the recipient's SMTP property; when that is missing or not a string and the
        /// recipient's Name contains '@', Name goes through the string overload, which returns it
        /// unchanged. Otherwise "" is returned.
        /// </summary>
        public static string GetSMTPAddressForRecipient(Outlook.Recipient recipient)
        {
            log.Debug("[GetSMTPAddressForRecipient]");

            Outlook.PropertyAccessor pa = null;
            string smtpAddress = "";
            try
            {
                pa = recipient.PropertyAccessor;
                // feature more time consuming than to get the email address without test if its presence (cf scenario functional test Add user fail == 1em essai)
                // if any field in recipient object is empty do not work (Problem was fix by specify the full email in the field name)
                try
                {
                    // The string cast throws for a non-string value; the inner catch logs that
                    // only at debug level.
                    smtpAddress = ((string)pa.GetProperty(PR_SMTP_ADDRESS)).ToString();
                }
                catch (Exception exc)
                {
                    log.DebugFormat("[GetSMTPAddressForRecipient] exception while trying to get smtp address for recipient [{0}]", exc.Message);
                }
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetSMTPAddressForRecipient] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                pa.ReleaseComObject();
            }

            if (string.IsNullOrEmpty(smtpAddress) && !string.IsNullOrEmpty(recipient.Name) && recipient.Name.Contains('@'))
            {
                smtpAddress = GetSMTPEmailAddress(recipient.Name);
                log.DebugFormat("[GetSMTPAddressForRecipient] - smtpAddress (second method) [{0}]", ToolboxUtil.LogEmail(smtpAddress));
            }
            return smtpAddress;
        }

        /// <summary>
        /// Adds a new, unsaved contact to the default Contacts folder with Items.Add and returns
        /// it, or null on failure; callers fill in its fields.
        /// </summary>
        private static Outlook.ContactItem CreateContactItem()
        {
            log.Debug("[CreateContactItem]");
            Outlook.MAPIFolder fld = null;
            try
            {
                fld = Globals.ThisAddIn.Application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
                return (Outlook.ContactItem)fld.Items.Add(Outlook.OlItemType.olContactItem);
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[CreateContactItem] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                fld.ReleaseComObject();
            }
            return null;
        }

        /// <summary>
        /// Returns a property as text: strings as they are, byte arrays decoded as ASCII, and ""
        /// for any other type, a null value, a null accessor or a failed read. It never returns
        /// null, which GetSMTPEmailAddress(MailItem) relies on.
        /// </summary>
        public static string GetProperty(Outlook.PropertyAccessor propertyAccessor, string property)
        {
            string result = string.Empty;

            if (propertyAccessor != null)              // This check is to hide the unimportant Exception cause by the various Outlook config.
            {
                try
                {
                    Object prop = propertyAccessor.GetProperty(property);
                    if (prop != null)
                    {
                        Type type = prop.GetType();
                        if (type == typeof(System.String))
                            result = (string)prop;
                        else if (type == typeof(byte[]))
                            result = System.Text.Encoding.ASCII.GetString((byte[])prop);
                    }
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("[GetProperty] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
                }
            }
            return result;
        }

        /// <summary>
        /// Doubles single quotes so a value fits inside the single-quoted literals of DASL and Jet
        /// filters, e.g. it's becomes it''s; null passes through.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Escapes the characters with special meaning in an LDAP filter value, so "(x)" becomes
        /// "\28x\29" and a '*' is matched literally instead of as a wildcard; null passes through.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null) return value;
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Find a ContactItem object (if any) in PAB from a name - it returns the first nbMax items
        /// </summary>
        /// <param name="name"></param>
        /// <param name="nbMax"></param>
        /// <returns></returns>
        public static List<Outlook.ContactItem> FindContactItemStartingByNameInPAB(string name, int nbMax)
        {
            // Returns null rather than an empty list when name is null or empty; after an
            // exception the empty list made here is returned.
            List<Outlook.ContactItem> contactItem_l = new List<Outlook.ContactItem>();

            try
            {
                if (string.IsNullOrEmpty(name)) return null;

                name = name.Trim();

                log.DebugFormat("[FindContactItemStartingByNameInPAB] - START [{0}]", ToolboxUtil.LogFirstAndLastCharacter(name));

                string filter = "@SQL=";


                // we test if user name could contains first name and last name or last name and first name
                // We must separate in 2 strings
                int blank = name.IndexOf(' ');
                // After Trim a space cannot sit at index 0, so blank > 0 means the name has two
                // parts; only the first space splits, so "X Y Z" gives first "X" and last "Y Z".
                if (blank > 0)
                {
                    string first = EscapeFilterValue(name.Substring(0, blank));
                    string last = EscapeFilterValue(name.Substring(blank + 1));

                    // test like [WhatEverItIs + " " + TheRest]
                    // http://schemas.microsoft.com/mapi/proptag/0x3A11001F   LAST NAME             
                    // http://schemas.microsoft.com/mapi/proptag/0x3A06001F  FIRST NAME             
                    filter += "( ";
                    // Each half is a prefix match via %, tried both as surname then given name and
                    // the other way round. Example "X Y": surname X* with given Y*, or given X*
                    // with surname Y*.
                    filter += "(\"http://schemas.microsoft.com/mapi/proptag/0x3A11001F\" like '" + first + "%'";
                    filter += " AND ";
                    filter += "\"http://schemas.microsoft.com/mapi/proptag/0x3A06001F\" like '" + last + "%')";
                    filter += " OR ";
                    filter += "(\"http://schemas.microsoft.com/mapi/proptag/0x3A06001F\" like '" + first + "%'";
                    filter += " AND ";
                    filter += "\"http://schemas.microsoft.com/mapi/proptag/0x3A11001F\" like '" + last + "%')";
                    filter += " ) OR ";
                }


                // Always added: the whole trimmed name as a prefix of surname, given name or
                // display name, OR-ed with the two-part test when there is one.
                filter += "( ";
                filter += "\"http://schemas.microsoft.com/mapi/proptag/0x3A11001F\" like '" + EscapeFilterValue(name) + "%'";
                filter += " OR ";
                filter += "\"http://schemas.microsoft.com/mapi/proptag/0x3A06001F\" like '" + EscapeFilterValue(name) + "%'";
                filter += " OR ";
                filter += "\"http://schemas.microsoft.com/mapi/proptag/0x3001001F\" like '" + EscapeFilterValue(name) + "%'";
                filter += " )";

                contactItem_l = FindSeveralContactsItemByFilterInPAB(filter, nbMax);

                log.Debug("[FindContactItemStartingByNameInPAB] - END");
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[FindContactItemStartingByNameInPAB] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }

            return contactItem_l;
        }

        /// <summary>
        /// Depth-first search: restricts the folder's items with the filter, collects matching
        /// contacts with Find and FindNext up to nbMax, then recurses into subfolders with the
        /// remaining quota. The contacts returned are live COM objects left to the caller.
        /// </summary>
        private static List<Outlook.ContactItem> FindSeveralContactsItemByFilterInFolderInPAB(Outlook.MAPIFolder folder, String filter, int nbMax)
        {
            List<Outlook.ContactItem> contactItem_l = new List<Outlook.ContactItem>();
            int nbFound = 0;


            // A null folder yields an empty list, which the recursion treats as nothing found.
            if (folder == null) return contactItem_l;

            log.DebugFormat("[FindSeveralContactsItemByFilterInFolderInPAB] - folder=[{0}] - nbMax=[{1}]", ToolboxUtil.LogFirstAndLastCharacter(folder.Name), nbMax);

            Outlook.Items items = null;
            try
            {
                // Restrict narrows the folder first; Find then keeps only items whose MessageClass
                // is exactly IPM.Contact, so items of other classes are never cast to ContactItem.
                items = folder.Items.Restrict(filter);
                if (items.Count > 0)
                {
                    Outlook.ContactItem contactItem_tmp = null;
                    try
                    {
                        // The first match is added even when nbMax is 0 or less; the FindNext loop
                        // and the subfolder step then add nothing.
                        contactItem_tmp = (Outlook.ContactItem)items.Find("[MessageClass]='IPM.Contact'");
                        if (contactItem_tmp != null)
                        {
                            nbFound++;
                            contactItem_l.Add(contactItem_tmp);
                        }
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[FindSeveralContactsItemByFilterInFolderInPAB] - Exc1 - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }

                    bool end = false;
                    // FindNext continues the Find above on the same Items object; a null result
                    // ends the loop.
                    while (nbFound < nbMax && !end)
                    {
                        contactItem_tmp = null;
                        try
                        {
                            contactItem_tmp = (Outlook.ContactItem)items.FindNext();
                            if (contactItem_tmp == null) end = true;
                            else
                            {
                                nbFound++;
                                contactItem_l.Add(contactItem_tmp);
                            }
                        }
                        catch (Exception exc)
                        {
                            log.ErrorFormat("[FindSeveralContactsItemByFilterInFolderInPAB] - Exc2 - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                        }
                        finally
                        {
                            // Contacts handed back in the list stay alive for the caller.
                            if (!contactItem_l.Contains(contactItem_tmp)) contactItem_tmp.ReleaseComObject();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[FindSeveralContactsItemByFilterInFolderInPAB] - Exc3 - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            finally
            {
                items.ReleaseComObject();
            }

            log.DebugFormat("[FindSeveralContactsItemByFilterInFolderInPAB] - folder=[{0}] - nbFound=[{1}]", ToolboxUtil.LogFirstAndLastCharacter(folder.Name), nbFound);


            // Example: nbMax 5 with 2 found here; each subfolder is asked for 5 minus the current
            // count, and the loop stops once the list reaches 5.
            if (nbFound < nbMax)
            {
                Outlook.Folders subfolders = null;
                try
                {
                    subfolders = folder.Folders;
                    for (int i = 1; i <= subfolders.Count; i++)
                    {
                        Outlook.MAPIFolder subfolder = null;
                        try
                        {
                            subfolder = subfolders[i];
                            List<Outlook.ContactItem> tmp = FindSeveralContactsItemByFilterInFolderInPAB(subfolder, filter, nbMax - nbFound);
                            if (tmp != null && tmp.Count > 0)
                            {
                                contactItem_l.AddRange(tmp);
                                // Recounted from the list, so it covers this folder's hits plus
                                // every subfolder searched so far.
                                nbFound = contactItem_l.Count;
                                if (nbFound >= nbMax) break;
                            }
                        }
                        catch (Exception exc)
                        {
                            log.ErrorFormat("[FindSeveralContactsItemByFilterInFolderInPAB] - Exc4 - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                        }
                        finally
                        {
                            subfolder.ReleaseComObject();
                        }
                    }
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("[FindSeveralContactsItemByFilterInFolderInPAB] - Exc5 - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                }
                finally
                {
                    subfolders.ReleaseComObject();
                }
            }

            return contactItem_l;
        }

        /// <summary>
        /// Starts at the session's default Contacts folder, so contacts in other stores or outside
        /// that folder tree are not searched.
        /// </summary>
        private static List<Outlook.ContactItem> FindSeveralContactsItemByFilterInPAB(string filter, int nbMax)
        {
            List<Outlook.ContactItem> contactItem_l = new List<Outlook.ContactItem>();

            log.Debug("[FindSeveralContactsItemByFilterInPAB]");

            try
            {
                Outlook.MAPIFolder folder = null;
                try
                {
                    folder = Globals.ThisAddIn.Application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);

                    contactItem_l = FindSeveralContactsItemByFilterInFolderInPAB(folder, filter, nbMax);
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("[FindSeveralContactsItemByFilterInPAB] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                }
                finally
                {
                    folder.ReleaseComObject();
                }

                int nbFound = contactItem_l.Count;

                if (nbFound != 0)
                {
                    log.DebugFormat("[FindSeveralContactsItemByFilterInPAB] - Contacts item object found - nb=[{0}]", nbFound);
                }
                else
                {
                    log.Debug("[FindSeveralContactsItemByFilterInPAB] - Contacts item object NOT found");
                }
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[FindSeveralContactsItemByFilterInPAB] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            return contactItem_l;
        }

        /// <summary>
        /// Single-result form: asks for at most one contact and returns it, or null.
        /// </summary>
        private static Outlook.ContactItem FindContactItemByFilterInPAB(string filter)
        {
            List<Outlook.ContactItem> contactItem_l = FindSeveralContactsItemByFilterInPAB(filter, 1);

            if (contactItem_l != null && contactItem_l.Count != 0) return contactItem_l[0];

            return null;
        }

        /// <summary>
        /// Finds the first contact in the default Contacts tree for an address. An address without
        /// '@' is resolved through a recipient: if it resolves, its SMTP address is matched against
        /// the e-mail fields, otherwise the text after the last "CN=" is matched against
        /// subject-like properties.
        /// </summary>
        public static Outlook.ContactItem FindContactItemByEmailAddressInPAB(string emailAddress)
        {
            try
            {
                if (string.IsNullOrEmpty(emailAddress)) return null;

                log.DebugFormat("[FindContactItemByEmailAddressInPAB] - START [{0}]", ToolboxUtil.LogEmail(emailAddress));

                // Starts true, so if CreateRecipient or Resolve throws, the e-mail-field filter is
                // still built, using the original address.
                bool useRecipient = true;

                string tmp = emailAddress;

                if (emailAddress.IndexOf("@") == -1)
                {
                    // Exchange address
                    log.Debug("[FindContactItemByEmailAddressInPAB] - It's an exchange email address");
                    Outlook.Recipient recipient = null;
                    try
                    {
                        // perform a search in fast mode (offline without GAL) or call the server if needed (online or cached)
                        // it works only in fast mode (adding the address in the Recipient Entry List)
                        recipient = Globals.ThisAddIn.Application.Session.CreateRecipient(emailAddress);
                        if (!recipient.Resolved)
                        {
                            recipient.Resolve();
                        }
                        if (recipient.Resolved)
                        {
                            useRecipient = true;
                            Outlook.PropertyAccessor accessor = null;
                            try
                            {
                                accessor = recipient.PropertyAccessor;
                                // If this read throws, tmp keeps the unresolved input and the
                                // e-mail fields are compared against that.
                                tmp = accessor.GetProperty(PR_SMTP_ADDRESS).ToString();
                                log.DebugFormat("[FindContactItemByEmailAddressInPAB] - We found its SMTP address: [{0}]", ToolboxUtil.LogEmail(tmp));
                            }
                            catch (Exception exc)
                            {
                                log.ErrorFormat("[FindContactItemByEmailAddressInPAB] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                            }
                            finally
                            {
                                accessor.ReleaseComObject();
                            }
                        }
                        else
                        {
                            useRecipient = false;
                        }
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[FindContactItemByEmailAddressInPAB] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    }
                    finally
                    {
                        recipient.ReleaseComObject();
                    }
                }
                else
                {
                    useRecipient = true;
                }

                string filter = "";
                if (useRecipient)
                {
                    string value = EscapeFilterValue(tmp);
                    filter = "@SQL=";
                    // Equality, not prefix: the value must equal one of the three display-address
                    // fields or one of the urn:schemas:contacts email fields.
                    filter += "\"" + PR_EMAIL1_DISPLAY_ADDRESS + "\"" + " = '" + value + "'";
                    filter += " OR ";
                    filter += "\"" + PR_EMAIL2_DISPLAY_ADDRESS + "\"" + " = '" + value + "'";
                    filter += " OR ";
                    filter += "\"" + PR_EMAIL3_DISPLAY_ADDRESS + "\"" + " = '" + value + "'";
                    filter += " OR ";
                    filter += "\"" + "urn:schemas:contacts:email1" + "\"" + " = '" + value + "'";   // SMTP type contact
                    filter += " OR ";
                    filter += "\"" + "urn:schemas:contacts:email2" + "\"" + " = '" + value + "'";   // SMTP type contact
                    filter += " OR ";                                                         
                    filter += "\"" + "urn:schemas:contacts:email3" + "\"" + " = '" + value + "'";   // SMTP type contact
                }
                else
                {
                    // LastIndexOf is case-sensitive and requires index > 1, so a value ending in
                    // "/CN=ABC" gives tmp "ABC", while one starting with "CN=" or using only
                    // lower-case "cn=" leaves the filter empty.
                    int index = tmp.LastIndexOf("CN=");
                    if (index > 1)
                    {
                        tmp = tmp.Substring(index + 3);
                        string value = EscapeFilterValue(tmp);
                        filter = "@SQL=";
                        filter += "\"" + PR_NORMALIZED_SUBJECT + "\"" + " = '" + value + "'";
                        filter += " OR ";
                        filter += "\"" + PR_CONVERSATION_TOPIC + "\"" + " = '" + value + "'";
                        filter += " OR ";
                        filter += "\"" + PR_SMTP_ADDRESS + "\"" + " = '" + value + "'";
                        filter += " OR ";
                        filter += "\"" + PR_SUBJECT + "\"" + " = '" + value + "'";
                    }
                }

                Outlook.ContactItem contactItem = FindContactItemByFilterInPAB(filter);

                if (contactItem != null)
                {
                    log.DebugFormat("[FindContactItemByEmailAddressInPAB] - Contact item object found for [{0}] [using recipient={1}]", ToolboxUtil.LogEmail(tmp), useRecipient);
                }
                else
                {
                    log.DebugFormat("[FindContactItemByEmailAddressInPAB] - Contact item object NOT found for [{0}] [using recipient={1}]", ToolboxUtil.LogEmail(tmp), useRecipient);
                }

                log.Debug("[FindContactItemByEmailAddressInPAB] - END");
                return contactItem;
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[FindContactItemByEmailAddressInPAB] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }

            return null;
        }


        /// <summary>
        /// Finds a contact whose business, second business, home, second home, mobile or other
        /// number equals phoneNb, either as given or as Outlook stores it once assigned to a
        /// contact field.
        /// </summary>
        private static Outlook.ContactItem FindContactItemByPhoneNumberInPAB(string phoneNb)
        {
            try
            {
                if (string.IsNullOrEmpty(phoneNb)) return null;

                string tmp = phoneNb;

                log.DebugFormat("[FindContactItemByPhoneNumberInPAB] - START [{0}]", ToolboxUtil.LogPhoneNumber(phoneNb));

                Outlook.ContactItem contactItem = null; ;
                try
                {
                    // A throwaway contact converts the input: created, given the number, read
                    // back, then deleted. If creation fails, tmp stays equal to phoneNb and both
                    // filter halves test the same value.
                    contactItem = CreateContactItem();
                    contactItem.BusinessTelephoneNumber = phoneNb;
                    tmp = contactItem.BusinessTelephoneNumber;
                    contactItem.Delete();
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("[FindContactItemByPhoneNumberInPAB] - Exception:\r\n{0}", ToolboxUtil.SerializeException(exc));
                }
                finally
                {
                    contactItem.ReleaseComObject();
                }

                log.DebugFormat("[FindContactItemByPhoneNumberInPAB] - use this phone number [{0}]", ToolboxUtil.LogFirstAndLastCharacter(phoneNb));

                tmp = EscapeFilterValue(tmp);
                string escapedPhoneNb = EscapeFilterValue(phoneNb);

                // let's find if it's a Contact item
                // FIND ALL   BusinessTelephoneNumber Business2TelephoneNumber HomeTelephoneNumber Home2TelephoneNumber MobileTelephoneNumber OtherTelephoneNumber
                string filter1 = "[BusinessTelephoneNumber] = '" + tmp + "'";
                filter1 += " OR ";
                filter1 += "[Business2TelephoneNumber] = '" + tmp + "'";
                filter1 += " OR ";
                filter1 += "[HomeTelephoneNumber] = '" + tmp + "'";
                filter1 += " OR ";
                filter1 += "[Home2TelephoneNumber] = '" + tmp + "'";
                filter1 += " OR ";
                filter1 += "[MobileTelephoneNumber] = '" + tmp + "'";
                filter1 += " OR ";
                filter1 += "[OtherTelephoneNumber] = '" + tmp + "'";

                string filter2 = " OR [BusinessTelephoneNumber] = '" + escapedPhoneNb + "'";
                filter2 += " OR ";
                filter2 += "[Business2TelephoneNumber] = '" + escapedPhoneNb + "'";
                filter2 += " OR ";
                filter2 += "[HomeTelephoneNumber] = '" + escapedPhoneNb + "'";
                filter2 += " OR ";
                filter2 += "[Home2TelephoneNumber] = '" + escapedPhoneNb + "'";
                filter2 += " OR ";
                filter2 += "[MobileTelephoneNumber] = '" + escapedPhoneNb + "'";
                filter2 += " OR ";
                filter2 += "[OtherTelephoneNumber] = '" + escapedPhoneNb + "'";

                Outlook.ContactItem contactItemRet = FindContactItemByFilterInPAB(filter1 + filter2);

                log.Debug("[FindContactItemByPhoneNumberInPAB] - END");
                return contactItemRet;

            }
            catch (Exception exc)
            {
                log.ErrorFormat("[FindContactItemByPhoneNumberInPAB] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }

            return null;
        }

        /// <summary>
        /// Asks the GAL search for one result and turns its first entry into a new Outlook contact.
        /// Returns null when the GAL is unavailable or latched off, or when nothing matches.
        /// </summary>
        private static Outlook.ContactItem FindContactItemInGALByFilter(string filter)
        {
            log.DebugFormat("[FindContactItemInGALByFilter] - filter=[{0}]", ToolboxUtil.LogFirstAndLastCharacter(filter));


            Outlook.ContactItem contactItem = null;


            // search within existing address book or portal (Mailbox/..../All Addressbook/...)
            SearchResultCollection sResult = GetSearchResulCollectiontInGALByFilter(filter, 1);
            if (sResult != null && sResult.Count > 0)
            {
                foreach (SearchResult sr in sResult)
                {
                    contactItem = GetContactItemFromSearchResult(sr);
                    break;
                }
            }
            // The collection can be disposed once the first entry has been copied into the
            // contact, which keeps only plain strings.
            sResult?.Dispose();
            return contactItem;
        }

        /// <summary>
        /// Copies AD attributes into a contact from CreateContactItem: name parts, phones, mail,
        /// business address, title, company, fax and department. Second values of telephoneNumber,
        /// mail and homePhone go to Business2, Email2 and Home2 only when a first value exists;
        /// missing attributes leave fields untouched.
        /// </summary>
        private static Outlook.ContactItem GetContactItemFromSearchResult(SearchResult sr)
        {
            if (sr == null) return null;

            Outlook.ContactItem contactItem = CreateContactItem();

            log.Debug("[GetContactItemFromSearchResult] - Create contact item based on AD info and add it to user contacts automatically");

            string tmp;
            if (GetPropertyOfSearchResultObject(sr, "sn", 0, out tmp))
            {
                contactItem.LastName = tmp;
            }

            if (GetPropertyOfSearchResultObject(sr, "givenName", 0, out tmp))
            {
                contactItem.FirstName = tmp;
            }

            if (GetPropertyOfSearchResultObject(sr, "displayName", 0, out tmp))
            {
                contactItem.FullName = tmp;
            }

            if (GetPropertyOfSearchResultObject(sr, "telephoneNumber", 0, out tmp))
            {
                contactItem.BusinessTelephoneNumber = tmp;
                if (GetPropertyOfSearchResultObject(sr, "telephoneNumber", 1, out tmp))
                {
                    contactItem.Business2TelephoneNumber = tmp;
                }
            }

            if (GetPropertyOfSearchResultObject(sr, "mobile", 0, out tmp))
            {
                contactItem.MobileTelephoneNumber = tmp;
            }
            if (GetPropertyOfSearchResultObject(sr, "mail", 0, out tmp))
            {
                contactItem.Email1Address = tmp;

                if (GetPropertyOfSearchResultObject(sr, "mail", 1, out tmp))
                {
                    contactItem.Email2Address = tmp;
                }
            }

            if (GetPropertyOfSearchResultObject(sr, "homePhone", 0, out tmp))
            {
                contactItem.HomeTelephoneNumber = tmp;

                if (GetPropertyOfSearchResultObject(sr, "homePhone", 1, out tmp))
                {
                    contactItem.Home2TelephoneNumber = tmp;
                }
            }
            if (GetPropertyOfSearchResultObject(sr, "st", 0, out tmp))
            {
                contactItem.BusinessAddressState = tmp;
            }

            if (GetPropertyOfSearchResultObject(sr, "streetAddress", 0, out tmp))
            {
                contactItem.BusinessAddressStreet = tmp;
            }

            if (GetPropertyOfSearchResultObject(sr, "co", 0, out tmp))
            {
                contactItem.BusinessAddressCountry = tmp;
            }

            if (GetPropertyOfSearchResultObject(sr, "title", 0, out tmp))
            {
                contactItem.JobTitle = tmp;
            }

            if (GetPropertyOfSearchResultObject(sr, "company", 0, out tmp))
            {
                contactItem.CompanyName = tmp;
            }

            if (GetPropertyOfSearchResultObject(sr, "facSimileTelephoneNumber", 0, out tmp))
            {
                contactItem.BusinessFaxNumber = tmp;
            }

            if (GetPropertyOfSearchResultObject(sr, "postalCode", 0, out tmp))
            {
                contactItem.BusinessAddressPostalCode = tmp;
            }

            if (GetPropertyOfSearchResultObject(sr, "department", 0, out tmp))
            {
                contactItem.Department = tmp;
            }

            return contactItem;
        }

        /// <summary>
        /// Searches every domain of the current AD forest with the same filter and property list.
        /// The first domain with results wins, and its collection is returned open for the caller
        /// to dispose; null when the GAL check fails, the forest cannot be read, or no domain
        /// matches.
        /// </summary>
        private static SearchResultCollection GetSearchResultCollectionInGALByFilterExtended(String filter, int nbMax)
        {
            log.DebugFormat("[GetSearchResultCollectionInGALByFilterExtended] - START - filter=[{0}] - nbMax=[{1}]", ToolboxUtil.LogFirstAndLastCharacter(filter), nbMax);

            try
            {
                if (!IsGALPresent())
                {
                    log.Warn("[GetSearchResultCollectionInGALByFilterExtended] - GAL is not present");
                    return null;
                }
                ActiveDirectory.Forest currentForest = null;
                try
                {
                    // find the current forest that the local computer belongs to.
                    currentForest = ActiveDirectory.Forest.GetCurrentForest();
                }
                catch (ActiveDirectory.ActiveDirectoryOperationException exc)
                {
                    log.ErrorFormat("[GetSearchResultCollectionInGALByFilterExtended] - AD Operation exception - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
                    return null;
                }

                // A null forest falls through to the final return null.
                if (currentForest != null)
                {

                    ActiveDirectory.DomainCollection myDomains = currentForest.Domains;

                    // we store the all the search results of the different domains
                    SearchResultCollection results = null;

                    // we store the first search result collection found
                    SearchResultCollection firstResults = null;

                    DirectoryEntry directoryEntry;
                    // find directory entries for all domains in the current forest.
                    foreach (ActiveDirectory.Domain d in myDomains)
                    {
                        log.DebugFormat("[GetSearchResultCollectionInGALByFilterExtended] - Domain name [{0}]", ToolboxUtil.LogFirstAndLastCharacter(d.Name));
                        directoryEntry = d.GetDirectoryEntry();
                        if (directoryEntry != null)
                        {
                            log.DebugFormat("[GetSearchResultCollectionInGALByFilterExtended] - DirectoryEntry - Name[{0}] - Path[{1}]", ToolboxUtil.LogFirstAndLastCharacter(directoryEntry.Name), ToolboxUtil.LogFirstAndLastCharacter(directoryEntry.Path));
                            DirectorySearcher search = null;
                            try
                            {
                                search = new DirectorySearcher(directoryEntry);
                                search.SearchScope = SearchScope.Subtree;
                                search.Filter = filter;
                                // This is very important to use the same name for the properties than the Advanced Search does (MAPI property names / DASL). Otherwise you will have problems with API misinterpretations like "not supported operator".
                                // The array MUST to contain the names before running the advanced search
                                string[] propertiesToRetrieveSearch = 
                                                           {
                                                               "sn", //Last name
                                                               "givenName",  //First name
                                                                "displayName", //fullname
                                                                "telephoneNumber", //Work tel
                                                                "mobile", // mobile tel
                                                                "mail", // email
                                                               "homePhone", //home tel
                                                               "st", // address state
                                                               "streetAddress", // address street
                                                               "co", //address country
                                                               "title", //job title
                                                               "company", //company name
                                                               "facSimileTelephoneNumber", // business fax
                                                               "postalCode", //assistant tel
                                                               "department"

                                                           };
                                search.PropertiesToLoad.AddRange(propertiesToRetrieveSearch);
                                // SizeLimit caps each domain's results at nbMax, and PageSize
                                // pages at the same size.
                                search.SizeLimit = nbMax;
                                search.PageSize = nbMax;
                                results = search.FindAll();
                                // Every domain in the forest is searched, but only the first
                                // non-empty collection is returned; later domains are still
                                // queried but their results are disposed.
                                if (results.Count > 0 && firstResults == null)
                                {
                                    firstResults = results;
                                }
                                else results.Dispose();

                                search.Dispose();
                            }
                            catch (Exception exc)
                            {
                                log.ErrorFormat("[GetSearchResultCollectionInGALByFilterExtended] - Impossible to perform search in AD - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
                                // A failed domain search only clears results; the loop moves on to
                                // the next domain.
                                results = null;
                            }
                            finally
                            {
                                try
                                {
                                    if (search != null) search.Dispose();
                                }
                                catch { }
                            }
                        }
                    }
                    log.Debug("[GetSearchResultCollectionInGALByFilterExtended] - END");
                    // Collections from later domains were disposed in the loop, so only
                    // firstResults is still open.
                    return firstResults;
                }
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetSearchResultCollectionInGALByFilterExtended] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }

            return null;
        }

        /// <summary>
        /// Searches only the current domain. Failing to reach it sets GALNotPresentOrException, so
        /// every later IsGALPresent call returns false and all GAL searches stop.
        /// </summary>
        private static SearchResultCollection GetSearchResultCollectionInGALByFilterSimple(String filter, int nbMax)
        {
            try
            {
                log.DebugFormat("[GetSearchResultCollectionInGALByFilterSimple] - START - filter=[{0}] - nbMax=[{1}]", ToolboxUtil.LogFirstAndLastCharacter(filter), nbMax);

                SearchResultCollection results = null;
                DirectoryEntry directoryEntry = null;
                if (IsGALPresent())
                {
                    try
                    {
                        // http://msdn.microsoft.com/fr-fr/library/System.DirectoryServices.ActiveDirectory.Domain.GetDomain%28v=VS.90%29.aspx
                        // need permissions to perform call on AD
                        directoryEntry = new DirectoryEntry();
                        directoryEntry = ActiveDirectory.Domain.GetDomain(new ActiveDirectory.DirectoryContext(ActiveDirectory.DirectoryContextType.Domain)).GetDirectoryEntry();
                        if (directoryEntry != null)
                        {
                            log.DebugFormat("[GetSearchResultCollectionInGALByFilterSimple] -DirectoryEntry - Name[{0}] - Path[{1}]", ToolboxUtil.LogFirstAndLastCharacter(directoryEntry.Name), ToolboxUtil.LogFirstAndLastCharacter(directoryEntry.Path));
                        }
                    }
                    catch (Exception exc)
                    {
                        // Only failing to get the domain latches the flag; a failure of the search
                        // itself, below, just returns null.
                        directoryEntry = null;
                        log.ErrorFormat("[GetSearchResultCollectionInGALByFilterSimple] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
                        GALNotPresentOrException = true;    // such error can be reported as very long delai ie 20-25s ...
                    }
                }

                if (directoryEntry == null)
                {
                    log.Warn("[GetSearchResultCollectionInGALByFilterSimple] - DirectoryEntry - NOT found/initialized ...");
                }
                else
                {
                    DirectorySearcher searchAD = null;
                    try
                    {
                        searchAD = new DirectorySearcher(directoryEntry);
                        searchAD.SearchScope = SearchScope.Subtree;
                        searchAD.Filter = filter;
                        // This is very important to use the same name for the properties than the Advanced Search does (MAPI property names / DASL). Otherwise you will have problems with API misinterpretations like "not supported operator".
                        // The array MUST to contain the names before running the advanced search
                        string[] propertiesToRetrieveSearch = 
                                                           {
                                                               "sn", //Last name
                                                               "givenName",  //First name
                                                                "displayName", //fullname
                                                                "telephoneNumber", //Work tel
                                                                "mobile", // mobile tel
                                                                "mail", // email
                                                               "homePhone", //home tel
                                                               "st", // address state
                                                               "streetAddress", // address street
                                                               "co", //address country
                                                               "title", //job title
                                                               "company", //company name
                                                               "facSimileTelephoneNumber", // business fax
                                                               "postalCode", //assistant tel
                                                               "department"

                                                           };
                        searchAD.PropertiesToLoad.AddRange(propertiesToRetrieveSearch);
                        searchAD.SizeLimit = nbMax;
                        searchAD.PageSize = nbMax;
                        // The collection is returned open; FindContactItemInGALByFilter disposes
                        // it after use.
                        results = searchAD.FindAll();
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("[GetSearchResultCollectionInGALByFilterSimple] - Impossible to perform search in AD - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
                        results = null;
                    }
                    finally
                    {
                        try
                        {
                            if (searchAD != null) searchAD.Dispose();
                        }
                        catch { }
                    }
                }

                log.Debug("[GetSearchResultCollectionInGALByFilterSimple] - END");
                return results;

            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetSearchResultCollectionInGALByFilterSimple] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }

            return null;
        }

        /// <summary>
        /// Dispatches on ThisAddIn.isExtendedSearch: the whole forest when set, the current domain
        /// otherwise; both return null when the GAL is unavailable or nothing matches.
        /// </summary>
        private static SearchResultCollection GetSearchResulCollectiontInGALByFilter(String filter, int nbMax)
        {
            log.DebugFormat("[GetSearchResulCollectiontInGALByFilter] - filter=[{0}] - nbMax=[{1}]", ToolboxUtil.LogFirstAndLastCharacter(filter), nbMax);
            if (ThisAddIn.isExtendedSearch)
            {
                return GetSearchResultCollectionInGALByFilterExtended(filter, nbMax);
            }
            else
            {
                return GetSearchResultCollectionInGALByFilterSimple(filter, nbMax);
            }
        }


        /// <summary>
        /// Does nothing unless ThisAddIn.searchGAL is set; otherwise looks for an AD user object
        /// whose mail attribute equals the address, escaped so LDAP special characters match
        /// literally.
        /// </summary>
        public static Outlook.ContactItem FindContactItemByEmailAddressInGAL(string emailAddress)
        {
            log.Debug("[FindContactItemByEmailAddressInGAL]");

            if (ThisAddIn.searchGAL)
            {
                log.DebugFormat("[FindContactItemByEmailAddressInGAL] - emailAddress=[{0}]", ToolboxUtil.LogEmail(emailAddress));
                return FindContactItemInGALByFilter("(&(objectClass=user)(mail=" + EscapeLdapFilterValue(emailAddress) + "))");
            }
            else
            {
                log.Debug("[FindContactItemByEmailAddressInGAL] - Search in Global Address List is disabled (reg key SearchGAL not found or set to 0)");
                return null;
            }
        }

        /// <summary>
        /// Retrieve the value of the property searching in the property collection of the SearchResult object
        /// </summary>
        /// <param name="searchResult"></param>
        /// <param name="PropertyName"></param>
        /// <param name="index"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static bool GetPropertyOfSearchResultObject(SearchResult searchResult, string PropertyName, int index, out string value)
        {
            try
            {
                // is the specified property in the collection? is there at least one value added?

                if (searchResult.Properties.Contains(PropertyName) && searchResult.Properties[PropertyName].Count > index)
                {
                    value = searchResult.Properties[PropertyName][index].ToString();
                    return true;
                }
            }
            catch (Exception exc)
            {
                log.ErrorFormat("[GetSearchResultProperty] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exc));
            }
            value = null;
            return false;
        }


    }
}
