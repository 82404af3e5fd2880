using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Microsoft.Office.Interop.Outlook;

namespace OutlookAddIn2010
{
    /// <summary>
    /// Watches one folder and raises its item and sub-folder events with the items of type T.
    /// Outlook's ItemRemove carries no item, so the monitor keeps the EntryIDs it has seen and
    /// reports the ones that went away.
    /// </summary>
    internal class OutlookFolderMonitor<T> : IDisposable where T : class
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(OutlookFolderMonitor<T>));

        private readonly NameSpace nameSpace;
        private readonly Folder folder;
        private readonly Items items;
        private readonly Folders folders;
        private readonly HashSet<string> entryIDs = new HashSet<string>();

        public event EventHandler<GenericEventArgs<T>> ItemAdded;
        public event EventHandler<GenericEventArgs<string>> ItemDeleted;
        public event EventHandler<GenericEventArgs<T>> ItemModified;
        public event EventHandler<GenericCancelEventArgs<T>> ItemDeleting;
        public event EventHandler<GenericEventArgs<Folder>> FolderAdded;
        public event EventHandler<GenericCancelEventArgs<Folder>> FolderDeleting;

        public OutlookFolderMonitor(NameSpace nameSpace, Folder folder)
        {
            this.nameSpace = nameSpace;
            this.folder = folder;
            items = folder.Items;
            folders = folder.Folders;

            foreach (object item in items)
            {
                string entryID = EntryIDOf(item);
                if (entryID != null) entryIDs.Add(entryID);
            }

            items.ItemAdd += Items_ItemAdd;
            items.ItemChange += Items_ItemChange;
            items.ItemRemove += Items_ItemRemove;
            folders.FolderAdd += Folders_FolderAdd;
            folder.BeforeItemMove += Folder_BeforeItemMove;
            folder.BeforeFolderMove += Folder_BeforeFolderMove;
        }

        private static string EntryIDOf(object item)
        {
            return item is T ? (string)((dynamic)item).EntryID : null;
        }

        private void Items_ItemAdd(object item)
        {
            T value = item as T;
            if (value == null) return;
            entryIDs.Add(EntryIDOf(item));
            ItemAdded?.Invoke(this, new GenericEventArgs<T>(value));
        }

        private void Items_ItemChange(object item)
        {
            T value = item as T;
            if (value != null) ItemModified?.Invoke(this, new GenericEventArgs<T>(value));
        }

        private void Items_ItemRemove()
        {
            HashSet<string> present = new HashSet<string>(items.Cast<object>().Select(EntryIDOf).Where(id => id != null));
            foreach (string entryID in entryIDs.Where(id => !present.Contains(id)).ToList())
            {
                entryIDs.Remove(entryID);
                ItemDeleted?.Invoke(this, new GenericEventArgs<string>(entryID));
            }
        }

        private void Folders_FolderAdd(MAPIFolder added)
        {
            Folder value = added as Folder;
            if (value != null) FolderAdded?.Invoke(this, new GenericEventArgs<Folder>(value));
        }

        /// <summary>A move to Deleted Items, or a hard delete (no target), is a deletion.</summary>
        private bool IsDeletion(MAPIFolder moveTo)
        {
            return moveTo == null || moveTo.EntryID == nameSpace.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems).EntryID;
        }

        private void Folder_BeforeItemMove(object item, MAPIFolder moveTo, ref bool cancel)
        {
            T value = item as T;
            if (value == null || !IsDeletion(moveTo)) return;
            var args = new GenericCancelEventArgs<T>(value);
            ItemDeleting?.Invoke(this, args);
            cancel = args.Cancel;
        }

        private void Folder_BeforeFolderMove(MAPIFolder moveTo, ref bool cancel)
        {
            if (!IsDeletion(moveTo)) return;
            var args = new GenericCancelEventArgs<Folder>(folder);
            FolderDeleting?.Invoke(this, args);
            cancel = args.Cancel;
        }

        public void Dispose()
        {
            log.Debug("[Dispose] stop monitoring folder");
            items.ItemAdd -= Items_ItemAdd;
            items.ItemChange -= Items_ItemChange;
            items.ItemRemove -= Items_ItemRemove;
            folders.FolderAdd -= Folders_FolderAdd;
            folder.BeforeItemMove -= Folder_BeforeItemMove;
            folder.BeforeFolderMove -= Folder_BeforeFolderMove;
        }
    }
}
