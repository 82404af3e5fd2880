/*
 * Mirrors the contacts of Outlook's default Contacts folder tree to an external contact store
 * reached through events, then keeps it current from change notifications. InitSynchronization
 * prepares a local avatar folder and arms a one-shot timer; StartSynchro asks for the stored
 * count, and the answer arrives in NbOfOLContactsInRainbowDBUpdated, which resends either every
 * contact or only those changed since the date kept in the registry. SynchronizeFolder walks
 * folders recursively, buffers contacts through AddSynchroContact and attaches an
 * OutlookFolderMonitor per folder whose events feed the same add and remove paths. StopSynchro
 * detaches the monitors and discards pending buffers.
 */
using log4net;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Exception = System.Exception;

namespace OutlookAddIn2010
{

    public class SmartSynchroContact
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SmartSynchroContact));

        /// <summary>
        /// Set once NbOfOLContactsInRainbowDBUpdated finishes the initial pass. From then on
        /// AddSynchroContact sends every contact as soon as it is buffered instead of waiting for a
        /// full batch, and InitSynchronization does nothing until StopSynchro resets this flag.
        /// </summary>
        public bool synchronized;
        /// <summary>
        /// Guards InitSynchronization against a second start while the timer or the count reply is
        /// pending; cleared on the failure paths of InitSynchronization and StartSynchro and by
        /// StopSynchro.
        /// </summary>
        public bool synchronizationInProgress;

        /// <summary>
        /// Appended to the application data path; the leading and trailing backslashes let
        /// GetOutlookContactPicturePath append the entry id directly.
        /// </summary>
        private const string OUTLOOK_AVATAR_FOLDER = "\\AvatarOutlook\\";
        /// <summary>
        /// Assigned only by InitSynchronization; every photo path is built from it, so photo
        /// methods need InitSynchronization to have run first.
        /// </summary>
        private string outlookPhotoFolder;

        /// <summary>
        /// Batch size for the initial pass: while synchronized is still false, AddSynchroContact
        /// sends the buffer only once it holds this many contacts.
        /// </summary>
        private const int maxSynchroContact = 50;

        // store contacts to add and contacts to delete
        private Dictionary<string, Contact> synchroContactToAdd;
        /// <summary>
        /// Entry ids of removed contacts waiting to be reported. RemoveSynchroContact(ContactItem)
        /// reports and empties it on each call, so it holds more than the current id only when an
        /// earlier report threw.
        /// </summary>
        private List<string /* EntryID */> synchroContactToDelete;

        /// <summary>
        /// One monitor per synchronized folder, added by MonitorFolder; StopSynchro detaches its
        /// handlers, disposes it and empties the list.
        /// </summary>
        private List<OutlookFolderMonitor<ContactItem>> folderMonitorList;

        /// <summary>
        /// synchronization start time
        /// </summary>
        private DateTime synchroStartTime;

        #region Delegate constructors
        /// <summary>
        /// Raised when the Outlook count and the stored count differ, before the full resend
        /// starts, so the store can drop its earlier Outlook contacts first.
        /// </summary>
        public event delegate_smClearOutlookContacts MessageClearOutlookContactsInRainbowDB;
        /// <summary>
        /// Raised by StartSynchro to get the stored count. Without a subscriber StartSynchro stops
        /// and releases synchronizationInProgress.
        /// </summary>
        public event delegate_smGetNumberOfOutlookContacts MessageGetNbOfOLContactsInRainbowDB;
        /// <summary>
        /// Receives each flushed batch as a new list built from the buffered contacts.
        /// </summary>
        public event delegate_smCreateContacts MessageCreateContacts;
        /// <summary>
        /// Receives entry ids of removed contacts, either as a one-item list or as the pending
        /// delete buffer itself.
        /// </summary>
        public event delegate_smDeleteContacts MessageDeleteContacts;
        #endregion

        /// <summary>
        /// Kept in a field so the one-shot timer stays referenced until it fires and so StopSynchro
        /// can dispose it before it does.
        /// </summary>
        private Timer timer;

        /// <summary>
        /// Only allocates the buffers and the monitor list; nothing touches Outlook until
        /// InitSynchronization.
        /// </summary>
        public SmartSynchroContact()
        {
            log.Debug("[SmartSynchroContact] - constructor");
            synchroContactToAdd = new Dictionary<string, Contact>();
            synchroContactToDelete = new List<string>();
            folderMonitorList = new List<OutlookFolderMonitor<ContactItem>>();
        }

        public void InitSynchronization()
        {
            // A call while the start is pending or after the first pass has finished returns
            // without effect; StopSynchro must clear both flags before a new start is possible.
            if (synchronizationInProgress || synchronized)
            {
                if (synchronized)
                {
                    log.Debug("[InitSynchronization] - Synchro is already done");
                }
                else
                {
                    log.Debug("[InitSynchronization] - Synchro is already in progress");
                }
                
                return;
            }

            log.Debug("[InitSynchronization] - START");
            synchronizationInProgress = true;

            // set outlook photo folder
            outlookPhotoFolder = ToolboxUtil.GetApplicationDataPath() + OUTLOOK_AVATAR_FOLDER;
            // Without a usable avatar folder no photo can be saved, so synchronization is
            // abandoned and the in-progress flag is released so a later call can try again.
            if (!ToolboxUtil.CreateFolder(outlookPhotoFolder))
            {
                log.ErrorFormat("[InitSynchronization] - Impossible to create / use this folder [{0}] - Synchronization of contacts is not possible !", outlookPhotoFolder);
                synchronizationInProgress = false;
                return;
            }

            // start synchronization in 10 seconds
            log.Debug("[InitSynchronization] - Start contact synchronization in 10 seconds");
            // A System.Threading.Timer with a 10000 ms due time and an infinite period fires
            // StartSynchro once, on a thread-pool thread, unless StopSynchro disposes it first.
            // The empty string state is ignored by StartSynchro.
            timer = new Timer(StartSynchro, "", 10000, Timeout.Infinite /* used to launch it only once */);
        }

        /// <summary>
        /// Adds a contacts-type subfolder with the given name under the default Contacts folder.
        /// Any exception from the namespace, folder lookup or Add is logged and not rethrown.
        /// </summary>
        private void CreateSynchroFolderName(string fldName)
        {
            log.DebugFormat("[CreateSynchroFolderName] - fldName [{0}]", ToolboxUtil.LogFirstAndLastCharacter(fldName));

            MAPIFolder folder = null;
            NameSpace ns = null;

            try
            {
                // GetDefaultFolder will not create the folder if it doesn't exist
                // so we have to add it...
                ns = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                folder = ns.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                folder.Folders.Add(fldName, OlDefaultFolders.olFolderContacts);
            }
            catch (Exception e)
            {
                //handle if Outlook isn't running or 
                //folder already exists
                log.ErrorFormat("[CreateSynchroFolderName] - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
            }
            finally
            {
                // Released in finally so both references are handed back even when Add throws.
                ComExtensions.ReleaseComObject<NameSpace>(ns);
                ComExtensions.ReleaseComObject<MAPIFolder>(folder);
            }
        }

        private void StartSynchro(Object state)
        {
            // method called only once => 
            // - 10 seconds after receiving connection event
            // - 10 seconds after outlook is connected

            log.Debug("[StartSynchro] - START");
            // Read again at the end of NbOfOLContactsInRainbowDBUpdated, so the logged duration
            // covers the wait for the count reply as well as the pass itself.
            synchroStartTime = DateTime.Now;
            // get the contact recorded in Rainbow server database
            // MessageGetNbOfOLContactsInRainbowDB will trigger NbOfOLContactsInRainbowDBUpdated()
            if (MessageGetNbOfOLContactsInRainbowDB != null)
            {
                MessageGetNbOfOLContactsInRainbowDB();
            }
            else
            {
                log.Warn("[StartSynchro] no method to get number of contacts from Rainbow database : cannot continue synchronization.");
                // No subscriber means no count reply can arrive, so the flag is released to let
                // another InitSynchronization run.
                synchronizationInProgress = false;
            }
        }

        /// <summary>
        /// Runs the initial pass once the stored count is known. Equal counts lead to an
        /// incremental pass from the registry date; any difference clears the store and resends
        /// everything, because the cutoff stays at DateTime.MinValue. Example: 120 contacts in
        /// Outlook and 118 stored gives a clear message and a resend of all 120, while 120 and 120
        /// sends only those modified after the saved date.
        /// </summary>
        public void NbOfOLContactsInRainbowDBUpdated(int nbContactsInRainbowDB)
        {
            // Counts the default Contacts folder and its non-avoided subfolders with no date
            // limit; a failed lookup yields 0, which then differs from any non-zero stored count
            // and forces a full pass.
            int nbContactsInOutlook = GetNumberOfContactsInOutlook();

            log.DebugFormat("[NbOfOLContactsInRainbowDBUpdated] number of contacts in Rainbow SQL DB [{0}], number of contacts in Outlook [{1}]", 
                nbContactsInRainbowDB, nbContactsInOutlook);

            // DateTime.MinValue as cutoff makes the LastModificationTime filter match every
            // contact.
            DateTime lastOLSynchro = DateTime.MinValue;

            // Only counts are compared, not contents: equal counts with different contacts on each
            // side still take the incremental path.
            if (nbContactsInOutlook != nbContactsInRainbowDB)
            {
                log.Debug("[NbOfOLContactsInRainbowDBUpdated] resync all contacts");
                // send message to clear outlook contacts in Rainbow database
                // => MessageClearOutlookContactsInRainbowDB will be triggered to the controller
                if (MessageClearOutlookContactsInRainbowDB != null)
                {
                    MessageClearOutlookContactsInRainbowDB();
                    log.Debug("[NbOfOLContactsInRainbowDBUpdated] message sent to clear Outlook contacts in Rainbow database");
                }
                else
                {
                    log.Warn("[NbOfOLContactsInRainbowDBUpdated] no method to clear outlook contacts from Rainbow database");
                }
            }
            else
            {
                // get last sync date from registry
                lastOLSynchro = GetLastSyncDateFromRegistry();
                log.DebugFormat("[NbOfOLContactsInRainbowDBUpdated] sync contacts modified since [{0}]", lastOLSynchro.ToString());
            }

            // add all contact into default folder
            int nbSyncContacts = 0;

            MAPIFolder folder = null;
            NameSpace ns = null;
            
            // No catch here: an exception from SynchronizeFolder propagates once the COM objects
            // are released, and the steps below that set synchronized, flush the buffer and save
            // the date are skipped.
            try
            {
                ns = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                folder = ns.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                log.DebugFormat("[NbOfOLContactsInRainbowDBUpdated] starting synchronization on default contact folder [{0}]", folder.Name);
                nbSyncContacts = SynchronizeFolder(folder, lastOLSynchro);
            }
            finally
            {
                ComExtensions.ReleaseComObject<MAPIFolder>(folder);
                ComExtensions.ReleaseComObject<NameSpace>(ns);
            }
            
            // Must precede the flush below. AddSynchroContact sends only when the buffer is full
            // or synchronized is true, so the leftover contacts of the last partial batch go out
            // only after this line, and later monitor events send each contact immediately.
            synchronized = true;

            // send the last user contact
            AddSynchroContact(null);

            // save date of current synchronization
            SetLastSyncDateToRegistry(DateTime.Now);

            // Elapsed time runs from StartSynchro, 10 seconds after InitSynchronization, to the
            // end of this pass.
            var timeTaken = DateTime.Now - synchroStartTime;
            log.DebugFormat("[NbOfOLContactsInRainbowDBUpdated] synchronized [{0}] contacts in [{1}] seconds", nbSyncContacts, (int)timeTaken.TotalSeconds);
        }

        /// <summary>
        /// Never throws: any failure is logged and 0 is returned, since the count is assigned only
        /// when CountContacts completes.
        /// </summary>
        private int GetNumberOfContactsInOutlook()
        {

            int nbOfOLContact = 0;

            MAPIFolder contactsFolder = null;
            NameSpace ns = null;

            try
            {
                ns = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                contactsFolder = ns.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                nbOfOLContact = CountContacts(contactsFolder);
                log.DebugFormat("[GetNumberOfContactsInOutlook] there are [{0}] contacts in default contacts folder and its subfolders", nbOfOLContact);
            }
            catch (Exception e)
            {
                log.ErrorFormat("[GetNumberOfContactsInOutlook] - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
            }
            finally
            {
                ComExtensions.ReleaseComObject<NameSpace>(ns);
                ComExtensions.ReleaseComObject<MAPIFolder>(contactsFolder);
            }

            return nbOfOLContact;
        }

        /// <summary>
        /// Reads the text written by SetLastSyncDateToRegistry and parses it with the current
        /// culture. Any exception while reading or parsing yields DateTime.MinValue, which turns
        /// the incremental pass into a full one.
        /// </summary>
        private DateTime GetLastSyncDateFromRegistry()
        {
            DateTime lastOLSynchro;
            // get last synchro time from HKCU registry
            try
            {
                string lastSyncDateStr = ToolboxUtil.GetInfoFromRainbowHKCU("LastOutlookContactSync");
                lastOLSynchro = DateTime.Parse(lastSyncDateStr);
                log.DebugFormat("[GetLastSyncDateFromRegistry] LastSyncDateStr = [{0}]", lastSyncDateStr);
            }
            catch (Exception e)
            {
                // force synchronization for all items
                log.DebugFormat("[GetLastSyncDateFromRegistry] synchonization needed because there was an exception [{0}] while trying to get last sync date in registry", e.Message);
                lastOLSynchro = DateTime.MinValue;
            }

            return lastOLSynchro;
        }

        /// <summary>
        /// Stored with DateTime.ToString() in the current culture, the same culture
        /// GetLastSyncDateFromRegistry parses with. Called after the initial pass and after every
        /// handled monitor event.
        /// </summary>
        private void SetLastSyncDateToRegistry(DateTime time)
        {
            ToolboxUtil.SetInfoInRainbowHKCU("LastOutlookContactSync", time.ToString());
        }

        /// <summary>
        /// Counts IPM.Contact items modified after modifiedSince in this folder and, recursively,
        /// in every subfolder that AvoidFolder does not exclude. A null cutoff becomes
        /// DateTime.MinValue, meaning no date limit. A failing subfolder is logged and adds nothing
        /// while its siblings are still counted.
        /// </summary>
        private int CountContacts(MAPIFolder folder, DateTime? modifiedSince = null)
        {
            if (modifiedSince == null)
            {
                modifiedSince = DateTime.MinValue;
            }

            // count contacts
            string filterstr = "[MessageClass] = 'IPM.Contact' And [LastModificationTime] > '" + modifiedSince.Value.ToString("g") + "'";
            // The cutoff is embedded with the current culture's short date and time pattern ("g"),
            // which drops seconds; in en-US DateTime.MinValue renders as 1/1/0001 12:00 AM.
            // olUserItems limits the table to user items, leaving hidden items out.
            Table table = folder.GetTable(filterstr, OlTableContents.olUserItems);

            // GetRowCount gives the number of matching rows without reading them.
            int nbcontact = table.GetRowCount();

            if (modifiedSince == DateTime.MinValue)
            {
                log.DebugFormat("[CountContacts] there are [{0}] items of type IPM.Contact% in this folder [{1}]", nbcontact, folder.Name);              
            }
            else
            {
                log.DebugFormat("[CountContacts] there are [{0}] items of type IPM.Contact% in this folder [{1}] modified since [{2}]", 
                    nbcontact, folder.Name, modifiedSince.Value.ToString("g"));
            }
            
            // count contact in subfolders
            Folders subfolders = null;
            try
            {
                subfolders = folder.Folders;
                if (subfolders != null)
                {
                    try
                    {
                        foreach (var candidate in subfolders)
                        {
                            Folder subfolder = null;

                            try
                            {
                                // A candidate that is not a Folder becomes null and is skipped;
                                // each subfolder is released in finally, which also runs on
                                // continue.
                                subfolder = candidate as Folder;
                                if (subfolder != null)
                                {
                                    if (AvoidFolder(subfolder))
                                    {
                                        // avoid recipient cache
                                        log.Debug("[CountContacts] ignoring folder");
                                        continue;
                                    }

                                    nbcontact = nbcontact + CountContacts(subfolder, modifiedSince);
                                }
                            }
                            catch (Exception e)
                            {
                                log.ErrorFormat("[CountContacts] - Exc1 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                            }
                            finally
                            {
                                ComExtensions.ReleaseComObject<Folder>(subfolder);
                            }
                           
                        }
                    }
                    catch (Exception e)
                    {
                        log.ErrorFormat("[CountContacts] - Exc2 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("[CountContacts] - Exc3 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
            }
            finally
            {
                ComExtensions.ReleaseComObject<Folders>(subfolders);
            }
            
            return nbcontact;
        }

        /// <summary>
        /// Need to avoid some folder:
        /// - recipient cache folder -> no data inside
        /// - suggested contact -> risk of duplicated contacts between Suggested and Contacts
        /// </summary>
        /// <returns>
        /// True: do not process this folder
        /// </returns>
        private bool AvoidFolder(MAPIFolder _folder)
        {
            // Starts false: a folder is processed unless one of the checks below positively
            // matches.
            bool noprocess = false;
            string path, ab;

            try
            {
                path = _folder.FolderPath;
                ab = _folder.AddressBookName;

                // Matched on the end of the full folder path, so a Recipient Cache folder is
                // skipped wherever it sits.
                if (path.EndsWith("Recipient Cache"))
                {
                    noprocess = true;
                }
                else
                {
                    MAPIFolder sugattonz = null;

                    try
                    {
                        // avoid suggested contacts
                        sugattonz = Globals.ThisAddIn.Application.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderSuggestedContacts);
                        // Compared by FolderPath. If getting the Suggested Contacts folder throws,
                        // noprocess stays false and the folder is processed.
                        if ((sugattonz != null) && (_folder.FolderPath == sugattonz.FolderPath))
                        {
                            log.DebugFormat("[AvoidFolder] Avoid to synchonize suggested contacts");
                            noprocess = true;
                        }
                    }
                    catch (Exception e)
                    {
                        log.ErrorFormat("[AvoidFolder] - Exc1 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                    }
                    finally
                    {
                        ComExtensions.ReleaseComObject<MAPIFolder>(sugattonz);
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("[AvoidFolder] - Exc2 -  Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
                // When FolderPath or AddressBookName cannot be read, the folder is processed
                // rather than skipped.
                return false;
            }

            if (noprocess)
            {
                log.DebugFormat("[AvoidFolder] Folder not synchronized - path:[{0}] -  name:[{1}]", path, ab);
            }

            return noprocess;
        }

        //
        // OUTLOOK folder events
        //

        private void FolderMonitor_FolderDeleting(object sender, GenericCancelEventArgs<Folder> e)
        {
            // Called through a monitor before a folder goes: every contact in the folder and its
            // subfolders is reported as removed and has its photo file deleted, then the sync date
            // is saved.
            Folder folder = e.Value;
            if (folder != null)
            {
                int nbSynchroContacts = RemoveSynchroAllItemsInFolder(folder);
                log.DebugFormat("[FolderMonitor_FolderDeleting] synchronized [{0}] contacts", nbSynchroContacts);
                // save date of current synchronization
                SetLastSyncDateToRegistry(DateTime.Now);
            }
            else
            {
                log.Warn("[FolderMonitor_FolderDeleting] folder is null");
            }

        }

        /// <summary>
        /// recursive
        /// remove "synchro" for all contacts in this folder or subfolders 
        /// </summary>
        /// <param name="folder"></param>
        /// <returns>nb of items</returns>
        private int RemoveSynchroAllItemsInFolder(Folder folder)
        {
            log.DebugFormat("[RemoveSynchroAllItemsInFolder] - folder [{0}]", folder == null?"<null>":folder.Name);

            // A subfolder that is not a Folder reaches this method as null from the recursion
            // below and adds 0.
            if (folder == null)
            {
                return 0;
            }

            int nbItems = 0;
            Items items = null;
            Folders subfolders = null;
            
            // @MessageClass Like 'IPM.Contact%'
            // @SQL="http://schemas.microsoft.com/mapi/proptag/0x001A001E" LIKE 'IPM.Contact%'
            string filterstr = "@SQL=\"http://schemas.microsoft.com/mapi/proptag/0x001A001E\" LIKE 'IPM.Contact%'";

            try
            {
                // LIKE with a trailing % matches every message class beginning with IPM.Contact,
                // whereas CountContacts and SynchronizeFolder filter on the exact class.
                items = folder.Items.Restrict(filterstr);
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        ContactItem contactItem = null;
                        try
                        {
                            // A matched item that is not a ContactItem throws on this cast; the
                            // exception is logged and the item is not counted.
                            contactItem = (ContactItem)item;
                            
                            // Each call reports this entry id at once through
                            // MessageDeleteContacts, so removals go out one at a time rather than
                            // as a batch.
                            RemoveSynchroContact(contactItem);

                            nbItems = nbItems + 1;
                        }
                        catch (Exception e)
                        {
                            log.ErrorFormat("[RemoveSynchroAllItemsInFolder] - Exc1 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                        }
                        finally
                        {
                            ComExtensions.ReleaseComObject<ContactItem>(contactItem);
                        }
                    }

                    log.DebugFormat("[RemoveSynchroAllItemsInFolder] removed synchro for [{0}] contacts", nbItems);
                }

                subfolders = folder.Folders;
                if (subfolders != null)
                {
                    log.Debug("[RemoveSynchroAllItemsInFolder] removing synchro for subfolders");
                    foreach (var f in subfolders)
                    {
                        Folder sf = null;

                        try
                        {
                            sf = f as Folder;
                            // Recursion adds each subfolder's total; AvoidFolder is not consulted
                            // here, so every subfolder is walked.
                            nbItems = nbItems + RemoveSynchroAllItemsInFolder(sf);
                        }
                        catch (Exception e)
                        {
                            log.ErrorFormat("[RemoveSynchroAllItemsInFolder] - Exc2 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                        }
                        finally
                        {
                            ComExtensions.ReleaseComObject<Folder>(sf);
                        }
                    }
                }

                log.DebugFormat("[RemoveSynchroAllItemsInFolder] removed [{0}] items", nbItems);
            }
            catch(Exception e)
            {
                log.ErrorFormat("[RemoveSynchroAllItemsInFolder] - Exc3 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
            }
            finally
            {
                ComExtensions.ReleaseComObject<Folders>(subfolders);
                ComExtensions.ReleaseComObject<Items>(items);
            }

            return nbItems;
        }

        /// <summary>
        /// A folder created under a monitored folder is synchronized in full with the
        /// DateTime.MinValue cutoff, and through SynchronizeFolder it and its subfolders get their
        /// own monitors.
        /// </summary>
        private void FolderMonitor_FolderAdded(object sender, GenericEventArgs<Folder> e)
        {
            Folder folder = null;
            try
            {
                folder = e.Value;
                if (folder != null)
                {
                    // synchronize all contacts in this folder
                    int nbSynchroContacts = SynchronizeFolder(folder, DateTime.MinValue);
                    log.DebugFormat("[FolderMonitor_FolderAdded] synchronized [{0}] contacts", nbSynchroContacts);
                    // save date of current synchronization
                    SetLastSyncDateToRegistry(DateTime.Now);
                }
                else
                {
                    log.Warn("[FolderMonitor_FolderAdded] folder is null");
                }
            }
            catch(Exception ex)
            {
                log.ErrorFormat("[FolderMonitor_FolderAdded] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                // The folder taken from the event arguments is passed to ReleaseComObject here
                // once synchronization is done.
                ComExtensions.ReleaseComObject<Folder>(folder);
            }
        }

        //
        // OUTLOOK contact events
        //

        private void FolderMonitor_ItemDeleting(object sender, GenericCancelEventArgs<ContactItem> e)
        {
            // Reads the names and entry id from the item carried by the event;
            // RemoveSynchroContact reports the removal immediately and deletes the photo file.
            ContactItem contactOutlook = null;

            try
            {
                contactOutlook = e.Value;
                if (contactOutlook != null)
                {
                    log.DebugFormat("[FolderMonitor_ItemDeleting] deleting contact [{0}] [{1}]", ToolboxUtil.LogFirstAndLastCharacter(contactOutlook.FirstName), ToolboxUtil.LogFirstAndLastCharacter(contactOutlook.LastName));
                    // remove contact into Rainbow server with bulks
                    RemoveSynchroContact(contactOutlook);
                    // save date of current synchronization
                    SetLastSyncDateToRegistry(DateTime.Now);
                }
                else
                {
                    log.Warn("[FolderMonitor_ItemDeleting] contactItem is null");
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[FolderMonitor_ItemDeleting] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                ComExtensions.ReleaseComObject<ContactItem>(contactOutlook);
            }
        }

        /// <summary>
        /// A modified contact is rebuilt from the ContactItem, photo included, and buffered under
        /// its entry id; after the initial pass synchronized is true, so AddSynchroContact sends it
        /// straight away.
        /// </summary>
        private void FolderMonitor_ItemModified(object sender, GenericEventArgs<ContactItem> e)
        {
            ContactItem contactOutlook = null;

            try
            {
                contactOutlook = e.Value;
                if (contactOutlook != null)
                {
                    log.DebugFormat("[FolderMonitor_ItemModified] modified contact [{0}] [{1}]", ToolboxUtil.LogFirstAndLastCharacter(contactOutlook.FirstName), ToolboxUtil.LogFirstAndLastCharacter(contactOutlook.LastName));
                    // save contact into Rainbow server with bulks
                    Contact contact = GetSynchroContact(contactOutlook);
                    AddSynchroContact(contact);
                    log.Debug("modified 1 contact");

                    // save date of current synchronization
                    SetLastSyncDateToRegistry(DateTime.Now);
                }
                else
                {
                    log.Warn("[FolderMonitor_ItemModified] contactItem is null");
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("[FolderMonitor_ItemModified] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                ComExtensions.ReleaseComObject<ContactItem>(contactOutlook);
            }
        }

        /// <summary>
        /// Only the entry id arrives here; RemoveSynchroContact(string) deletes the photo and
        /// reports a one-item list without using the delete buffer.
        /// </summary>
        private void FolderMonitor_ItemDeleted(object sender, GenericEventArgs<string> e)
        {
            log.Debug("[FolderMonitor_ItemDeleted]");
            RemoveSynchroContact(e.Value);
            SetLastSyncDateToRegistry(DateTime.Now);
        }

        /// <summary>
        /// Same path as FolderMonitor_ItemModified: the new contact is built from the item and sent
        /// through AddSynchroContact.
        /// </summary>
        private void FolderMonitor_ItemAdded(object sender, GenericEventArgs<ContactItem> e)
        {
            ContactItem contactOutlook = null;

            try
            {
                contactOutlook = e.Value;
                if (contactOutlook != null)
                {
                    log.DebugFormat("[FolderMonitor_ItemAdded] added contact [{0}] [{1}]", ToolboxUtil.LogFirstAndLastCharacter(contactOutlook.FirstName), ToolboxUtil.LogFirstAndLastCharacter(contactOutlook.LastName));
                    // save contact into Rainbow server with bulks
                    Contact contact = GetSynchroContact(contactOutlook);
                    AddSynchroContact(contact);

                    // save date of current synchronization
                    SetLastSyncDateToRegistry(DateTime.Now);
                }
                else
                {
                    log.Warn("[FolderMonitor_ItemAdded] contactItem is null");
                }
            }
            catch(Exception ex)
            {
                log.ErrorFormat("[FolderMonitor_ItemAdded] - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
            finally
            {
                ComExtensions.ReleaseComObject<ContactItem>(contactOutlook);
            }
        }

        /// <summary>
        /// Returns the object to its state before InitSynchronization: both flags cleared so a new
        /// start is allowed, a pending timer disposed, and buffered adds and deletes discarded
        /// without being sent.
        /// </summary>
        public void StopSynchro()
        {
            log.Debug("[StopSynchro]");

            synchronizationInProgress = false;
            synchronized = false;
            // A synchronization still waiting for its start does not start after the stop.
            timer?.Dispose();
            timer = null;

            if (synchroContactToAdd != null)
            {
                synchroContactToAdd.Clear();
            }

            if (synchroContactToDelete != null)
            {
                synchroContactToDelete.Clear();
            }

            if (folderMonitorList != null)
            {
                try
                {
                    // remove events
                    foreach (OutlookFolderMonitor<ContactItem> folderMonitor in folderMonitorList.ToList())
                    {
                        // Removal with new delegate instances works because delegate equality
                        // compares target and method. If one removal or Dispose throws, the rest
                        // of the loop is abandoned, yet the list is still cleared below.
                        folderMonitor.ItemAdded -= new EventHandler<GenericEventArgs<ContactItem>>(FolderMonitor_ItemAdded);
                        folderMonitor.ItemDeleted -= new EventHandler<GenericEventArgs<string>>(FolderMonitor_ItemDeleted);
                        folderMonitor.ItemModified -= new EventHandler<GenericEventArgs<ContactItem>>(FolderMonitor_ItemModified);
                        folderMonitor.ItemDeleting -= new EventHandler<GenericCancelEventArgs<ContactItem>>(FolderMonitor_ItemDeleting);
                        folderMonitor.FolderAdded -= new EventHandler<GenericEventArgs<Folder>>(FolderMonitor_FolderAdded);
                        folderMonitor.FolderDeleting -= new EventHandler<GenericCancelEventArgs<Folder>>(FolderMonitor_FolderDeleting);
                        folderMonitor.Dispose();
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat("[StopSynchro] - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                }
                folderMonitorList.Clear();
            }
        }

        /// <summary>
        /// Synchronize all contacts in folder and subfolders
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="lastOLSynchro"></param>
        /// <returns>Number of contact synchronized</returns>
        private int SynchronizeFolder(MAPIFolder folder, DateTime lastOLSynchro)
        {
            log.DebugFormat("[SynchronizeFolder] name [{0}], default message class [{1}]", folder.Name, folder.DefaultMessageClass);
            int nbSynchronized = 0;

            // Only logged: the folder is still queried, since the filter below selects contact
            // items whatever the folder's default type.
            if (!folder.DefaultItemType.Equals(OlItemType.olContactItem))
            {
                log.DebugFormat("[SynchronizeFolder] default item type is not ContactItem [{0}]", folder.DefaultItemType.ToString());
            }

            // synchronize all contacts in this folder

            // Prepare and run a query
            string filterstr = "[MessageClass] = 'IPM.Contact' And [LastModificationTime] > '" + lastOLSynchro.ToString("g") + "'";
            // Same filter form as CountContacts. Because "g" drops seconds, a cutoff of 10:15:42
            // renders as 10:15, so contacts modified between 10:15:00 and 10:15:42 also match and
            // are sent again.
            Table table = folder.GetTable(filterstr, OlTableContents.olUserItems);

            bool issue = false;
            try
            {
                // add columns
                // these columns will be add if they don't exist sinon generrate an ArgumentException
                table.Columns.Add("BusinessAddress");
                // Order matters: GetSynchroContact(Row) also reads columns by position (36 and
                // 40), so inserting, removing or reordering these Add calls changes what those
                // positions return.
                table.Columns.Add("BusinessFaxNumber");
                table.Columns.Add("BusinessTelephoneNumber");
                table.Columns.Add("Business2TelephoneNumber");
                table.Columns.Add("HomeAddress");
                table.Columns.Add("HomeFaxNumber");
                table.Columns.Add("HomeTelephoneNumber");
                table.Columns.Add("Home2TelephoneNumber");
                table.Columns.Add("OtherAddress");
                table.Columns.Add("OtherFaxNumber");
                table.Columns.Add("OtherTelephoneNumber");
                table.Columns.Add("http://schemas.microsoft.com/mapi/proptag/0x3001001F");  //DisplayName
                table.Columns.Add("FileAs");
                table.Columns.Add("FullName");
                table.Columns.Add("Email1Address");
                table.Columns.Add("Email2Address");
                table.Columns.Add("Email3Address");
                table.Columns.Add("AssistantTelephoneNumber");
                table.Columns.Add("CallbackTelephoneNumber");
                table.Columns.Add("CarTelephoneNumber");
                table.Columns.Add("ISDNNumber");
                table.Columns.Add("PagerNumber");
                table.Columns.Add("MobileTelephoneNumber");
                table.Columns.Add("PrimaryTelephoneNumber");
                table.Columns.Add("RadioTelephoneNumber");
                table.Columns.Add("TelexNumber");
                table.Columns.Add("TTYTDDTelephoneNumber");
                table.Columns.Add("http://schemas.microsoft.com/mapi/id/{04200600-0000-0000-C000-000000000046}/8015000B"); // CompanyName
                table.Columns.Add("WebPage");
                table.Columns.Add("JobTitle");
                table.Columns.Add("IMAddress");
                table.Columns.Add("http://schemas.microsoft.com/mapi/proptag/0x66700102"); // CompanyMainTelephoneNumber
                table.Columns.Add("CompanyMainTelephoneNumber");
            }
            catch (ArgumentException ae)
            {
                log.WarnFormat("[SynchronizeFolder] could not add column to table: [{0}] [{1}] [{2}] [{3}]", ae.Message, ae.ParamName, ae.Source, ae.StackTrace);
                // A single failed Add skips reading rows of this folder, but the folder is still
                // monitored and its subfolders still synchronized below.
                issue = true;
            }
            

            if (!issue)
            {
                try
                {
                    log.DebugFormat("[SynchronizeFolder] synchronizing folder ([{0}] items modified since [{1}] in table)", table.GetRowCount(), lastOLSynchro.ToString("g"));

                    // Rows are read forward only; an exception on any row ends this folder's loop,
                    // and contacts already buffered stay in the buffer.
                    while (!table.EndOfTable)
                    {
                        Row nextRow = table.GetNextRow();

                        // save contact into Rainbow server with bulks
                        Contact contact = GetSynchroContact(nextRow);
                        AddSynchroContact(contact);

                        // Counts rows handed to AddSynchroContact, including any it rejects for an
                        // empty ContactID.
                        nbSynchronized++;
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat("[SynchronizeFolder] - Exc1 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                }
            }
            
            // Monitoring is attached even when reading rows failed. A MAPIFolder that is not a
            // Folder becomes null here and MonitorFolder only logs a warning.
            MonitorFolder(folder as Folder);

            // synchronize subfolders
            Folders subfolders = null;

            try
            {
                subfolders = folder.Folders;
                if (subfolders != null)
                {
                    log.Debug("[SynchronizeFolder] synchronizing subfolders");
                    try
                    {
                        foreach (var candidate in subfolders)
                        {
                            Folder subfolder = null;

                            try
                            {
                                subfolder = candidate as Folder;
                                if (subfolder != null)
                                {
                                    if (AvoidFolder(subfolder))
                                    {
                                        // avoid recipient cache
                                        log.Debug("[SynchronizeFolder] ignoring Recipient Cache folder");
                                        // continue still runs the finally, so the avoided
                                        // subfolder is released, is not synchronized and gets no
                                        // monitor.
                                        continue;
                                    }

                                    // Passes the same cutoff down, so a full or incremental pass
                                    // applies to the whole tree alike.
                                    nbSynchronized = nbSynchronized + SynchronizeFolder(subfolder, lastOLSynchro);
                                }
                            }
                            catch (Exception e)
                            {
                                log.ErrorFormat("[SynchronizeFolder] - Exc2 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                            }
                            finally
                            {
                                ComExtensions.ReleaseComObject<Folder>(subfolder);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.ErrorFormat("[SynchronizeFolder] - Exc3 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("[SynchronizeFolder] - Exc4 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
            }
            finally
            {
                ComExtensions.ReleaseComObject<Folders>(subfolders);
            }

            return nbSynchronized;
        }

        /// <summary>
        /// Creates one OutlookFolderMonitor for the folder and subscribes all six handlers of this
        /// class, so adds, changes, removals and folder changes all flow back into the
        /// synchronization paths above.
        /// </summary>
        private void MonitorFolder(Folder folder)
        {
            if (folder == null)
            {
                log.Warn("[MonitorFolderfolder] folder is null");
                return;
            }

            log.DebugFormat("[MonitorFolderfolder] folder [{0}]", folder==null?"<null>":folder.Name);

            NameSpace ns = null;

            try
            {
                ns = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                OutlookFolderMonitor<ContactItem> folderMonitor = new OutlookFolderMonitor<ContactItem>(ns, folder);
                folderMonitor.ItemAdded += new EventHandler<GenericEventArgs<ContactItem>>(FolderMonitor_ItemAdded);
                folderMonitor.ItemDeleted += new EventHandler<GenericEventArgs<string>>(FolderMonitor_ItemDeleted);
                folderMonitor.ItemModified += new EventHandler<GenericEventArgs<ContactItem>>(FolderMonitor_ItemModified);
                folderMonitor.ItemDeleting += new EventHandler<GenericCancelEventArgs<ContactItem>>(FolderMonitor_ItemDeleting);
                folderMonitor.FolderAdded += new EventHandler<GenericEventArgs<Folder>>(FolderMonitor_FolderAdded);
                folderMonitor.FolderDeleting += new EventHandler<GenericCancelEventArgs<Folder>>(FolderMonitor_FolderDeleting);
                // Stored in folderMonitorList so StopSynchro can unsubscribe the same handlers and
                // dispose the monitor.
                folderMonitorList.Add(folderMonitor);

                log.DebugFormat("[MonitorFolderfolder] folderMonitorList contains [{0}] folderMonitors", folderMonitorList.Count);
            }
            catch (Exception e)
            {
                log.ErrorFormat("[MonitorFolderfolder] - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
            }
            finally
            {
                ComExtensions.ReleaseComObject<NameSpace>(ns);
            }
        }

        /// <summary>
        /// Add the contact to synchronized
        /// If the bulk is full, send the list to rainbow server
        /// </summary>
        /// <param name="contact">synchro contact - null to force sending</param>
        /// <returns>true if ok to add the contact</returns>
        private bool AddSynchroContact(Contact contact)
        {
            try
            {
                if (contact != null)
                {
                    // add contact to list of contacts to be synchronized
                    log.DebugFormat("[AddSynchroContact] contact [{0}] [{1}]",
                        string.IsNullOrEmpty(contact.LastName) ? "<no last name>" : ToolboxUtil.LogFirstAndLastCharacter(contact.LastName), 
                        string.IsNullOrEmpty(contact.FirstName) ? "<no first name>" : ToolboxUtil.LogFirstAndLastCharacter(contact.FirstName));

                    // A contact without an id is dropped and false is returned; a row whose
                    // mapping failed before its ContactID was set can end up here.
                    if (string.IsNullOrEmpty(contact.ContactID))
                    {
                        return false;
                    }

                    // Keyed by ContactID, so a contact buffered twice before a flush, for example
                    // added and then modified, is sent once with the latest data.
                    if (synchroContactToAdd.ContainsKey(contact.ContactID))
                    {
                        log.DebugFormat("[AddSynchroContact] contact has been already added (contactId [{0}])", contact.ContactID);
                        synchroContactToAdd.Remove(contact.ContactID);
                    }

                    log.DebugFormat("[AddSynchroContact] contact added (contactId [{0}])", contact.ContactID);
                    synchroContactToAdd.Add(contact.ContactID, contact);
                }

                // Also reached with a null contact, which is how NbOfOLContactsInRainbowDBUpdated
                // forces the final flush; an empty buffer means nothing to send.
                if (synchroContactToAdd.Count == 0)
                {
                    log.Debug("[AddSynchroContact] synchroContactToAdd.Count == 0 => returning true");
                    return true;
                }
                else if ((synchroContactToAdd.Count >= maxSynchroContact) || synchronized)
                {
                    // 100 concacts => ~ 8000 caracters => 376 ms
                    // 50 contacts => ~ 4000 caracters => 205ms
                    // 10 contacts => ~ 800 caracters => 120ms
                    // 1 contact => ~ 80 caracters => 90ms
                    string data = "";
                    // Batches go out when 50 are buffered during the initial pass, or at once
                    // after it. Example: 120 contacts in the initial pass leave as 50, 50, and
                    // then the last 20 at the forced flush. data only gathers masked display names
                    // for the log line.
                    foreach (KeyValuePair<string, Contact> pair in synchroContactToAdd)
                    {
                        contact = pair.Value;
                        data = data + "{" + ToolboxUtil.LogFirstAndLastCharacter(contact.DisplayName) + "} ";
                    }
                    try
                    {
                        // send information to the view
                        if (MessageCreateContacts != null)
                        { 
                            // The handler gets a new List built from the values, so clearing the
                            // buffer afterwards does not change what it received.
                            MessageCreateContacts(synchroContactToAdd.Values.ToList());
                        }
                        log.WarnFormat("[AddSynchroContact] - Nb contact added:[{0}] - Details:[{1}]", synchroContactToAdd.Count, data);
                        // Clear runs even without a subscriber, so those contacts are dropped; if
                        // the handler throws, Clear is skipped and the same contacts are sent
                        // again on the next flush.
                        synchroContactToAdd.Clear();
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("[AddSynchroContact] - Exc1 - Exception:\r\n{0}", ToolboxUtil.SerializeException(ex));
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("[AddSynchroContact] - Exc2 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports a single removal directly, without using synchroContactToDelete; a null or empty
        /// id is ignored.
        /// </summary>
        private void RemoveSynchroContact(string entryID)
        {
            if (string.IsNullOrEmpty(entryID))
            {
                return;
            }

            // send information to the view
            DeleteOutlookContactPicture(entryID);

            if (MessageDeleteContacts != null)
            {
                MessageDeleteContacts(new List<string> { entryID });
            }

            log.DebugFormat("[RemoveSynchroContact] - Contact has been deleted - entryID:[{0}]", entryID);
        }

        /// <summary>
        /// Buffers the item's EntryID unless an equal one, compared ignoring case, is already
        /// pending, then deletes the photos and reports and clears the whole buffer. A null item
        /// still flushes ids left by an earlier call whose report threw.
        /// </summary>
        private void RemoveSynchroContact(ContactItem contactItem)
        {
            string data = "";

            try
            {
                if ((contactItem != null) && (!synchroContactToDelete.Contains(contactItem.EntryID, StringComparer.CurrentCultureIgnoreCase)))
                {
                    // add contact to list of contacts to be synchronized
                    synchroContactToDelete.Add(contactItem.EntryID);
                }

                if (synchroContactToDelete.Count > 0)
                {
                    foreach (string entryID in synchroContactToDelete)
                    {
                        data = data + "{" + entryID + "} ";
                        DeleteOutlookContactPicture(entryID);
                    }

                    // send information to the view
                    if (MessageDeleteContacts != null)
                    {
                        // The handler receives the buffer itself, which Clear empties as soon as
                        // it returns, so anything the handler keeps must be copied. If it throws,
                        // Clear is skipped and the ids are reported again on the next call.
                        MessageDeleteContacts(synchroContactToDelete);
                    }

                    log.DebugFormat("[RemoveSynchroContact] - Contact(s) have been deleted - nb:[{0}] - List=[{1}]", synchroContactToDelete.Count, data);

                    synchroContactToDelete.Clear();
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("[AddSynchroContact] - Exc2 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
            }
        }
        
        /// <summary>
        /// Builds a Contact from a live ContactItem for the monitor events. It has no try/catch, so
        /// exceptions reach the calling handler, which logs them; e-mail addresses all pass through
        /// GetSMTPEmailAddress and the photo through SaveOutlookContactPicture.
        /// </summary>
        private Contact GetSynchroContact(ContactItem contactOutlook)
        {
            log.DebugFormat("[GetSynchroContact] entryID:[{0}]", contactOutlook.EntryID);

            Contact contactRainbow = new Contact();
            contactRainbow.ContactID = contactOutlook.EntryID;
            contactRainbow.ContactMode = ContactMode.PERSONAL;
            contactRainbow.DisplayName = ToolboxOutlook.GetDisplayName(contactOutlook);
            // Fallback example: first name A, no middle name, last name C gives "A C"; with middle
            // name B it gives "A B C". With all three empty the result is a single space.
            if (string.IsNullOrEmpty(contactRainbow.DisplayName))
            {
                // resolve the contact name manually, because GetDisplayName does not manage all the diplayformat cases
                contactRainbow.DisplayName = contactOutlook.FirstName + (string.IsNullOrEmpty(contactOutlook.MiddleName)? "" : (" " + contactOutlook.MiddleName)) + " " + contactOutlook.LastName;
            }
            contactRainbow.FirstName = contactOutlook.FirstName;
            contactRainbow.LastName = contactOutlook.LastName;
            contactRainbow.FullName = contactOutlook.FullName;
            contactRainbow.FileAs = contactOutlook.FileAs;
            contactRainbow.EmailAddress = ToolboxOutlook.GetSMTPEmailAddress(contactOutlook.Email1Address);
            contactRainbow.EmailAddress2 = ToolboxOutlook.GetSMTPEmailAddress(contactOutlook.Email2Address);
            contactRainbow.EmailAddress3 = ToolboxOutlook.GetSMTPEmailAddress(contactOutlook.Email3Address);
            // Deletes any earlier photo file first, then yields a file URI string or an empty
            // string.
            contactRainbow.Photo = SaveOutlookContactPicture(contactOutlook);

            contactRainbow.AssistantPhone = contactOutlook.AssistantTelephoneNumber;
            contactRainbow.BusinessPhone = contactOutlook.BusinessTelephoneNumber;
            contactRainbow.BusinessPhone2 = contactOutlook.Business2TelephoneNumber;
            contactRainbow.BusinessFax = contactOutlook.BusinessFaxNumber;
            contactRainbow.CallbackPhone = contactOutlook.CallbackTelephoneNumber;
            contactRainbow.CarPhone = contactOutlook.CarTelephoneNumber;
            contactRainbow.CompanyPhone = contactOutlook.CompanyMainTelephoneNumber;
            contactRainbow.HomePhone = contactOutlook.HomeTelephoneNumber;
            contactRainbow.HomePhone2 = contactOutlook.Home2TelephoneNumber;
            contactRainbow.HomeFax = contactOutlook.HomeFaxNumber;
            contactRainbow.IsdnPhone = contactOutlook.ISDNNumber;
            contactRainbow.MobilePhone = contactOutlook.MobileTelephoneNumber;
            contactRainbow.OtherPhone = contactOutlook.OtherTelephoneNumber;
            contactRainbow.OtherFax = contactOutlook.OtherFaxNumber;
            contactRainbow.PagerPhone = contactOutlook.PagerNumber;
            contactRainbow.PrimaryPhone = contactOutlook.PrimaryTelephoneNumber;
            contactRainbow.RadioPhone = contactOutlook.RadioTelephoneNumber;
            contactRainbow.TelexPhone = contactOutlook.TelexNumber;
            contactRainbow.TtyPhone = contactOutlook.TTYTDDTelephoneNumber;

            contactRainbow.JobTitle = contactOutlook.JobTitle;
            contactRainbow.CompanyName = contactOutlook.CompanyName;

            contactRainbow.BusinessAddress = contactOutlook.BusinessAddress;
            contactRainbow.HomeAddress = contactOutlook.HomeAddress;
            contactRainbow.OtherAddress = contactOutlook.OtherAddress;

            contactRainbow.ImAddress = contactOutlook.IMAddress;
            contactRainbow.WebAddress = contactOutlook.WebPage;

            return contactRainbow;
        }

        /// <summary>
        /// get all items from the row
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        private Contact GetSynchroContact(Row row)
        {
            // All assignments sit in one try, so the first failing read leaves the remaining
            // fields unset and the partly filled contact is still returned.
            Contact contactRainbow = new Contact();

            try
            {
                contactRainbow.BusinessAddress = row["BusinessAddress"];
                contactRainbow.BusinessFax = row["BusinessFaxNumber"];
                contactRainbow.CompanyName = row["CompanyName"];
                contactRainbow.BusinessPhone = row["BusinessTelephoneNumber"];
                contactRainbow.BusinessPhone2 = row["Business2TelephoneNumber"];
                contactRainbow.HomeAddress = row["HomeAddress"];
                contactRainbow.HomeFax = row["HomeFaxNumber"];
                contactRainbow.HomePhone = row["HomeTelephoneNumber"];
                contactRainbow.HomePhone2 = row["Home2TelephoneNumber"];
                contactRainbow.OtherAddress = row["OtherAddress"];
                contactRainbow.OtherFax = row["OtherFaxNumber"];
                contactRainbow.OtherPhone = row["OtherTelephoneNumber"];
                // FirstName, LastName and EntryID are not among the columns added in
                // SynchronizeFolder; they are read as the table provides them.
                contactRainbow.FirstName = row["FirstName"];
                contactRainbow.LastName = row["LastName"];
                contactRainbow.DisplayName = row["http://schemas.microsoft.com/mapi/proptag/0x3001001F"];
                contactRainbow.FileAs = row["FileAs"];
                contactRainbow.FullName = row["FullName"];
                // An Email1Address containing "@" is taken as is; an empty one or one without "@"
                // is resolved from the row's EntryID instead. Email2 and Email3 always go through
                // GetSMTPEmailAddress.
                if (!string.IsNullOrEmpty((string)row["Email1Address"]))
                {
                    if (((string)row["Email1Address"]).Contains("@"))
                    {
                        contactRainbow.EmailAddress = (string)row["Email1Address"];
                    }
                    else
                    {
                        contactRainbow.EmailAddress = ToolboxOutlook.GetSMTPEmailAddressFromEntryID(row["EntryID"]);
                    }
                    
                }
                else
                {
                    contactRainbow.EmailAddress = ToolboxOutlook.GetSMTPEmailAddressFromEntryID(row["EntryID"]);
                }
                contactRainbow.EmailAddress2 = ToolboxOutlook.GetSMTPEmailAddress((string)row["Email2Address"]);
                contactRainbow.EmailAddress3 = ToolboxOutlook.GetSMTPEmailAddress((string)row["Email3Address"]);
                contactRainbow.AssistantPhone = row["AssistantTelephoneNumber"];
                contactRainbow.CallbackPhone = row["CallbackTelephoneNumber"];
                contactRainbow.CarPhone = row["CarTelephoneNumber"];
                contactRainbow.IsdnPhone = row["ISDNNumber"];
                contactRainbow.PagerPhone = row["PagerNumber"];
                contactRainbow.MobilePhone = row["MobileTelephoneNumber"];
                contactRainbow.PrimaryPhone = row["PrimaryTelephoneNumber"];
                contactRainbow.RadioPhone = row["RadioTelephoneNumber"];
                contactRainbow.TelexPhone = row["TelexNumber"];
                contactRainbow.TtyPhone = row["TTYTDDTelephoneNumber"];
                contactRainbow.CompanyPhone = row["CompanyMainTelephoneNumber"];

                // Reads a column by position, whose meaning depends on the column order built in
                // SynchronizeFolder. A null value counts as false; only a true value loads the
                // photo, which costs a separate item lookup by EntryID.
                if (row[36] ?? false)
                {
                    contactRainbow.Photo = SaveOutlookContactPicture2(row["EntryID"]);
                }

                contactRainbow.WebAddress = row["WebPage"];
                contactRainbow.JobTitle = row["JobTitle"];
                contactRainbow.ImAddress = row["IMAddress"];
                contactRainbow.ImAddress = row["IMAddress"];
                // Another positional read, converted with BinaryToString; if it yields null or
                // empty the EntryID column is used. ContactID is assigned last, so an earlier
                // failure leaves the contact without the row's id, and AddSynchroContact rejects a
                // null or empty ContactID.
                string contactID = row.BinaryToString(40);
                contactRainbow.ContactID = string.IsNullOrEmpty(contactID) ? row["EntryID"] : contactID;
                

            }
            catch (Exception e)
            {
                log.ErrorFormat("[GetSynchroContact] - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
            }

            return contactRainbow;
        }

        /// <summary>
        /// store image file into outlook directory and return the uri
        /// </summary>
        /// <param name="EntryID">entry id of outlook contact</param>
        /// <returns>uri of the saved picture, empty string if none</returns>
        private string SaveOutlookContactPicture2(string EntryID)
        {
            log.Debug("[SaveOutlookContactPicture2]");

            // The old file is removed first, so a contact whose photo is gone leaves no stale
            // avatar; when no new photo is written the method returns an empty string.
            DeleteOutlookContactPicture(EntryID);

            Uri uri = null;

            ContactItem user = null;
            NameSpace ns = Globals.ThisAddIn.Application.GetNamespace("MAPI");
            try
            {
                // The item is reopened by EntryID to reach its attachments, which the table row
                // does not carry.
                object item = ns.GetItemFromID(EntryID);

                if (item is ContactItem)
                {
                    user = item as ContactItem;

                    if (user != null)
                    {
                        Attachments attachments = null;
                        try
                        {
                            attachments = user.Attachments;

                            foreach (var a in attachments)
                            {
                                Attachment attachment = null;
                                try
                                {
                                    attachment = a as Attachment;

                                    // Names are upper-cased with the invariant culture so the
                                    // match ignores case; the first attachment whose name contains
                                    // either marker is saved and the loop stops.
                                    if (attachment.DisplayName.ToUpper(CultureInfo.InvariantCulture).Contains("CONTACTPICTURE") ||
                                        attachment.DisplayName.ToUpper(CultureInfo.InvariantCulture).Contains("CONTACTPHOTO"))
                                    {
                                        log.DebugFormat("[SaveOutlookContactPicture2] User photo [{0}] has a picture - displayName=[{1}]", ToolboxUtil.LogFirstAndLastCharacter(user.LastNameAndFirstName), ToolboxUtil.LogFirstAndLastCharacter(attachment.DisplayName));

                                        string outlookPhotoFile = null;

                                        try
                                        {
                                            uri = GetOutlookContactPicturePath(EntryID);
                                            outlookPhotoFile = uri.LocalPath;
                                            log.DebugFormat("[SaveOutlookContactPicture2] photo filefullname:[{0}]", outlookPhotoFile);

                                            // The image bytes come from a MAPI property read
                                            // through PropertyAccessor and are written over any
                                            // existing file at the path from
                                            // GetOutlookContactPicturePath.
                                            byte[] image = (byte[])attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x37010102");

                                            FileStream fs = new FileStream(outlookPhotoFile, FileMode.Create, FileAccess.Write);
                                            fs.Write(image, 0, image.Length);
                                            fs.Close();
                                            fs.Dispose();
                                        }
                                        catch (Exception e)
                                        {
                                            log.WarnFormat("[SaveOutlookContactPicture2] Global exception to save bytes in image - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                                            // A failed read or write clears uri, so the caller
                                            // gets an empty string instead of a path to a file
                                            // that may not hold the photo.
                                            uri = null;
                                        }

                                        ComExtensions.ReleaseComObject<Attachment>(attachment);
                                        break;
                                    }
                                    else
                                    {
                                        log.WarnFormat("[SaveOutlookContactPicture2] User [{0}] - this attachment is not a photo [{1}]... trying next one", user.LastNameAndFirstName, attachment.DisplayName);
                                        ComExtensions.ReleaseComObject<Attachment>(attachment);
                                        continue;
                                    }
                                }
                                catch(Exception e)
                                {
                                    log.WarnFormat("[SaveOutlookContactPicture2] - Exc1 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                                }
                                finally
                                {
                                    ComExtensions.ReleaseComObject<Attachment>(attachment);
                                }
                            }
                        }
                        catch(Exception e)
                        {
                            log.WarnFormat("[SaveOutlookContactPicture2] - Exc2 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                        }
                        finally
                        {
                            ComExtensions.ReleaseComObject<Attachments>(attachments);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.WarnFormat("[SaveOutlookContactPicture2] - Exc3 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
            } 
            finally
            {
                ComExtensions.ReleaseComObject<ContactItem>(user);
            }

            if (uri != null)
            {
                // AbsoluteUri turns the local file path into a file: URI string.
                return uri.AbsoluteUri;
            }

            log.Warn("[SaveOutlookContactPicture2] uri is null");
            return "";
        }

        /// <summary>
        /// If contact has a picture, save it in Outlook Avatar Folder and return the uri
        /// Else return empty string
        /// </summary>
        /// <param name="contactOutlook">Outlook Contact</param>
        /// <returns>uri</returns>
        private string SaveOutlookContactPicture(ContactItem contactOutlook)
        {
            // Same steps as SaveOutlookContactPicture2 but on the ContactItem already at hand, and
            // attachments are searched only when HasPicture is true.
            DeleteOutlookContactPicture(contactOutlook.EntryID);
            Uri uri = null;
            Attachments attachments = null;

            try // try for entire process
            {
                attachments = contactOutlook.Attachments;
                if (contactOutlook.HasPicture)
                {
                    // search contact image file into attachments
                    if (attachments != null)
                    {
                        foreach (var candidate in attachments)
                        {
                            Attachment attachment = null;
                            try // try for each attachment
                            {
                                attachment = candidate as Attachment;

                                if (attachment.DisplayName.ToUpper(CultureInfo.InvariantCulture).Contains("CONTACTPICTURE") ||
                                    attachment.DisplayName.ToUpper(CultureInfo.InvariantCulture).Contains("CONTACTPHOTO"))
                                {
                                    log.DebugFormat("[SaveOutlookContactPicture] User photo [{0}] has a picture - displayName=[{1}]", ToolboxUtil.LogFirstAndLastCharacter(contactOutlook.LastNameAndFirstName), ToolboxUtil.LogFirstAndLastCharacter(attachment.DisplayName));

                                    string outlookPhotoFile = null;

                                    try
                                    {
                                        uri = GetOutlookContactPicturePath(contactOutlook.EntryID);
                                        outlookPhotoFile = uri.LocalPath;
                                        log.DebugFormat("[SaveOutlookContactPicture] photo filefullname:[{0}]", outlookPhotoFile);

                                        byte[] image = (byte[])attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x37010102");

                                        FileStream fs = new FileStream(outlookPhotoFile, FileMode.Create, FileAccess.Write);
                                        fs.Write(image, 0, image.Length);
                                        fs.Close();
                                        fs.Dispose();
                                    }
                                    catch (Exception e)
                                    {
                                        log.WarnFormat("[SaveOutlookContactPicture] Global exception to save bytes in image - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                                        uri = null;
                                    }

                                    ComExtensions.ReleaseComObject<Attachment>(attachment);
                                    break;
                                }
                                else
                                {
                                    log.WarnFormat("[SaveOutlookContactPicture] User [{0}] - this attachment is not a photo [{1}]... trying next one", ToolboxUtil.LogFirstAndLastCharacter(contactOutlook.LastNameAndFirstName), attachment.DisplayName);
                                    ComExtensions.ReleaseComObject<Attachment>(attachment);
                                    continue;
                                }
                            }
                            catch (Exception e)
                            {
                                log.WarnFormat("[SaveOutlookContactPicture] - Exc1 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
                            }
                            finally
                            {
                                ComExtensions.ReleaseComObject<Attachment>(attachment);
                            }
                        }
                    }
                    else
                    {
                        log.DebugFormat("[SaveOutlookContactPicture] User [{0}] -There is no attachment ... So no photo to save !", contactOutlook.LastNameAndFirstName);
                    }
                }
                else
                {
                    log.DebugFormat("[SaveOutlookContactPicture] User [{0}]- There is no picture for this contact", contactOutlook.LastNameAndFirstName);
                }
            }
            catch (Exception e)
            {
                log.WarnFormat("[SaveOutlookContactPicture] - Exc2 - Exception:\r\n{0}", ToolboxUtil.SerializeException(e));
            }
            finally
            {
                ComExtensions.ReleaseComObject<Attachments>(attachments);
            }

            if (uri != null)
            {
                return uri.AbsoluteUri;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Delete avatar of outlook contact
        /// Not thread safe method
        /// </summary>
        /// <param name="entryID">entry id of outlook contact</param>
        public void DeleteOutlookContactPicture(string entryID)
        {
            // delete already saved photo
            Uri uri = GetOutlookContactPicturePath(entryID);
            // Called before each photo save and on each removal; a false result from
            // ToolboxUtil.DeleteFile is only logged.
            if (!ToolboxUtil.DeleteFile(uri.LocalPath))
            {
                log.WarnFormat("DeleteOutlookContactPicture[] Impossible to remove photo: [{0}]", uri.LocalPath);
            }
        }

        public Uri GetOutlookContactPicturePath(string entryID)
        {
            // Builds the avatar path as outlookPhotoFolder + entryID + ".jpg". It relies on
            // InitSynchronization having set outlookPhotoFolder: while that is still null the
            // string is relative and the Uri constructor throws UriFormatException.
            return new Uri(outlookPhotoFolder + entryID + ".jpg");
        }
    }
}
