using System.Collections.Generic;

namespace OutlookAddIn2010
{
	/// <summary>
	/// Specifies destination folders when contacts are exported to Outlook folder.
	/// </summary>
	public enum ContactMode
	{
		/// <summary>
		/// Personal contact only (personal contact folder).
		/// </summary>
		PERSONAL = 1,

		/// <summary>
		/// Business contact only (business contact folder).
		/// </summary>
		BUSINESS = 2,

		/// <summary>
		/// Both personal and business contact.
		/// </summary>
		BOTH = PERSONAL + BUSINESS,
	}

	/// <summary>
	/// Item: Creation of new contacts.
	/// </summary>
	/// <param name="contactsList">List of contacts.</param>
	public delegate void delegate_CreateContacts(List<Contact> contactsList);

	/// <summary>
	/// Item: Deleting existing contacts.
	/// </summary>
	/// <param name="contactsIDList">List of contact IDs.</param>
	public delegate void delegate_DeleteContacts(List<string> contactsIDList);

	/// <summary>
	/// Item: Update existing contacts.
	/// </summary>
	/// <param name="contactsList">List of contacts.</param>
	public delegate void delegate_UpdateContacts(List<Contact> contactsList);

	/// <summary>
	/// Execute: Clear all contacts in Outlook folders.
	/// </summary>
	public delegate void delegate_smClearOutlookContacts();


	/// <summary>
	/// Execute: Create new contacts.
	/// </summary>
	/// <param name="contactsList">List of contacts.</param>
	public delegate void delegate_smCreateContacts(List<Contact> contactsList);

	/// <summary>
	/// Execute: Delete existing contacts.
	/// </summary>
	/// <param name="contactsIDList">List of contact IDs.</param>
	public delegate void delegate_smDeleteContacts(List<string> contactsIDList);

	/// <summary>
	/// Execute: Get number of existing contacts.
	/// </summary>
	public delegate void delegate_smGetNumberOfOutlookContacts();

}
