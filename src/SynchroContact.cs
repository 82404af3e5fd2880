/*
 * Mirrors the contacts in Outlook's default Contacts folder tree to subscribers through the
 * MessageCreateContacts and MessageDeleteContacts events. InitSynchronization must run first. It
 * sets the shared static photo folder and folder name, then StartSynchronize walks the tree
 * recursively with LoopOnContactsFolder. Each contact is turned into a Contact, its picture is
 * saved as a file named after its EntryID, and it is queued in synchroContactToAdd. During the
 * first walk the queue is sent in batches, and once synchronized is set, later changes, new
 * folders and deletions are sent at once. Deletions flow through contactItem_BeforeDelete into
 * RemoveSynchroContact, which deletes the photo file and raises the delete event, while
 * StopSynchronization drops all lists and flags so InitSynchronization can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using log4net;


namespace OutlookAddIn2010
{
    public partial class SynchroContact
    {
        /// <summary>
        /// Appended to the application data path to form the photo folder; the trailing backslash
        /// matters because the file name is concatenated directly after it.
        /// </summary>
        private const string OUTLOOK_AVATAR_FOLDER = "\\AvatarOutlook\\";
        /// <summary>
        /// Batch size while the first walk runs: queued contacts are sent once this many are
        /// waiting, e.g. 120 contacts go out as 50, 50, then the last 20 when StartSynchronize
        /// flushes.
        /// </summary>
        private const int maxSynchroContact = 50;

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static, so every SynchroContact instance shares the photo folder;
        /// getOutlookContactPicturePath needs it set by InitSynchronization before any picture is
        /// saved or deleted.
        /// </summary>
        private static string outlookPhotoFolder = null; // This static members only change ONCE when Outlook start or when plugin is (re)start
        /// <summary>
        /// Stored lowercased and compared with each contact's lowercased folder name in
        /// GetSynchroContact; empty means no contact is marked BUSINESS.
        /// </summary>
        private static string synchroFolderName = "";

        /// <summary>
        /// Keyed by EntryID; holding the ContactItem references keeps their BeforeDelete
        /// subscriptions alive for the session.
        /// </summary>
        private Dictionary<string, ContactItem> contactsList;
        /// <summary>
        /// Keeps each folder's Items wrapper referenced so its ItemChange handler keeps firing.
        /// </summary>
        private List<Items> itemsList;
        /// <summary>
        /// One SynchroFolder per walked folder, kept for its add and delete events; entries leave
        /// only through synchroFolder_FolderHasBeenDeleted.
        /// </summary>
        private List<SynchroFolder> foldersList;

        /// <summary>
        /// Pending contacts keyed by ContactID, which is the EntryID.
        /// </summary>
        private Dictionary<string, Contact> synchroContactToAdd;
        /// <summary>
        /// Pending EntryIDs to report as deleted, kept free of case-insensitive duplicates.
        /// </summary>
        private List<string> synchroContactToDelete;

        private bool LOOP_ON_ALL_CONTACTS_FOLDER = true;

        /// <summary>
        /// Set once the first walk finishes; from then on AddSynchroContact sends each contact
        /// immediately instead of waiting for a full batch.
        /// </summary>
        public bool synchronized;
        /// <summary>
        /// Set by InitSynchronization and left true after a successful run; only a failed photo
        /// folder creation or StopSynchronization resets it.
        /// </summary>
        public bool synchronizationInProgres;

        public SynchroContact()
        {
            log.DebugFormat("SynchroContact - Constructor");
        }

        public event delegate_CreateContacts MessageCreateContacts;
        public event delegate_DeleteContacts MessageDeleteContacts;

        /// <summary>
        /// Resets both flags, which lets InitSynchronization pass its guard again, and empties
        /// every tracking collection; adds and deletes still queued are discarded unsent.
        /// </summary>
        public void StopSynchronization()
        {
            synchronized = false;
            synchronizationInProgres = false;
            if (contactsList != null)
            {
                contactsList.Clear();
                contactsList = null;
            }
            if (itemsList != null)
            {
                itemsList.Clear();
                itemsList = null;
            }
            if (foldersList != null)
            {
                foldersList.Clear();
                foldersList = null;
            }
            if (synchroContactToAdd != null)
            {
                synchroContactToAdd.Clear();
                synchroContactToAdd = null;
            }
            if (synchroContactToDelete != null)
            {
                synchroContactToDelete.Clear();
                synchroContactToDelete = null;
            }
        }

        /// <summary>
        /// A call while a synchronization is running or done only logs a warning. With a folder
        /// name, that subfolder of the default Contacts folder is created if possible and its
        /// contacts are labelled BUSINESS; with null or empty, all contacts are PERSONAL.
        /// </summary>
        public void InitSynchronization(string synchroFldName = "")
        {
            if (synchronizationInProgres || synchronized)
            {
                if (synchronized)
                {
                    log.WarnFormat("InitSynchronization - Synchro is already done");
                }
                else
                {
                    log.WarnFormat("InitSynchronization - Synchro is already in progress");
                }
                return;
            }

            log.DebugFormat("InitSynchronization - START - synchroFolderName:[{0}]", synchroFldName);

            synchronizationInProgres = true;

            if (String.IsNullOrEmpty(synchroFldName))
            {
                synchroFolderName = "";
            }
            else
            {
                // Creation comes first so the named folder exists when the walk reaches it.
                CreateSynchroFolderName(synchroFldName);
                // Lowercased once here because GetSynchroContact compares against a lowercased
                // folder name.
                synchroFolderName = synchroFldName.ToLower();
            }

            //
            // Create AvatarOutlook subfolder in application data folder
            //
            outlookPhotoFolder = ToolboxUtil.GetApplicationDataPath() + OUTLOOK_AVATAR_FOLDER;
            if (!ToolboxUtil.CreateFolder(outlookPhotoFolder))
            {
                log.ErrorFormat("InitSynchronization - Impossible to create / use this folder [{0}] - Synchronization of contacts is not possible !", outlookPhotoFolder);
                // Cleared so a later call is not rejected by the guard above; synchronized stays
                // false.
                synchronizationInProgres = false;
                return;
            }

            log.Debug("InitSynchronization - Start contact synchronization");
            // Runs synchronously, so the whole walk and the first create events happen before this
            // method returns.
            StartSynchronize();
            log.Debug("InitSynchronization - End contact synchronization");
            log.Debug("InitSynchronization - END");
        }

        /// <summary>
        /// CreateSynchroFolderName - in case the folder doesn't exit
        /// New one is synchronized
        /// </summary>
        /// <param name="fldName"></param>
        private void CreateSynchroFolderName(string fldName)
        {
            // Any failure of Folders.Add, for instance when the folder cannot be created, is
            // swallowed and the walk proceeds with whatever folders exist.
            try
            {
                // Adds the folder directly under the default Contacts folder with the contacts
                // item type, so LoopOnContactsFolder's recursion reaches it.
                Globals.ThisAddIn.Application.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderContacts).Folders.Add(fldName, OlDefaultFolders.olFolderContacts);
            }
            catch
            {
            }
        }

        /// <summary>
        /// StartSynchronize
        /// </summary>
        private void StartSynchronize()
        {
            // Reset the collection
            contactsList = new Dictionary<string, ContactItem>();
            itemsList = new List<Items>();
            foldersList = new List<SynchroFolder>();

            synchroContactToAdd = new Dictionary<string, Contact>();
            synchroContactToDelete = new List<string>();

            // First initialisation of contactsList
            //
            MAPIFolder _mapiFolder = Globals.ThisAddIn.Application.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderContacts);
            // While synchronized is still false, AddSynchroContact sends only when the queue
            // reaches maxSynchroContact, so a remainder may be left queued after this walk.
            LoopOnContactsFolder(_mapiFolder);
            Marshal.ReleaseComObject(_mapiFolder);

            // Must be set before the following null call to AddSynchroContact, which sends a
            // partial batch only when the queue is full or synchronized is true; that call sends
            // the contacts left over from the walk.
            synchronized = true;

            // Second step is when outlook is starting we need to send contactAdded message for the default Outlook folder
            AddSynchroContact(null);
        }

        /// <summary>
        /// Decide if the folder shoud be synchronized
        /// </summary>
        /// <param name="_folder"></param>
        /// <returns></returns>
        private bool AvoidFolder(MAPIFolder _folder)
        {
            // Returns true for folders to skip: those whose path ends with "Recipient Cache" and
            // the default suggested contacts folder, matched by FolderPath.
            bool _result = false;
            string _folderPath, _folderAdbookname;

            try
            {
                // Read inside the try so a failing property access lands in the catch, which
                // returns false and lets the folder be synchronized.
                _folderPath = _folder.FolderPath;
                _folderAdbookname = _folder.AddressBookName;

                if (_folderPath.EndsWith("Recipient Cache"))
                {
                    _result = true;
                }

                //
                // Avoid the suggested contact folder
                //
                if (!_result)
                {
                    // Fetched only when the path test has not already decided, and released right
                    // after the comparison.
                    MAPIFolder _suggestedFolder = Globals.ThisAddIn.Application.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderSuggestedContacts);
                    if (_suggestedFolder != null)
                    {
                        if (_folder.FolderPath == _suggestedFolder.FolderPath)
                        {
                            log.DebugFormat("Avoid to synchonize suggested contacts");
                            _result = true;
                        }
                        Marshal.ReleaseComObject(_suggestedFolder);
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("AvoidFolder - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
                return false;
            }

            if (_result)
            {
                log.DebugFormat("Folder not synchronized - path:[{0}] -  name:[{1}]", _folderPath, _folderAdbookname);
            }

            return _result;
        }

        /// <summary>
        /// Walks a contacts folder and its sub-folders (but the avoided ones): each contact is sent
        /// and watched for deletion, each folder's items for changes and each folder for new
        /// sub-folders and deletion.
        /// </summary>
        private void LoopOnContactsFolder(MAPIFolder folder)
        {
            // An avoided folder is skipped with all its subfolders, since the recursion below is
            // never reached.
            if (AvoidFolder(folder))
            {
                return;
            }

            // Items that are not ContactItem, such as distribution lists, fail the as-cast and are
            // skipped.
            foreach (object item in folder.Items)
            {
                ContactItem contactItem = item as ContactItem;
                // Only contacts that AddSynchroContact accepted, meaning a non-empty EntryID and
                // no exception, are tracked and watched for deletion.
                if (contactItem != null && AddSynchroContact(contactItem))
                {
                    // Indexer assignment, so meeting an EntryID twice replaces the entry instead
                    // of throwing.
                    contactsList[contactItem.EntryID] = contactItem;
                    contactItem.BeforeDelete += contactItem_BeforeDelete;
                }
            }

            // This Items reference is stored in itemsList so its ItemChange subscription is not
            // lost with the wrapper.
            Items items = folder.Items;
            items.ItemChange += lItems_ItemChange;
            itemsList.Add(items);

            // The cast assumes the MAPIFolder is an Outlook Folder; the wrapper raises the add and
            // delete events handled below.
            SynchroFolder synchroFolder = new SynchroFolder((Folder)folder);
            synchroFolder.FolderHasBeenAdded += synchroFolder_FolderHasBeenAdded;
            synchroFolder.FolderHasBeenDeleted += synchroFolder_FolderHasBeenDeleted;
            synchroFolder.ContactHasBeenDeleted += synchroFolder_ContactHasBeenDeleted;
            foldersList.Add(synchroFolder);

            // Depth-first: a folder's contacts are queued before any of its subfolders' contacts.
            foreach (MAPIFolder subFolder in folder.Folders)
            {
                LoopOnContactsFolder(subFolder);
            }
        }

        private void contactItem_BeforeDelete(object Item, ref bool Cancel)
        {
            // Also called by synchroFolder_ContactHasBeenDeleted; this handler never sets Cancel,
            // so it does not block the deletion.
            ContactItem contactItem = Item as ContactItem;
            if (contactItem != null)
            {
                // The handler is detached, the item dropped from contactsList and its EntryID
                // passed on; RemoveSynchroContact sends the deletion immediately.
                contactItem.BeforeDelete -= contactItem_BeforeDelete;
                contactsList.Remove(contactItem.EntryID);
                RemoveSynchroContact(contactItem);
            }
        }

        /// <summary>
        /// Event to synchronized new folders added after the first startup of Outlook
        /// </summary>
        /// <param name="folder"></param>
        private void synchroFolder_FolderHasBeenAdded(MAPIFolder folder, EventArgs e)
        {
            // The new folder is walked like the startup ones; since synchronized is already true,
            // each of its contacts is sent as its own one-item batch.
            LoopOnContactsFolder(folder);
        }

        /// <summary>
        /// To remove folder from the collection if there are deleted
        /// </summary>
        /// <param name="synchroFolder"></param>
        private void synchroFolder_FolderHasBeenDeleted(SynchroFolder synchroFolder, EventArgs e)
        {
            // Runs after SynchroFolder has already raised ContactHasBeenDeleted for every contact
            // in the deleted folder tree, so only this bookkeeping is left.
            synchroFolder.ContactHasBeenDeleted -= new SynchroFolder.ContactDeleted(synchroFolder_ContactHasBeenDeleted);
            synchroFolder.FolderHasBeenDeleted -= new SynchroFolder.FolderDeleted(synchroFolder_FolderHasBeenDeleted);
            foldersList.Remove(synchroFolder);
            log.DebugFormat("foldersList.Count=[{0}]", foldersList.Count);
        }

        /// <summary>
        /// synchroFolder_ContactHasBeenDeleted
        /// </summary>
        /// <param name="contact"></param>
        /// <param name="e"></param>
        private void synchroFolder_ContactHasBeenDeleted(ContactItem contact, EventArgs e)
        {
            bool _cancel = false;
            // Reuses the BeforeDelete path with a local Cancel flag that nothing reads, so
            // contacts of a deleted folder are untracked and reported like a single deleted
            // contact.
            contactItem_BeforeDelete(contact, ref _cancel);
        }

        /// <summary>
        /// AddSynchroContact
        /// Save the contact with the new outlook entryID
        /// </summary>
        /// <param name="contactItem"></param>
        /// <returns></returns>
        private bool AddSynchroContact(ContactItem contactItem)
        {
            // A null contactItem only flushes the queue, as StartSynchronize does after the walk.
            // Returns false only when the contact has no EntryID or building it throws; a failed
            // send still returns true.
            try
            {
                Contact interDaoContact = null;

                if (contactItem != null)
                {
                    interDaoContact = GetSynchroContact(contactItem);
                    // A contact without an EntryID is neither queued nor, back in
                    // LoopOnContactsFolder, tracked.
                    if (String.IsNullOrEmpty(interDaoContact.ContactID))
                    {
                        // contact is invalid
                        return false;
                    }

                    // Remove then Add replaces an older snapshot of the same contact, so a contact
                    // changed twice before a flush is sent once with its latest data.
                    if (synchroContactToAdd.ContainsKey(interDaoContact.ContactID))
                    {
                        synchroContactToAdd.Remove(interDaoContact.ContactID);
                    }
                    synchroContactToAdd.Add(interDaoContact.ContactID, interDaoContact);
                }

                // An empty queue counts as success, so a flush with nothing pending does nothing.
                if (synchroContactToAdd.Count == 0)
                {
                    return true;
                }

                // Before the first walk ends, contacts wait until maxSynchroContact are queued,
                // e.g. the 50th contact triggers the send; afterwards any non-empty queue is sent
                // at once.
                if ((synchroContactToAdd.Count >= maxSynchroContact) || (synchronized == true))
                {
                    // Log text keeps only the first and last characters of each display name.
                    string contactsDetail = "";
                    foreach (var item in synchroContactToAdd)
                    {
                        interDaoContact = item.Value;
                        contactsDetail += "{" + ToolboxUtil.LogFirstAndLastCharacter(interDaoContact.DisplayName) + "} ";
                    }

                    try
                    {
                        if (MessageCreateContacts != null)
                        {
                            // ToList copies the queue into a new list, so clearing the queue
                            // afterwards does not change what handlers received.
                            MessageCreateContacts(synchroContactToAdd.Values.ToList<Contact>());
                        }

                        // The queue is cleared only after a successful send; if a handler throws,
                        // the catch below leaves the contacts queued and they go out with the next
                        // call.
                        log.WarnFormat("AddSynchroContact - Nb contact added:[{0}] - Details:[{1}]", synchroContactToAdd.Count, contactsDetail);

                        // clean synchroContact collection
                        synchroContactToAdd.Clear();
                    }
                    catch (System.Exception ex)
                    {
                        log.WarnFormat("Impossible to synchronize contact(s) - [{0}]", ToolboxUtil.SerializeException(ex));
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.WarnFormat("Global exception in AddSynchroContact - Exception:[{0}]", ToolboxUtil.SerializeException(ex));
                return false;
            }
            return true;
        }

        /// <summary>
        /// RemoveSynchroContact
        /// </summary>
        /// <param name="contactID"></param>
        private void RemoveSynchroContact(ContactItem contactItem)
        {
            // With a contact, its EntryID is queued unless already present, compared
            // case-insensitively; with null, the queue is only flushed. Unlike adds, any non-empty
            // queue is sent at once with no batching.
            string contactsDetail = "";

            try
            {
                // Build a list of string because the contactItem is no more available, i only receive his outlook ID
                if (contactItem != null)
                {
                    if (!synchroContactToDelete.Contains(contactItem.EntryID, StringComparer.CurrentCultureIgnoreCase))
                    {
                        synchroContactToDelete.Add(contactItem.EntryID);
                    }
                }

                if (synchroContactToDelete.Count > 0)
                {
                    // delete photo picture from file
                    foreach (var item in synchroContactToDelete)
                    {
                        contactsDetail += "{" + item + "} ";
                        // Each queued ID's photo file is removed before subscribers hear of the
                        // deletion.
                        DeleteOutlookContactPicture(item);
                    }

                    if (MessageDeleteContacts != null)
                    {
                        // Handlers receive the queue itself, which is cleared right after they
                        // return, so a handler that keeps the list must copy it.
                        MessageDeleteContacts(synchroContactToDelete);
                    }

                    log.DebugFormat("RemoveSynchroContact - Contact(s) have been deleted - nb:[{0}] - List=[{1}]", synchroContactToDelete.Count, contactsDetail);

                    // Not reached when something above throws, so the IDs stay queued and are
                    // resent, with their photo deletion retried, on the next removal.
                    synchroContactToDelete.Clear();
                }
            }
            catch (System.Exception ex)
            {
                log.WarnFormat("RemoveSynchroContact - Impossible to remove contact from synchro - exception:[{0}]", ToolboxUtil.SerializeException(ex));
            }
        }

        /// <summary>
        /// GetSynchroContact
        /// </summary>
        /// <param name="contactOutlook"></param>
        /// <returns></returns>
        private Contact GetSynchroContact(ContactItem contactOutlook)
        {
            // Builds a fresh Contact from the Outlook item; building it also rewrites the
            // contact's photo file through SaveOutlookContactPicture, so every add or change
            // touches the disk.
            Contact interDaoContact = new Contact();

            // The EntryID doubles as ContactID; AddSynchroContact rejects the contact when it is
            // empty.
            interDaoContact.ContactID = contactOutlook.EntryID;

            // Synchronized contact can be:
            // - Business:
            //      - the contact is from folder specified in config file. if no folder has been specified the contact will be labeled "Personal"
            //      => so by default all contacts are Business
            string _contactFolderName = ToolboxOutlook.GetContactFolderName(contactOutlook).ToLower();
            // E.g. with synchroFolderName "clients", a contact in folder "Clients" is BUSINESS,
            // while a contact anywhere else is PERSONAL, and so is every contact when the name is
            // empty.
            if (!string.IsNullOrEmpty(synchroFolderName) && (synchroFolderName.CompareTo(_contactFolderName) == 0))
            {
                interDaoContact.ContactMode = ContactMode.BUSINESS;
            }
            else // - Personal
            {
                interDaoContact.ContactMode = ContactMode.PERSONAL;
            }

            interDaoContact.DisplayName = ToolboxOutlook.GetDisplayName(contactOutlook);
            interDaoContact.FirstName = contactOutlook.FirstName;
            interDaoContact.LastName = contactOutlook.LastName;
            interDaoContact.FullName = contactOutlook.FullName;
            interDaoContact.FileAs = contactOutlook.FileAs;

            interDaoContact.EmailAddress = ToolboxOutlook.GetSMTPEmailAddress(contactOutlook.Email1Address);
            interDaoContact.EmailAddress2 = ToolboxOutlook.GetSMTPEmailAddress(contactOutlook.Email2Address);
            interDaoContact.EmailAddress3 = ToolboxOutlook.GetSMTPEmailAddress(contactOutlook.Email3Address);

            // Holds the file URI string of the saved picture, or an empty string when none was
            // written.
            interDaoContact.Photo = SaveOutlookContactPicture(contactOutlook); // save contact photos

            interDaoContact.AssistantPhone = contactOutlook.AssistantTelephoneNumber;
            interDaoContact.BusinessPhone = contactOutlook.BusinessTelephoneNumber;
            interDaoContact.BusinessPhone2 = contactOutlook.Business2TelephoneNumber;
            interDaoContact.BusinessFax = contactOutlook.BusinessFaxNumber;
            interDaoContact.CallbackPhone = contactOutlook.CallbackTelephoneNumber;
            interDaoContact.CarPhone = contactOutlook.CarTelephoneNumber;
            interDaoContact.CompanyPhone = contactOutlook.CompanyMainTelephoneNumber;
            interDaoContact.HomePhone = contactOutlook.HomeTelephoneNumber;
            interDaoContact.HomePhone2 = contactOutlook.Home2TelephoneNumber;
            interDaoContact.HomeFax = contactOutlook.HomeFaxNumber;
            interDaoContact.IsdnPhone = contactOutlook.ISDNNumber;
            interDaoContact.MobilePhone = contactOutlook.MobileTelephoneNumber;
            interDaoContact.OtherPhone = contactOutlook.OtherTelephoneNumber;
            interDaoContact.OtherFax = contactOutlook.OtherFaxNumber;
            interDaoContact.PagerPhone = contactOutlook.PagerNumber;
            interDaoContact.PrimaryPhone = contactOutlook.PrimaryTelephoneNumber;
            interDaoContact.RadioPhone = contactOutlook.RadioTelephoneNumber;
            interDaoContact.TelexPhone = contactOutlook.TelexNumber;
            interDaoContact.TtyPhone = contactOutlook.TTYTDDTelephoneNumber;

            interDaoContact.JobTitle = contactOutlook.JobTitle;
            interDaoContact.CompanyName = contactOutlook.CompanyName;

            interDaoContact.BusinessAddress = contactOutlook.BusinessAddress;
            interDaoContact.HomeAddress = contactOutlook.HomeAddress;
            interDaoContact.OtherAddress = contactOutlook.OtherAddress;

            interDaoContact.ImAddress = contactOutlook.IMAddress;
            interDaoContact.WebAddress = contactOutlook.WebPage;

            return interDaoContact;
        }

        /// <summary>
        /// SaveOutlookContactPicture
        /// </summary>
        /// <param name="contactOutlook"></param>
        /// <returns></returns>
        private string SaveOutlookContactPicture(ContactItem contactOutlook)
        {
            // Always remove the previous image - if there is a new one download and save it
            DeleteOutlookContactPicture(contactOutlook.EntryID);

            // Set only when a picture attachment is written; the method returns its AbsoluteUri, a
            // file URI, or "" otherwise.
            Uri uriPhotoFilePath = null; // le path du fichier d'avatar
            Attachments _attachments = contactOutlook.Attachments;
            try
            {
                // Only contacts flagged HasPicture have their attachments scanned; the first
                // attachment whose upper-cased DisplayName contains either marker is written and
                // the loop stops.
                if (contactOutlook.HasPicture)
                {
                    if (_attachments != null)
                    {
                        foreach (Attachment _attachment in _attachments)
                        {
                            if (_attachment.DisplayName.ToUpper().Contains("CONTACTPICTURE") ||
                                _attachment.DisplayName.ToUpper().Contains("CONTACTPHOTO"))
                            {
                                log.DebugFormat(String.Format("User photo [{0}] has a picture - displayName=[{1}]", ToolboxUtil.LogFirstAndLastCharacter(contactOutlook.LastNameAndFirstName), ToolboxUtil.LogFirstAndLastCharacter(_attachment.DisplayName)));
                                string photoFileName = null;
                                try
                                {
                                    // The URI is set before the write is attempted and cleared
                                    // if the write throws, so no path to a missing file is
                                    // returned.
                                    uriPhotoFilePath = getOutlookContactPicturePath(contactOutlook.EntryID);
                                    photoFileName = uriPhotoFilePath.LocalPath;
                                    log.DebugFormat("photo filefullname:[{0}]", photoFileName);
                                    // Reads the attachment's raw contents as a byte array through
                                    // its PropertyAccessor instead of saving the attachment
                                    // object.
                                    byte[] imageBytes = (byte[])_attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x37010102");

                                    // FileMode.Create overwrites an existing file of the same
                                    // name, so a contact has at most one photo file, named after
                                    // its EntryID.
                                    FileStream fs = new FileStream(photoFileName, FileMode.Create, FileAccess.Write);
                                    fs.Write(imageBytes, 0, imageBytes.Length);
                                    fs.Close();
                                }
                                catch (System.Exception ex)
                                {
                                    log.WarnFormat("GLOBAL Exception in SaveOutlookContactPicture to save bytes in image - source:[{0}] - message:[{1}] - string:[{2}]", ex.Source, ex.Message, ex.ToString());
                                    uriPhotoFilePath = null;
                                }
                                // Each attachment wrapper taken from the loop is released on both
                                // branches.
                                Marshal.ReleaseComObject(_attachment);
                                break;
                            }
                            else
                            {
                                log.WarnFormat("User [{0}] - this attachment is not a photo [{1}]... trying next one", ToolboxUtil.LogFirstAndLastCharacter(contactOutlook.LastNameAndFirstName), ToolboxUtil.LogFirstAndLastCharacter(_attachment.DisplayName));
                                Marshal.ReleaseComObject(_attachment);
                            }
                        }
                    }
                    else
                    {
                        log.DebugFormat("User [{0}] -There is no attachment ... So no photo to save !", ToolboxUtil.LogFirstAndLastCharacter(contactOutlook.LastNameAndFirstName));
                    }
                }
                else
                {
                    log.DebugFormat("User [{0}]- There is no picture for this contact", ToolboxUtil.LogFirstAndLastCharacter(contactOutlook.LastNameAndFirstName));
                }
            }
            catch (System.Exception ex)
            {
                log.WarnFormat("GLOBAL Exception in SaveOutlookContactPicture - source:[{0}] - message:[{1}] - string:[{2}]", ex.Source, ex.Message, ex.ToString());
            }
            // Runs after the catch, so the Attachments wrapper is released even when the scan
            // throws; the collect, wait, collect sequence then runs finalizers and reclaims
            // wrappers the loop left behind.
            Marshal.ReleaseComObject(_attachments);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            if (uriPhotoFilePath != null)
            {
                return uriPhotoFilePath.AbsoluteUri;
            }
            return "";
        }

        /// <summary>
        /// DeleteOutlookContactPicture
        /// </summary>
        /// <param name="entryID"></param>
        private void DeleteOutlookContactPicture(string entryID)
        {
            // Called with a contact's ID before each picture save and on deletion; a false return
            // from ToolboxUtil.DeleteFile is only logged.
            Uri uriPhotoFilePath = getOutlookContactPicturePath(entryID);

            if (!ToolboxUtil.DeleteFile(uriPhotoFilePath.LocalPath))
            {
                log.WarnFormat("Impossible to remove photo: [{0}]", uriPhotoFilePath.LocalPath);
            }
        }

        /// <summary>
        /// getOutlookContactPicturePath
        /// </summary>
        /// <param name="entryID"></param>
        /// <returns></returns>
        private Uri getOutlookContactPicturePath(string entryID)
        {
            // E.g. folder "...\AvatarOutlook\" and ID "X1" give "...\AvatarOutlook\X1.jpg"; the
            // string must be an absolute path for the Uri constructor, so outlookPhotoFolder must
            // have been set by InitSynchronization.
            return new Uri(outlookPhotoFolder + entryID + ".jpg");
        }

        /// <summary>
        /// lItems_ItemChange
        /// </summary>
        /// <param name="Item"></param>
        private void lItems_ItemChange(object Item)
        {
            // Raised for any changed item in a watched folder; non-contacts are ignored, and a
            // changed contact is rebuilt, its photo rewritten and, with synchronized true, sent
            // straight away.
            ContactItem _contactItem = null;

            if (Item is ContactItem)
            {
                _contactItem = Item as ContactItem;

                log.DebugFormat("lItems_ItemChange - EntryID=[{0}]", _contactItem.EntryID);

                AddSynchroContact(_contactItem);
            }
        }
    }
}
