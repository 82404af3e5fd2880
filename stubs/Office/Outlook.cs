// Stand-in for Microsoft.Office.Interop.Outlook (the mail program's object model, not served by any
// registry here). Only the types and members that src/ calls, as plain in-memory classes: a store with
// folders and items whose fields live in a dictionary, so that searches (Items.Restrict/Find,
// MAPIFolder.GetTable, PropertyAccessor.GetProperty) work on the real values. The events are raised by
// the members that change the store, as the mail program raises them. The host stand-in (stubs/Host)
// builds and drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olTaskItem = 3 }
    public enum OlDefaultFolders
    {
        olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderCalendar = 9,
        olFolderContacts = 10, olFolderDrafts = 16, olFolderSuggestedContacts = 30
    }
    public enum OlMeetingStatus { olNonMeeting = 0, olMeeting = 1, olMeetingReceived = 3, olMeetingCanceled = 5, olMeetingReceivedAndCanceled = 7 }
    public enum OlRecurrenceState { olApptNotRecurring = 0, olApptMaster = 1, olApptOccurrence = 2, olApptException = 3 }
    public enum OlAddressListType { olExchangeGlobalAddressList = 0, olExchangeContainer = 1, olOutlookAddressList = 2 }
    public enum OlAddressEntryUserType { olExchangeUserAddressEntry = 0, olOutlookContactAddressEntry = 10, olSmtpAddressEntry = 30 }
    public enum OlAccountType { olExchange = 0, olImap = 1, olPop3 = 2, olHttp = 3, olEas = 4, olOtherAccount = 5 }
    public enum OlExchangeConnectionMode
    {
        olNoExchange = 0, olOffline = 100, olCachedOffline = 200, olDisconnected = 300, olCachedDisconnected = 400,
        olCachedConnectedHeaders = 500, olCachedConnectedDrizzle = 600, olCachedConnectedFull = 700, olOnline = 800
    }
    public enum OlTableContents { olUserItems = 0, olHiddenItems = 1 }
    public enum OlUserPropertyType { olText = 1 }
    public enum OlFormatText { olFormatTextText = 1 }
    public enum OlContextMenu { olItemContextMenu = 0 }

    public delegate void ExplorersEvents_NewExplorerEventHandler(Explorer Explorer);
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);
    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
    public delegate void ExplorerEvents_10_CloseEventHandler();
    public delegate void InspectorEvents_10_ActivateEventHandler();
    public delegate void InspectorEvents_10_DeactivateEventHandler();
    public delegate void InspectorEvents_10_CloseEventHandler();
    public delegate void InspectorEvents_10_PageChangeEventHandler(ref string ActivePageName);
    public delegate void ItemEvents_10_PropertyChangeEventHandler(string Name);
    public delegate void ItemEvents_10_WriteEventHandler(ref bool Cancel);
    public delegate void ItemEvents_10_BeforeDeleteEventHandler(object Item, ref bool Cancel);
    public delegate void ItemsEvents_ItemAddEventHandler(object Item);
    public delegate void ItemsEvents_ItemChangeEventHandler(object Item);
    public delegate void ItemsEvents_ItemRemoveEventHandler();
    public delegate void FoldersEvents_FolderAddEventHandler(MAPIFolder Folder);
    public delegate void MAPIFolderEvents_12_BeforeFolderMoveEventHandler(MAPIFolder MoveTo, ref bool Cancel);
    public delegate void MAPIFolderEvents_12_BeforeItemMoveEventHandler(object Item, MAPIFolder MoveTo, ref bool Cancel);
    public delegate void ApplicationEvents_11_ContextMenuCloseEventHandler(OlContextMenu ContextMenu);
    public delegate void ApplicationEvents_11_OptionsPagesAddEventHandler(PropertyPages Pages);
    public delegate void ApplicationEvents_11_ItemContextMenuDisplayEventHandler(CommandBar CommandBar, Selection Selection);

    // Close and Activate are methods too in the mail program's model, so their events are reached through these.
    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_CloseEventHandler Close;
    }

    public interface InspectorEvents_10_Event
    {
        event InspectorEvents_10_ActivateEventHandler Activate;
        event InspectorEvents_10_CloseEventHandler Close;
    }

    public class Application
    {
        public Application(NameSpace session, string version, int uiLanguageId)
        {
            Session = session;
            session.Application = this;
            Version = version;
            LanguageSettings = new LanguageSettings(uiLanguageId);
            Explorers = new Explorers();
            Inspectors = new Inspectors();
        }

        public NameSpace Session { get; }
        public string Version { get; }
        public LanguageSettings LanguageSettings { get; }
        public Explorers Explorers { get; }
        public Inspectors Inspectors { get; }

        public event ApplicationEvents_11_ContextMenuCloseEventHandler ContextMenuClose;
        public event ApplicationEvents_11_OptionsPagesAddEventHandler OptionsPagesAdd;
        public event ApplicationEvents_11_ItemContextMenuDisplayEventHandler ItemContextMenuDisplay;

        /// <summary>
        /// Type is ignored here and any name gives the session, where Outlook supports only "MAPI".
        /// </summary>
        public NameSpace GetNamespace(string Type) { return Session; }
        public Explorer ActiveExplorer() { return Explorers.Active; }
        public Inspector ActiveInspector() { return Inspectors.Active; }

        public void RaiseItemContextMenuDisplay(CommandBar bar, Selection selection) { ItemContextMenuDisplay?.Invoke(bar, selection); }
        public void RaiseContextMenuClose(OlContextMenu menu) { ContextMenuClose?.Invoke(menu); }
        public void RaiseOptionsPagesAdd(PropertyPages pages) { OptionsPagesAdd?.Invoke(pages); }
    }

    public class NameSpace
    {
        private readonly List<Store> stores = new List<Store>();

        public NameSpace(Account account)
        {
            Accounts = new Accounts(account);
            CurrentUser = new Recipient(this, account.DisplayName, account.SmtpAddress);
            CurrentUser.Resolve();
        }

        public Application Application { get; internal set; }
        public Recipient CurrentUser { get; }
        public Accounts Accounts { get; }
        public AddressLists AddressLists { get; } = new AddressLists();
        public Stores Stores { get { return new Stores(stores); } }
        public OlExchangeConnectionMode ExchangeConnectionMode { get; set; } = OlExchangeConnectionMode.olNoExchange;

        public Store AddStore(string name)
        {
            var store = new Store(this, name);
            stores.Add(store);
            return store;
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) { return stores[0].GetDefaultFolder(FolderType); }

        public Recipient CreateRecipient(string RecipientName) { return new Recipient(this, RecipientName, null); }

        /// <summary>
        /// EntryIDStore is ignored and the folders of every store are searched; an unknown id
        /// throws ArgumentException here, where Outlook throws a COMException.
        /// </summary>
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            object found = stores.SelectMany(s => s.AllFolders()).SelectMany(f => f.Items.List)
                .FirstOrDefault(i => i.EntryID == EntryIDItem);
            if (found == null) throw new ArgumentException("No item with the id " + EntryIDItem);
            return found;
        }

        /// <summary>An address entry id is the SMTP address it stands for (the store knows no directory).</summary>
        public AddressEntry GetAddressEntryFromID(string ID) { return AddressEntry.ForSmtp(this, null, ID); }

        internal ContactItem FindContactByAddress(string address)
        {
            if (string.IsNullOrEmpty(address)) return null;
            return stores.SelectMany(s => s.AllFolders()).SelectMany(f => f.Items.List).OfType<ContactItem>()
                .FirstOrDefault(c => new[] { c.Email1Address, c.Email2Address, c.Email3Address }
                    .Any(a => string.Equals(a, address, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class Store
    {
        private readonly Dictionary<OlDefaultFolders, Folder> defaults = new Dictionary<OlDefaultFolders, Folder>();

        internal Store(NameSpace session, string name)
        {
            Session = session;
            Root = new Folder(session, null, name, OlItemType.olMailItem);
            foreach (OlDefaultFolders type in Enum.GetValues(typeof(OlDefaultFolders)))
            {
                OlItemType itemType = type == OlDefaultFolders.olFolderCalendar ? OlItemType.olAppointmentItem
                    : type == OlDefaultFolders.olFolderContacts || type == OlDefaultFolders.olFolderSuggestedContacts ? OlItemType.olContactItem
                    : OlItemType.olMailItem;
                defaults[type] = (Folder)Root.Folders.Add(DefaultName(type), itemType);
            }
        }

        public NameSpace Session { get; }
        public Folder Root { get; }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) { return defaults[FolderType]; }

        internal IEnumerable<Folder> AllFolders() { return Root.Descendants(); }

        private static string DefaultName(OlDefaultFolders type)
        {
            switch (type)
            {
                case OlDefaultFolders.olFolderDeletedItems: return "Deleted Items";
                case OlDefaultFolders.olFolderSentMail: return "Sent Items";
                case OlDefaultFolders.olFolderSuggestedContacts: return "Suggested Contacts";
                default: return type.ToString().Substring("olFolder".Length);
            }
        }
    }

    public class Stores : IEnumerable
    {
        private readonly List<Store> list;
        internal Stores(List<Store> list) { this.list = list; }
        public int Count { get { return list.Count; } }
        public Store this[object Index] { get { return list[(int)Index - 1]; } }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public class Account
    {
        public Account(string displayName, string smtpAddress, OlAccountType type)
        {
            DisplayName = displayName;
            // UserName always repeats the display name here, where Outlook gives the account's own
            // user name.
            UserName = displayName;
            SmtpAddress = smtpAddress;
            AccountType = type;
        }

        public OlAccountType AccountType { get; }
        public string UserName { get; }
        public string DisplayName { get; }
        public string SmtpAddress { get; }
    }

    public class Accounts : IEnumerable
    {
        private readonly List<Account> list = new List<Account>();
        internal Accounts(Account account) { list.Add(account); }
        public int Count { get { return list.Count; } }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public class AddressList
    {
        public OlAddressListType AddressListType { get; set; }
    }

    /// <summary>The address books: here only the contacts' book, no Exchange global list.</summary>
    public class AddressLists : IEnumerable
    {
        private readonly List<AddressList> list = new List<AddressList> { new AddressList { AddressListType = OlAddressListType.olOutlookAddressList } };
        public int Count { get { return list.Count; } }
        public AddressList this[object Index] { get { return list[(int)Index - 1]; } }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public class ExchangeUser
    {
        public string Address { get; set; }
        public string PrimarySmtpAddress { get; set; }
    }

    /// <summary>An SMTP address entry; it is a contact entry when a contact holds the address.</summary>
    public class AddressEntry
    {
        private NameSpace session;

        internal static AddressEntry ForSmtp(NameSpace session, string name, string address)
        {
            ContactItem contact = session.FindContactByAddress(address);
            return new AddressEntry
            {
                session = session,
                Name = name ?? contact?.FullName ?? address,
                Address = address,
                ID = address,
                AddressEntryUserType = contact != null ? OlAddressEntryUserType.olOutlookContactAddressEntry : OlAddressEntryUserType.olSmtpAddressEntry
            };
        }

        public string Name { get; private set; }
        public string Address { get; private set; }
        public string ID { get; private set; }
        public OlAddressEntryUserType AddressEntryUserType { get; private set; }
        /// <summary>
        /// Only the SMTP address property is readable here; any other schema throws, where Outlook
        /// reads the entry's other MAPI properties too.
        /// </summary>
        public PropertyAccessor PropertyAccessor { get { return new PropertyAccessor(s => s == PropertyAccessor.PR_SMTP_ADDRESS ? Address : PropertyAccessor.Missing(s)); } }
        public ContactItem GetContact() { return session.FindContactByAddress(Address); }
        public ExchangeUser GetExchangeUser() { return null; }
    }

    public class Recipient
    {
        private readonly NameSpace session;
        private string address;

        internal Recipient(NameSpace session, string name, string address)
        {
            this.session = session;
            Name = name;
            this.address = address;
        }

        public string Name { get; }
        public string Address { get { return address; } }
        public bool Resolved { get; private set; }
        public AddressEntry AddressEntry { get { return Resolved ? AddressEntry.ForSmtp(session, Name, address) : null; } }
        public PropertyAccessor PropertyAccessor { get { return new PropertyAccessor(s => s == PropertyAccessor.PR_SMTP_ADDRESS && Resolved ? address : PropertyAccessor.Missing(s)); } }

        /// <summary>A name resolves when it is an address, or the name or address of a contact.</summary>
        public bool Resolve()
        {
            if (address == null && Name != null)
            {
                if (Name.Contains("@")) address = Name;
                else address = session.Stores.Cast<Store>().SelectMany(s => s.AllFolders()).SelectMany(f => f.Items.List).OfType<ContactItem>()
                    .FirstOrDefault(c => string.Equals(c.FullName, Name, StringComparison.OrdinalIgnoreCase))?.Email1Address;
            }
            Resolved = !string.IsNullOrEmpty(address);
            return Resolved;
        }
    }

    public class Recipients : IEnumerable
    {
        private readonly List<Recipient> list = new List<Recipient>();
        private readonly OutlookItem owner;
        internal Recipients(OutlookItem owner) { this.owner = owner; }
        public int Count { get { return list.Count; } }
        public Recipient this[object Index] { get { return list[(int)Index - 1]; } }

        public Recipient Add(string Name)
        {
            var recipient = new Recipient(owner.Session, Name, null);
            list.Add(recipient);
            return recipient;
        }

        public bool ResolveAll()
        {
            bool all = true;
            foreach (Recipient r in list) all &= r.Resolve();
            return all;
        }

        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    /// <summary>Reads MAPI properties by schema name; an unknown or unset property throws, as in the mail program.</summary>
    public class PropertyAccessor
    {
        public const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        private readonly Func<string, object> read;
        internal PropertyAccessor(Func<string, object> read) { this.read = read; }

        public object GetProperty(string SchemaName) { return read(SchemaName); }

        public string BinaryToString(object Value)
        {
            return Value is byte[] bytes ? BitConverter.ToString(bytes).Replace("-", "") : null;
        }

        internal static object Missing(string schema)
        {
            throw new System.Runtime.InteropServices.COMException("The property \"" + schema + "\" is unknown or cannot be found.");
        }
    }

    public class UserProperty
    {
        private readonly UserProperties owner;
        internal UserProperty(UserProperties owner, string name) { this.owner = owner; Name = name; }
        public string Name { get; }
        public dynamic Value { get; set; }
        public void Delete() { owner.Remove(this); }
    }

    public class UserProperties : IEnumerable
    {
        private readonly List<UserProperty> list = new List<UserProperty>();
        public int Count { get { return list.Count; } }
        public UserProperty this[object Index] { get { return Index is int i ? list[i - 1] : list.Find(p => p.Name == (string)Index); } }

        /// <summary>
        /// Type, AddToFolderFields and DisplayFormat are ignored here: the value stays whatever is
        /// assigned, with no conversion, and no folder field is made, where Outlook types the
        /// property and, when asked, adds it to the folder's fields.
        /// </summary>
        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            UserProperty property = this[Name];
            if (property == null) list.Add(property = new UserProperty(this, Name));
            return property;
        }

        internal void Remove(UserProperty property) { list.Remove(property); }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public class Attachment
    {
        private readonly byte[] data;
        public Attachment(string displayName, byte[] data) { DisplayName = displayName; this.data = data; }
        public string DisplayName { get; }
        public byte[] Data { get { return data; } }
        public PropertyAccessor PropertyAccessor
        {
            // Only the one schema shown can be read, and it gives the raw bytes; any other schema
            // throws, where Outlook reads the attachment's other properties as well.
            get { return new PropertyAccessor(s => s == "http://schemas.microsoft.com/mapi/proptag/0x37010102" ? (object)data : PropertyAccessor.Missing(s)); }
        }
    }

    public class Attachments : IEnumerable
    {
        private readonly List<Attachment> list = new List<Attachment>();
        public int Count { get { return list.Count; } }
        /// <summary>
        /// Add takes a ready Attachment here, where Outlook's Attachments.Add takes a source such
        /// as a file path or an item and builds the attachment itself.
        /// </summary>
        public void Add(Attachment attachment) { list.Add(attachment); }
        public void Remove(int Index) { list.RemoveAt(Index - 1); }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    /// <summary>Common part of the items: fields by name, the item events, save and delete.</summary>
    public abstract class OutlookItem
    {
        private static int lastId;
        internal readonly Dictionary<string, object> Fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal static void Reserve(string entryID)
        {
            int id = Convert.ToInt32(entryID.Substring(8), 16);
            int seen;
            while ((seen = lastId) < id && System.Threading.Interlocked.CompareExchange(ref lastId, id, seen) != seen) { }
        }

        protected OutlookItem(string messageClass)
        {
            // Ids are "00000000" plus an eight-digit hexadecimal count shared by all items, so
            // they run in creation order, which Outlook's ids do not promise; Reserve keeps the
            // count above ids restored from an earlier run so that new ids do not repeat them.
            EntryID = "00000000" + System.Threading.Interlocked.Increment(ref lastId).ToString("X8");
            Fields["MessageClass"] = messageClass;
            Fields["CreationTime"] = DateTime.Now;
            Fields["LastModificationTime"] = DateTime.Now;
        }

        /// <summary>The item's fields by name, for the host to keep the store between runs.</summary>
        public IDictionary<string, object> State { get { return Fields; } }

        public event ItemEvents_10_PropertyChangeEventHandler PropertyChange;
        public event ItemEvents_10_WriteEventHandler Write;
        public event ItemEvents_10_BeforeDeleteEventHandler BeforeDelete;

        public string EntryID { get { return (string)Fields["EntryID"]; } private set { Fields["EntryID"] = value; } }
        public string MessageClass { get { return G(); } }
        public DateTime CreationTime { get { return (DateTime)Fields["CreationTime"]; } }
        public DateTime LastModificationTime { get { return (DateTime)Fields["LastModificationTime"]; } }
        public string Subject { get { return G(); } set { S(value); } }
        public string Body { get { return G(); } set { S(value); } }
        public Folder Folder { get; internal set; }
        public dynamic Parent { get { return Folder; } }
        public NameSpace Session { get { return Folder?.Session; } }
        public Application Application { get { return Session?.Application; } }
        public UserProperties UserProperties { get; } = new UserProperties();
        public Attachments Attachments { get; } = new Attachments();
        public PropertyAccessor PropertyAccessor { get { return new PropertyAccessor(ReadSchema); } }

        protected string G([CallerMemberName] string name = null)
        {
            return Fields.TryGetValue(name, out object value) ? value as string ?? value?.ToString() : null;
        }

        protected void S(object value, [CallerMemberName] string name = null)
        {
            Fields.TryGetValue(name, out object old);
            Fields[name] = value;
            if (!Equals(old, value)) PropertyChange?.Invoke(name);
        }

        /// <summary>Sets a field by its name, as a form does, raising PropertyChange.</summary>
        public void SetField(string name, object value)
        {
            var property = GetType().GetProperty(name);
            if (property != null && property.CanWrite) property.SetValue(this, value is string s && property.PropertyType != typeof(string) ? Convert.ChangeType(s, property.PropertyType) : value);
            else S(value, name);
        }

        internal object ReadField(string name)
        {
            var property = GetType().GetProperty(name);
            if (property != null && property.Name != "Parent") return property.GetValue(this);
            // A name that is no field of the item is a user-defined one, as searches read it.
            return Fields.TryGetValue(name, out object value) ? value : UserProperties[name]?.Value;
        }

        /// <summary>
        /// Only the schemas SchemaField maps can be read; any other schema, and a mapped field
        /// whose value is null, throws the COMException, where Outlook reads any property the item
        /// has set.
        /// </summary>
        protected virtual object ReadSchema(string schema)
        {
            string field = SchemaField(schema);
            object value = field == null ? null : ReadField(field);
            return value ?? PropertyAccessor.Missing(schema);
        }

        internal static string SchemaField(string schema)
        {
            switch (schema.ToLowerInvariant())
            {
                case "http://schemas.microsoft.com/mapi/proptag/0x001a001e": return "MessageClass";
                case "http://schemas.microsoft.com/mapi/proptag/0x0037001f": return "Subject";
                case "http://schemas.microsoft.com/mapi/proptag/0x3001001f": return "FullName";
                case "http://schemas.microsoft.com/mapi/proptag/0x3a06001f": return "FirstName";
                case "http://schemas.microsoft.com/mapi/proptag/0x3a11001f": return "LastName";
                case "urn:schemas:contacts:email1": return "Email1Address";
                case "urn:schemas:contacts:email2": return "Email2Address";
                case "urn:schemas:contacts:email3": return "Email3Address";
                case "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-c000-000000000046}/8084001f": return "Email1Address";
                case "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-c000-000000000046}/8094001f": return "Email2Address";
                case "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-c000-000000000046}/80a4001f": return "Email3Address";
                case "http://schemas.microsoft.com/mapi/id/{04200600-0000-0000-c000-000000000046}/8015000b": return "HasPicture";
                case "http://schemas.microsoft.com/mapi/proptag/0x66700102": return "EntryIDBinary";
                case "http://schemas.microsoft.com/mapi/proptag/0x5d01001f": return "SenderEmailAddress";
                case "http://schemas.microsoft.com/mapi/proptag/0x0c1f001f": return "SenderEmailAddress";
                case "http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-c000-000000000046}/8229000b": return "FInvited";
                default: return null;
            }
        }

        /// <summary>The entry id as the binary it is written from (the id is its hexadecimal text).</summary>
        public byte[] EntryIDBinary { get { return Enumerable.Range(0, EntryID.Length / 2).Select(i => Convert.ToByte(EntryID.Substring(2 * i, 2), 16)).ToArray(); } }

        public void Save()
        {
            bool cancel = false;
            Write?.Invoke(ref cancel);
            if (cancel) return;
            Fields["LastModificationTime"] = DateTime.Now;
            Folder?.Items.Changed(this);
        }

        public void Delete()
        {
            bool cancel = false;
            BeforeDelete?.Invoke(this, ref cancel);
            if (cancel || Folder == null) return;
            Folder deleted = (Folder)Folder.Store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            Folder.MoveItem(this, Folder == deleted ? null : deleted);
        }

        /// <summary>Opens the item in an inspector of the running mail program.</summary>
        public void Display(object Modal = null) { Application?.Inspectors.Open(this); }
    }

    public class ContactItem : OutlookItem
    {
        public ContactItem() : base("IPM.Contact") { }
        public string FirstName { get { return G(); } set { S(value); } }
        public string MiddleName { get { return G(); } set { S(value); } }
        public string LastName { get { return G(); } set { S(value); } }
        /// <summary>
        /// FullName is kept exactly as set here and is neither built from FirstName, MiddleName and
        /// LastName nor split into them, as Outlook does.
        /// </summary>
        public string FullName { get { return G(); } set { S(value); } }
        public string FileAs { get { return Fields.ContainsKey("FileAs") ? G() : LastNameAndFirstName; } set { S(value); } }
        public string LastNameAndFirstName { get { return string.Join(", ", new[] { LastName, FirstName }.Where(s => !string.IsNullOrEmpty(s))); } }
        public string Email1Address { get { return G(); } set { S(value); } }
        public string Email1DisplayName { get { return string.IsNullOrEmpty(Email1Address) ? "" : FullName + " (" + Email1Address + ")"; } }
        public string Email2Address { get { return G(); } set { S(value); } }
        public string Email3Address { get { return G(); } set { S(value); } }
        public string IMAddress { get { return G(); } set { S(value); } }
        public string BusinessTelephoneNumber { get { return G(); } set { S(value); } }
        public string Business2TelephoneNumber { get { return G(); } set { S(value); } }
        public string CompanyMainTelephoneNumber { get { return G(); } set { S(value); } }
        public string HomeTelephoneNumber { get { return G(); } set { S(value); } }
        public string Home2TelephoneNumber { get { return G(); } set { S(value); } }
        public string MobileTelephoneNumber { get { return G(); } set { S(value); } }
        public string OtherTelephoneNumber { get { return G(); } set { S(value); } }
        public string AssistantTelephoneNumber { get { return G(); } set { S(value); } }
        public string BusinessFaxNumber { get { return G(); } set { S(value); } }
        public string CallbackTelephoneNumber { get { return G(); } set { S(value); } }
        public string CarTelephoneNumber { get { return G(); } set { S(value); } }
        public string HomeFaxNumber { get { return G(); } set { S(value); } }
        public string ISDNNumber { get { return G(); } set { S(value); } }
        public string OtherFaxNumber { get { return G(); } set { S(value); } }
        public string PagerNumber { get { return G(); } set { S(value); } }
        public string PrimaryTelephoneNumber { get { return G(); } set { S(value); } }
        public string RadioTelephoneNumber { get { return G(); } set { S(value); } }
        public string TelexNumber { get { return G(); } set { S(value); } }
        public string TTYTDDTelephoneNumber { get { return G(); } set { S(value); } }
        public string JobTitle { get { return G(); } set { S(value); } }
        public string CompanyName { get { return G(); } set { S(value); } }
        public string Department { get { return G(); } set { S(value); } }
        public string BusinessAddress { get { return G(); } set { S(value); } }
        public string BusinessAddressStreet { get { return G(); } set { S(value); } }
        public string BusinessAddressState { get { return G(); } set { S(value); } }
        public string BusinessAddressCountry { get { return G(); } set { S(value); } }
        public string BusinessAddressPostalCode { get { return G(); } set { S(value); } }
        public string HomeAddress { get { return G(); } set { S(value); } }
        public string OtherAddress { get { return G(); } set { S(value); } }
        public string WebPage { get { return G(); } set { S(value); } }
        public bool HasPicture { get { return Attachments.Cast<Attachment>().Any(a => a.DisplayName == "ContactPicture.jpg"); } }

        public override string ToString() { return FullName; }
    }

    public class MailItem : OutlookItem
    {
        public MailItem() : base("IPM.Note") { Recipients = new Recipients(this); }
        /// <summary>
        /// Sent can be set here; in Outlook it is read-only and turns true only when the item has
        /// been sent.
        /// </summary>
        public bool Sent { get { return Fields.TryGetValue("Sent", out object v) && (bool)v; } set { S(value); } }
        public Recipients Recipients { get; }
        public string SenderName { get { return G(); } set { S(value); } }
        public string SenderEmailAddress { get { return G(); } set { S(value); } }
        public AddressEntry Sender { get { return string.IsNullOrEmpty(SenderEmailAddress) ? null : AddressEntry.ForSmtp(Session, SenderName, SenderEmailAddress); } }
    }

    public class MeetingItem : OutlookItem
    {
        public MeetingItem() : base("IPM.Schedule.Meeting.Request") { Recipients = new Recipients(this); }
        public Recipients Recipients { get; }
        public string SenderEmailAddress { get { return G(); } set { S(value); } }
    }

    public class AppointmentItem : OutlookItem
    {
        public AppointmentItem() : base("IPM.Appointment") { Recipients = new Recipients(this); }
        public Recipients Recipients { get; }
        public DateTime Start { get { return Fields.TryGetValue("Start", out object v) ? (DateTime)v : DateTime.MinValue; } set { S(value); } }
        public DateTime End { get { return Fields.TryGetValue("End", out object v) ? (DateTime)v : Start; } set { S(value); } }
        public DateTime EndUTC { get { return End.ToUniversalTime(); } }
        public string Location { get { return G(); } set { S(value); } }
        /// <summary>
        /// Organizer holds an address here and falls back to the current user's address, where
        /// Outlook gives the organizer's display name; GetOrganizer passes it on as an SMTP
        /// address.
        /// </summary>
        public string Organizer { get { return Fields.ContainsKey("Organizer") ? G() : Session?.CurrentUser.Address; } set { S(value); } }
        public OlMeetingStatus MeetingStatus { get { return Fields.TryGetValue("MeetingStatus", out object v) ? (OlMeetingStatus)v : OlMeetingStatus.olNonMeeting; } set { S(value); } }
        /// <summary>
        /// Only master or not recurring is reported here; the occurrence and exception states,
        /// which Outlook gives for expanded occurrences, never appear.
        /// </summary>
        public OlRecurrenceState RecurrenceState { get { return IsRecurring ? OlRecurrenceState.olApptMaster : OlRecurrenceState.olApptNotRecurring; } }
        public bool IsRecurring { get { return Fields.TryGetValue("IsRecurring", out object v) && (bool)v; } set { S(value); } }
        public bool FInvited { get { return MeetingStatus != OlMeetingStatus.olNonMeeting && Recipients.Count > 0 && Fields.ContainsKey("Sent"); } }
        public AddressEntry GetOrganizer() { return AddressEntry.ForSmtp(Session, null, Organizer); }

        /// <summary>Sends the meeting to its attendees: afterwards it counts as an invitation sent.</summary>
        public void Send() { Fields["Sent"] = true; Save(); }
    }

    public class TaskItem : OutlookItem { public TaskItem() : base("IPM.Task") { } }
    public class TaskRequestItem : OutlookItem { public TaskRequestItem() : base("IPM.TaskRequest") { } }
    public class TaskRequestAcceptItem : OutlookItem { public TaskRequestAcceptItem() : base("IPM.TaskRequest.Accept") { } }
    public class TaskRequestDeclineItem : OutlookItem { public TaskRequestDeclineItem() : base("IPM.TaskRequest.Decline") { } }
    public class TaskRequestUpdateItem : OutlookItem { public TaskRequestUpdateItem() : base("IPM.TaskRequest.Update") { } }

    public class Items : IEnumerable
    {
        private readonly Folder folder;
        internal readonly List<OutlookItem> List;
        private int findPosition;
        private Func<OutlookItem, bool> findFilter;

        internal Items(Folder folder, List<OutlookItem> list) { this.folder = folder; List = list; }

        public event ItemsEvents_ItemAddEventHandler ItemAdd;
        public event ItemsEvents_ItemChangeEventHandler ItemChange;
        public event ItemsEvents_ItemRemoveEventHandler ItemRemove;

        public int Count { get { return List.Count; } }
        public object this[object Index] { get { return List[(int)Index - 1]; } }

        public object Add(object Type)
        {
            // Only OlItemType values are accepted: a message-class string, which Outlook also
            // takes, fails this cast. Every type other than contact and appointment gives a
            // MailItem, and the new item joins the folder's list only when it is saved.
            switch ((OlItemType)Type)
            {
                case OlItemType.olContactItem: return new ContactItem { Folder = folder };
                case OlItemType.olAppointmentItem: return new AppointmentItem { Folder = folder };
                default: return new MailItem { Folder = folder };
            }
        }

        public Items Restrict(string Filter)
        {
            var test = ItemFilter.Parse(Filter);
            return new Items(folder, List.Where(test).ToList());
        }

        public object Find(string Filter)
        {
            findFilter = ItemFilter.Parse(Filter);
            findPosition = 0;
            return FindNext();
        }

        public object FindNext()
        {
            while (findFilter != null && findPosition < List.Count)
            {
                OutlookItem item = List[findPosition++];
                if (findFilter(item)) return item;
            }
            return null;
        }

        public IEnumerator GetEnumerator() { return List.ToList().GetEnumerator(); }

        /// <summary>Puts back an item kept from an earlier run, as it was: no event, same entry id.</summary>
        public void Restore(OutlookItem item)
        {
            item.Folder = folder;
            List.Add(item);
            OutlookItem.Reserve(item.EntryID);
        }

        internal void Changed(OutlookItem item)
        {
            if (List.Contains(item)) ItemChange?.Invoke(item);
            else
            {
                List.Add(item);
                ItemAdd?.Invoke(item);
            }
        }

        internal void Remove(OutlookItem item)
        {
            if (List.Remove(item)) ItemRemove?.Invoke();
        }
    }

    public class MAPIFolder
    {
        internal MAPIFolder() { }
        public virtual string Name { get; protected set; }
        public virtual string EntryID { get; protected set; }
        public virtual Items Items { get; protected set; }
        public virtual Folders Folders { get; protected set; }
        public virtual OlItemType DefaultItemType { get; protected set; }
        public virtual string DefaultMessageClass { get { return DefaultItemType == OlItemType.olContactItem ? "IPM.Contact" : DefaultItemType == OlItemType.olAppointmentItem ? "IPM.Appointment" : "IPM.Note"; } }
        public virtual string FolderPath { get; protected set; }
        public virtual string AddressBookName { get { return DefaultItemType == OlItemType.olContactItem ? Name : ""; } }
        public virtual NameSpace Session { get; protected set; }
        /// <summary>
        /// A null Filter throws here, where Outlook takes a missing filter as all items, so pass an
        /// empty string for every item; TableContents is ignored, so hidden items are never listed.
        /// </summary>
        public virtual Table GetTable(object Filter, object TableContents) { return new Table(Items.Restrict((string)Filter).List); }
    }

    public class Folder : MAPIFolder
    {
        private static int lastId;

        internal Folder(NameSpace session, Folder parent, string name, OlItemType itemType)
        {
            Session = session;
            ParentFolder = parent;
            Name = name;
            DefaultItemType = itemType;
            EntryID = "F0000000" + System.Threading.Interlocked.Increment(ref lastId).ToString("X8");
            FolderPath = (parent == null ? "\\" : parent.FolderPath + "\\") + name;
            Items = new Items(this, new List<OutlookItem>());
            Folders = new Folders(this);
        }

        public event MAPIFolderEvents_12_BeforeFolderMoveEventHandler BeforeFolderMove;
        public event MAPIFolderEvents_12_BeforeItemMoveEventHandler BeforeItemMove;

        public Folder ParentFolder { get; private set; }
        internal Store Store { get { return Session.Stores.Cast<Store>().FirstOrDefault(s => Descends(s.Root)); } }

        private bool Descends(Folder root) { return this == root || (ParentFolder != null && ParentFolder.Descends(root)); }

        internal IEnumerable<Folder> Descendants()
        {
            yield return this;
            foreach (Folder child in Folders.List)
                foreach (Folder f in child.Descendants()) yield return f;
        }

        /// <summary>Deletes the folder as the mail program does: a move to Deleted Items, announced first.</summary>
        public void Delete()
        {
            // The Folders collections here have no FolderRemove event, and the folder is put into
            // Deleted Items without FolderAdd, so only BeforeFolderMove announces the move.
            var deleted = (Folder)Store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            bool cancel = false;
            BeforeFolderMove?.Invoke(deleted, ref cancel);
            if (cancel) return;
            ParentFolder.Folders.Remove(this);
            ParentFolder = deleted;
            deleted.Folders.List.Add(this);
        }

        /// <summary>Moves an item of this folder to another one (none: deletes it for good), announced first.</summary>
        public void MoveItem(OutlookItem item, Folder target)
        {
            // A move here keeps the same item object and EntryID and is made through the folder
            // rather than the item's Move; in Outlook a moved item can come back as a new object
            // with a new EntryID.
            bool cancel = false;
            BeforeItemMove?.Invoke(item, target, ref cancel);
            if (cancel) return;
            Items.Remove(item);
            item.Folder = target;
            target?.Items.Changed(item);
        }

        public override string ToString() { return FolderPath; }
    }

    public class Folders : IEnumerable
    {
        private readonly Folder owner;
        internal readonly List<Folder> List = new List<Folder>();
        internal Folders(Folder owner) { this.owner = owner; }

        public event FoldersEvents_FolderAddEventHandler FolderAdd;

        public int Count { get { return List.Count; } }
        /// <summary>
        /// A name that no child folder has gives null here, where Outlook throws.
        /// </summary>
        public MAPIFolder this[object Index] { get { return Index is int i ? List[i - 1] : List.Find(f => f.Name == (string)Index); } }

        public MAPIFolder Add(string Name, object Type = null)
        {
            OlItemType itemType = Type is OlDefaultFolders d
                ? (d == OlDefaultFolders.olFolderContacts ? OlItemType.olContactItem : d == OlDefaultFolders.olFolderCalendar ? OlItemType.olAppointmentItem : OlItemType.olMailItem)
                : Type is OlItemType t ? t : owner.DefaultItemType;
            // Sibling folders with the same name are allowed here, where Outlook refuses to create
            // a folder whose name a sibling already has.
            var folder = new Folder(owner.Session, owner, Name, itemType);
            List.Add(folder);
            FolderAdd?.Invoke(folder);
            return folder;
        }

        internal void Remove(Folder folder)
        {
            List.Remove(folder);
        }

        public IEnumerator GetEnumerator() { return List.ToList().GetEnumerator(); }
    }

    public class Column
    {
        internal Column(string name) { Name = name; }
        public string Name { get; }
    }

    public class Columns
    {
        private static readonly string[] Known = typeof(ContactItem).GetProperties().Select(p => p.Name).ToArray();
        internal readonly List<string> Names = new List<string>
        {
            "EntryID", "Subject", "CreationTime", "LastModificationTime", "MessageClass", "FirstName", "LastName", "CompanyName"
        };

        public Column Add(string Name)
        {
            if (OutlookItem.SchemaField(Name) == null && !Known.Contains(Name, StringComparer.OrdinalIgnoreCase) && !Name.StartsWith("http://schemas.microsoft.com/mapi/proptag/", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The property \"" + Name + "\" is unknown.");
            Names.Add(Name);
            return new Column(Name);
        }
    }

    /// <summary>A table of rows over the items that matched the filter, with the columns asked for.</summary>
    public class Table
    {
        private readonly List<OutlookItem> items;
        private int position;
        internal Table(List<OutlookItem> items) { this.items = items; }

        public Columns Columns { get; } = new Columns();
        public bool EndOfTable { get { return position >= items.Count; } }
        public int GetRowCount() { return items.Count; }
        public Row GetNextRow() { return EndOfTable ? null : new Row(this, items[position++]); }

        internal object Value(OutlookItem item, object index)
        {
            string name = index is int i ? Columns.Names[i - 1] : (string)index;
            string field = OutlookItem.SchemaField(name) ?? name;
            return item.ReadField(field);
        }
    }

    public class Row
    {
        private readonly Table table;
        private readonly OutlookItem item;
        internal Row(Table table, OutlookItem item) { this.table = table; this.item = item; }
        public dynamic this[object Index] { get { return table.Value(item, Index); } }
        public string BinaryToString(object Index) { return new PropertyAccessor(null).BinaryToString(table.Value(item, Index)); }
    }

    public class Selection : IEnumerable
    {
        private readonly List<object> list;
        public Selection(IEnumerable<object> items) { list = items.ToList(); }
        public int Count { get { return list.Count; } }
        public object this[object Index] { get { return list[(int)Index - 1]; } }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public class Explorer : ExplorerEvents_10_Event
    {
        private ExplorerEvents_10_CloseEventHandler close;

        public Explorer(MAPIFolder folder)
        {
            CurrentFolder = folder;
            Selection = new Selection(new object[0]);
            CommandBars = new CommandBars(new CommandBar("Ribbon", 150));
        }

        public MAPIFolder CurrentFolder { get; private set; }
        public Selection Selection { get; private set; }
        public CommandBars CommandBars { get; }

        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
        event ExplorerEvents_10_CloseEventHandler ExplorerEvents_10_Event.Close { add { close += value; } remove { close -= value; } }

        public void ShowFolder(MAPIFolder folder)
        {
            CurrentFolder = folder;
            Select(new object[0]);
        }

        public void Select(IEnumerable<object> items)
        {
            Selection = new Selection(items);
            SelectionChange?.Invoke();
        }

        /// <summary>
        /// Close only raises the event here: the explorer stays in Explorers until Explorers.Remove
        /// is called, where closing in Outlook also shuts the window.
        /// </summary>
        public void Close() { close?.Invoke(); }
    }

    public class Explorers : IEnumerable
    {
        private readonly List<Explorer> list = new List<Explorer>();
        public event ExplorersEvents_NewExplorerEventHandler NewExplorer;
        public int Count { get { return list.Count; } }
        internal Explorer Active { get { return list.LastOrDefault(); } }

        public Explorer Add(MAPIFolder folder)
        {
            var explorer = new Explorer(folder);
            list.Add(explorer);
            NewExplorer?.Invoke(explorer);
            return explorer;
        }

        public void Remove(Explorer explorer) { list.Remove(explorer); }
        public IEnumerator GetEnumerator() { return list.ToList().GetEnumerator(); }
    }

    public class Inspector : InspectorEvents_10_Event
    {
        private InspectorEvents_10_ActivateEventHandler activate;
        private InspectorEvents_10_CloseEventHandler close;

        internal Inspector(object item)
        {
            CurrentItem = item;
            CommandBars = new CommandBars(new CommandBar("Ribbon", 150));
        }

        public object CurrentItem { get; }
        public CommandBars CommandBars { get; }

        public event InspectorEvents_10_DeactivateEventHandler Deactivate;
        public event InspectorEvents_10_PageChangeEventHandler PageChange;
        event InspectorEvents_10_ActivateEventHandler InspectorEvents_10_Event.Activate { add { activate += value; } remove { activate -= value; } }
        event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close { add { close += value; } remove { close -= value; } }

        public void Activate() { activate?.Invoke(); }

        /// <summary>
        /// SaveMode is ignored and nothing is saved or discarded; this only raises Close, and it is
        /// Inspectors.Close that takes the inspector out of the list.
        /// </summary>
        public void Close(object SaveMode = null) { close?.Invoke(); }
    }

    public class Inspectors : IEnumerable
    {
        private readonly List<Inspector> list = new List<Inspector>();
        public event InspectorsEvents_NewInspectorEventHandler NewInspector;
        public int Count { get { return list.Count; } }
        internal Inspector Active { get; set; }

        /// <summary>Shows the item: in its inspector when one is open, else in a new one.</summary>
        public Inspector Open(object item)
        {
            Inspector open = list.Find(i => i.CurrentItem == item);
            if (open != null)
            {
                Active = open;
                open.Activate();
                return open;
            }
            var inspector = new Inspector(item);
            list.Add(inspector);
            NewInspector?.Invoke(inspector);
            Active = inspector;
            inspector.Activate();
            return inspector;
        }

        public void Close(Inspector inspector)
        {
            inspector.Close();
            list.Remove(inspector);
            if (Active == inspector) Active = list.LastOrDefault();
        }

        public IEnumerator GetEnumerator() { return list.ToList().GetEnumerator(); }
    }

    public interface PropertyPage
    {
        void GetPageInfo(ref string HelpFile, ref int HelpContext);
        bool Dirty { get; }
        void Apply();
    }

    public interface PropertyPageSite
    {
        void OnStatusChange();
    }

    public class PropertyPages : IEnumerable
    {
        public readonly List<KeyValuePair<string, object>> Pages = new List<KeyValuePair<string, object>>();
        public int Count { get { return Pages.Count; } }
        public void Add(object Page, string Title) { Pages.Add(new KeyValuePair<string, object>(Title, Page)); }
        public IEnumerator GetEnumerator() { return Pages.Select(p => p.Value).GetEnumerator(); }
    }
}
