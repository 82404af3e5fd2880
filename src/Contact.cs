namespace OutlookAddIn2010
{
    /// <summary>
    /// A mail program contact as it is sent to Rainbow (serialized with camel-case names).
    /// An empty ContactID marks an invalid contact.
    /// </summary>
    public class Contact
    {
        public string ContactID { get; set; }
        public ContactMode ContactMode { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get; set; }
        public string FileAs { get; set; }
        public string EmailAddress { get; set; }
        public string EmailAddress2 { get; set; }
        public string EmailAddress3 { get; set; }
        public string Photo { get; set; }
        public string AssistantPhone { get; set; }
        public string BusinessPhone { get; set; }
        public string BusinessPhone2 { get; set; }
        public string BusinessFax { get; set; }
        public string CallbackPhone { get; set; }
        public string CarPhone { get; set; }
        public string CompanyPhone { get; set; }
        public string HomePhone { get; set; }
        public string HomePhone2 { get; set; }
        public string HomeFax { get; set; }
        public string IsdnPhone { get; set; }
        public string MobilePhone { get; set; }
        public string OtherPhone { get; set; }
        public string OtherFax { get; set; }
        public string PagerPhone { get; set; }
        public string PrimaryPhone { get; set; }
        public string RadioPhone { get; set; }
        public string TelexPhone { get; set; }
        public string TtyPhone { get; set; }
        public string JobTitle { get; set; }
        public string CompanyName { get; set; }
        public string BusinessAddress { get; set; }
        public string HomeAddress { get; set; }
        public string OtherAddress { get; set; }
        public string ImAddress { get; set; }
        public string WebAddress { get; set; }
    }
}
