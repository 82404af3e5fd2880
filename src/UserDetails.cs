/*
 * Plain data holder for one user's details: identifiers, names, a login address, work and personal
 * e-mail addresses, several phone numbers, roster, favorite and current-user flags, and a status
 * string. Every property is a public auto-property with no checks, so unset strings stay null and
 * unset flags stay false.
 */
using System.Runtime.CompilerServices;

namespace OutlookAddIn2010 {
    public class UserDetails
    {

        /***************************/
        public string Id { get; set; }
        public string DbId { get; set; }
        public string DisplayName { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string LoginEmail { get; set; }
        public string EmailPro { get; set; }
        public string EmailPerso { get; set; }
        public string PhonePbx { get; set; }
        public string PhonePro { get; set; }
        public string PhoneProCan { get; set; }
        public string MobilePro { get; set; }
        public string MobileProCan { get; set; }
        public string PhonePerso { get; set; }
        public string PhonePersoCan { get; set; }
        public string MobilePerso { get; set; }
        public string MobilePersoCan { get; set; }
        public string PhoneInternalNumber { get; set; }
        public bool Roster { get; set; }
        public bool Favorite { get; set; }
        public bool CurrentUser { get; set; }
        public string Status { get; set; }



    }

}
