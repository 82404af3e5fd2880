/*
 * Watches one Outlook folder for SynchroContact and turns Outlook folder events into three events
 * of its own. The constructor keeps the folder and its Folders collection in fields and subscribes
 * to FolderAdd and BeforeFolderMove, and a new subfolder is passed on as FolderHasBeenAdded. When
 * the folder is deleted outright or moved into Deleted Items, deleteContacts walks it and its
 * subfolders, raising ContactHasBeenDeleted for each contact, and only then raises
 * FolderHasBeenDeleted; moves elsewhere are only logged.
 */
using Microsoft.Office.Interop.Outlook;
using log4net;
using System;
using System.Runtime.InteropServices;

namespace OutlookAddIn2010
{
    internal class SynchroFolder
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void ContactDeleted(ContactItem contact, EventArgs e);
        public delegate void FolderDeleted(SynchroFolder folder, EventArgs e);
        public delegate void FolderAdded(MAPIFolder folder, EventArgs e);

        /// <summary>
        /// Both are kept as fields so the wrappers raising FolderAdd and BeforeFolderMove stay
        /// referenced for this object's lifetime.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.Folder folder;
        private Microsoft.Office.Interop.Outlook.Folders folders;

        public event ContactDeleted ContactHasBeenDeleted;
        public event FolderDeleted FolderHasBeenDeleted;
        public event FolderAdded FolderHasBeenAdded;

        public SynchroFolder(Folder folder)
        {
            this.folder = folder;
            folders = folder.Folders;
            folders.FolderAdd += folders_FolderAdd;
            folder.BeforeFolderMove += folder_BeforeFolderMove;
        }

        /// <summary>
        /// If there are new folders
        /// </summary>
        /// <param name="folder"></param>
        private void folders_FolderAdd(MAPIFolder _folder)
        {
            log.DebugFormat("folders_FolderAdd - Folders has been added - Name=[{0}] - in folder name=[{1}]", _folder.Name, folder.Name);
            OnFolderAdded(_folder, EventArgs.Empty);
        }

        // If this folder or it's children will be deleted or move to deleted folder - fires the FolderHasBeenDeleted event
        // If this folder or it's children will be deleted or move to deleted folder - fires the ContactHasBeenDeleted event for every search results
        private void folder_BeforeFolderMove(MAPIFolder MoveTo, ref Boolean Cancel)
        {
            // Deleted Items is recognised by its entry ID, so another folder of the same name is not.
            MAPIFolder _deletedItems = Globals.ThisAddIn.Application.GetNamespace("MAPI").GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderDeletedItems);
            // MoveTo is null when the folder is deleted permanently rather than moved, hence the
            // null test before reading its name.
            string _nameMoveTo = (MoveTo != null) ? MoveTo.Name : null;

            log.DebugFormat("nameMoveTo=[{0}] - nameDeletedItems=[{1}]", _nameMoveTo, _deletedItems.Name);

            // This handler never changes Cancel, so it does not block the move.
            if ((MoveTo == null) || MoveTo.EntryID == _deletedItems.EntryID)
            {
                log.DebugFormat("folder_BeforeFolderMove - Folder is currently deleted or move to deleted items");
                // Order matters: SynchroContact's FolderHasBeenDeleted handler detaches its
                // ContactHasBeenDeleted handler, so contacts reported afterwards would reach no
                // one.
                deleteContacts(folder);
                OnFolderDeleted(this, EventArgs.Empty);
            }
            else
            {
                log.DebugFormat("folder_BeforeFolderMove - Folder is currently moved to [{0}]", MoveTo.Name);
            }
        }

        /// <summary>
        /// Recursive method that fires the ContactDeleted event for contacts in datas and his childrens
        /// </summary>
        /// <param name="_folder"></param>
        private void deleteContacts(Folder _folder)
        {
            // Recursive: reports the contacts matched by the Restrict filter below, then descends
            // into each subfolder, releasing each item and subfolder wrapper as soon as it is
            // handled.
            ContactItem _contactitem = null;

            // only contacts
            Microsoft.Office.Interop.Outlook.Items items = _folder.Items.Restrict("[MessageClass] = 'IPM.Contact'"); // only contacts
            log.DebugFormat("deleteContacts - check folder - name=[{0}]", _folder.Name);
            if (items != null)
            {
                foreach (object item in items)
                {
                    if (item is ContactItem)
                    {
                        _contactitem = item as ContactItem;
                        if (_contactitem != null)
                        {
                            log.DebugFormat("deleteContacts - fired OnContactDeleted - EntryID=[{0}] - name=[ [{1}] [{2}] ]", _contactitem.EntryID, _contactitem.FirstName, _contactitem.LastName);
                            // Handlers get a wrapper that is released right after they return, so
                            // they must read what they need, such as the EntryID, during the call.
                            OnContactDeleted(_contactitem, EventArgs.Empty);
                        }
                    }
                    Marshal.ReleaseComObject(item);
                }
            }
            else
            {
                log.DebugFormat("deleteContacts - there is no item in this folder");
            }

            // loop for each subfolder
            if (_folder.Folders != null)
            {
                foreach (Folder subfolder in _folder.Folders)
                {
                    // Depth-first, so a subfolder's contacts are all reported before its next
                    // sibling is visited.
                    deleteContacts(subfolder);
                    Marshal.ReleaseComObject(subfolder);
                }
            }

            // cleanup !
            GC.Collect();
            // This forced collection runs at every recursion level, after that folder's wrappers
            // have been released.
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        protected virtual void OnContactDeleted(ContactItem contact, EventArgs e)
        {
            // The null check avoids invoking an event with no subscribers; the three On methods
            // are protected virtual so a subclass can change how each event is raised.
            if (ContactHasBeenDeleted != null)
            {
                ContactHasBeenDeleted(contact, e);
            }
        }

        protected virtual void OnFolderDeleted(SynchroFolder folder, EventArgs e)
        {
            if (FolderHasBeenDeleted != null)
            {
                FolderHasBeenDeleted(folder, e);
            }
        }

        protected virtual void OnFolderAdded(MAPIFolder folder, EventArgs e)
        {
            if (FolderHasBeenAdded != null)
            {
                FolderHasBeenAdded(folder, e);
            }
        }
    }
}
