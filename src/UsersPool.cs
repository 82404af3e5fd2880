/*
 * Keeps an in-memory pool of user records keyed by id, plus an index from lowercase email address
 * to user id, and answers questions about a given address against them. UpdateUserDetails is the
 * write path: it replaces any record with the same id, removes that record's old addresses from
 * the index, stores the new record, indexes its login, pro and perso emails, and remembers the id
 * flagged as current user. Lookups resolve email to id to record, and the permission methods
 * derive their flags from the record's status string. When ThisAddIn.userStatus.UserRestriction is
 * false, IsEmailKnown, GetWebRtcPermissions and GetUserInfos skip the pool and answer
 * permissively.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutlookAddIn2010
{
  public class UsersPool
  {
    /// <summary>
    /// One logger for the class, named after the declaring type found through reflection.
    /// </summary>
    private static readonly log4net.ILog log =
    log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);


    //Dictionary to list user by their UUID
    private Dictionary<string, UserDetails> usersList = new Dictionary<string, UserDetails>();
    //Dictionary to list the mails addresses vs user's UUID
    private Dictionary<string, string> usersEmailList = new Dictionary<string, string>();
    /// <summary>
    /// Id of the last record stored with CurrentUser set; it stays empty until such a record
    /// arrives, which makes the id comparison in IsEmailInvolvedMyself fall through to false.
    /// </summary>
    private string currentUserId = "";
    public UsersPool()
    {
    }

    /********************** Test if the email belongs to the current user ********************************/
    public bool IsEmailInvolvedMyself(string email)
    {
      if (!string.IsNullOrEmpty(email))
      {
        email = email.ToLower();
        // Email is one of user's email
        if (email.Equals(ThisAddIn.userEmailAddress, StringComparison.InvariantCultureIgnoreCase))
          return true;

        // Same user's id
        var userId = GetUserIDBasedOnEmail(email);
        // Both ids must be non-empty: an unindexed address yields null, and before any current
        // user is stored currentUserId is empty, so either case returns false.
        if (!string.IsNullOrEmpty(currentUserId) && !string.IsNullOrEmpty(userId))
          return currentUserId.Equals(userId, StringComparison.InvariantCultureIgnoreCase);
      }

      return false;
    }

    /********************** Update/add user in the pool ***********************/
    public bool UpdateUserDetails(UserDetails userDetails)
    {
      // Returns true only when the id was new to the pool; replacing a record, passing the stored
      // record again, or passing an empty id all return false.
      var userId = userDetails.Id;
      var returnValue = false;

      // A null or empty id leaves both maps untouched.
      if (!string.IsNullOrEmpty(userId))
      {
        UserDetails oldUserDetail;
        // Order matters on replacement: the old record's addresses are removed from the index
        // while that record is still at hand, then the id is removed so the Add below does not
        // throw on a duplicate key.
        if (usersList.TryGetValue(userId, out oldUserDetail))
        {
          returnValue = false;
          // If they are identical => nothing to update
          if (oldUserDetail == userDetails)
            return returnValue;

          // Remove old emails in the emails dictionary
          RemoveEmailsBasedOnUserDetails(oldUserDetail);
          // Remove user from the dictionary so that a new one could be created
          usersList.Remove(userId);
        }
        else returnValue = true;

        // Add new user details
        usersList.Add(userId, userDetails);

        // Set the current user id in order to detect internal emails
        if (userDetails.CurrentUser)
          currentUserId = userId;

        // Add new emails of the user in the dictionary
        AddEmailsBasedOnUserDetails(userDetails);
      }

      return returnValue;
    }

    /********************** Test is the email is one of the userdetails mails *************************/
    public bool IsUserIdRelatedToEmail(UserDetails userDetails, string email)
    {
      try
      {
        return ((!string.IsNullOrEmpty(userDetails.LoginEmail) && userDetails.LoginEmail.Equals(email, StringComparison.InvariantCultureIgnoreCase)) ||
          (!string.IsNullOrEmpty(userDetails.EmailPerso) && userDetails.EmailPerso.Equals(email, StringComparison.InvariantCultureIgnoreCase)) ||
          (!string.IsNullOrEmpty(userDetails.EmailPro) && userDetails.EmailPro.Equals(email, StringComparison.InvariantCultureIgnoreCase)));
      }
      catch (Exception exception)
      {
        // Any exception is logged and reported as no match.
        log.ErrorFormat("[IsUserIdRelatedToEmail] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(exception));
        return false;
      }
    }

    // Clear the pool
    public void Clear()
    {
      // Both maps are emptied together so that no address remains pointing at a removed id;
      // currentUserId is not reset here.
      usersList.Clear();
      usersEmailList.Clear();
      log.Debug("[Clear] - remove all UserDetails from the pool");
    }


    public bool IsEmailKnown(string email)
    {
      var returnValue = false;
      if (string.IsNullOrEmpty(email))
        return returnValue;

      // Without user restriction every non-empty address counts as known, and the index is not
      // consulted.
      if (!ThisAddIn.userStatus.UserRestriction)
      {
        log.Debug("[IsEmailKnown] - no user restriction");
        return true;
      }
      else
      {
        if (!string.IsNullOrEmpty(email))
        {
          email = email.ToLower();
          returnValue = usersEmailList.ContainsKey(email);
        }
      }
      log.DebugFormat("[IsEmailKnown] - email:[{0}] - known:[{1}]", ToolboxUtil.LogEmail(email), returnValue);
      return returnValue;
    }

    /******************** Test if the current user are allowed to make webrtc a/v call or sharing with the given email ****************/
    public void GetWebRtcPermissions(string email, ref bool audioVideoCallAllowed, ref bool sharingAllowed)
    {
      // Both flags are reset first, so an empty email, an unindexed address or a missing record
      // all leave them false.
      audioVideoCallAllowed = sharingAllowed = false;

      if (string.IsNullOrEmpty(email))
        return;

      if (!ThisAddIn.userStatus.UserRestriction)
      {
        // Unrestricted mode grants both flags without any lookup and returns before the closing
        // debug log.
        audioVideoCallAllowed = sharingAllowed = true;
        log.Debug("[GetWebRtcPermissions] - no user restriction");
        return;
      }
      else
      {
        var userId = GetUserIDBasedOnEmail(email);
        if (!string.IsNullOrEmpty(userId))
        {
          var userDetails = GetUserDetailsBasedOnId(userId);
          if (userDetails != null)
          {
            audioVideoCallAllowed = WebRtcAudioAndVideoAllowed(userDetails.Status);
            sharingAllowed = SharingAllowed(userDetails.Status);
          }
        }
      }
      log.DebugFormat("[GetWebRtcPermissions]  - email:[{0}] - audio/video:[{1}] - sharing:[{2}]", ToolboxUtil.LogEmail(email), audioVideoCallAllowed, sharingAllowed);
    }

    // This function returns the different types of phone numbers knwown for a given email
    public List<ThisAddIn.Phone> GetUserInfos(string email, ref bool audioVideoCallAllowed, ref bool sharingAllowed)
    {
      List<ThisAddIn.Phone> phoneList = new List<ThisAddIn.Phone>();
      // Same flag rules as GetWebRtcPermissions; the phone list stays empty unless a record is
      // found.
      audioVideoCallAllowed = sharingAllowed = false;
      if (string.IsNullOrEmpty(email))
        return phoneList;

      if (!ThisAddIn.userStatus.UserRestriction)
      {
        // Unrestricted mode grants both flags but returns an empty phone list, since no record is
        // looked up.
        audioVideoCallAllowed = sharingAllowed = true;
        log.Debug("[GetWebRtcPermissions] - no user restriction");
        return phoneList;
      }
      else
      {
        var userId = GetUserIDBasedOnEmail(email);
        if (!string.IsNullOrEmpty(userId))
        {
          var userDetails = GetUserDetailsBasedOnId(userId);
          if (userDetails != null)
          {
            audioVideoCallAllowed = WebRtcAudioAndVideoAllowed(userDetails.Status);
            sharingAllowed = SharingAllowed(userDetails.Status);
            // Phones come from the same record that set the flags, so the list and the permissions
            // always describe one user.
            phoneList = BuildPhoneList(userDetails);
          }
        }
      }
      log.DebugFormat("[GetUserInfos]  - email:[{0}] - audio/video:[{1}] - sharing:[{2}] - phoneListCount:[{3}]",
        ToolboxUtil.LogEmail(email), audioVideoCallAllowed, sharingAllowed, phoneList.Count);

      return phoneList;
    }

    private List<ThisAddIn.Phone> BuildPhoneList(UserDetails userDetails)
    {
      log.DebugFormat("[BuildPhoneList] DisplayName:[{0}]", ToolboxUtil.LogFirstAndLastCharacter(userDetails.DisplayName));

      // Each category gives at most one number, the Can field taking precedence over the plain
      // one: PhoneProCan "A" with PhonePro "B" gives a single BusinessPhone "A". Pro and perso
      // mobiles are separate categories both tagged MobilePhone, so the list holds up to five
      // entries, in the order business, home, mobile pro, mobile perso, internal.
      List<ThisAddIn.Phone> phoneList = new List<ThisAddIn.Phone>();
      if (!string.IsNullOrEmpty(userDetails.PhoneProCan))
      {
        phoneList.Add(new ThisAddIn.Phone(userDetails.PhoneProCan, ThisAddIn.DeviceType.BusinessPhone));
        log.DebugFormat("[BuildPhoneList] PhoneProCan:[{0}]", ToolboxUtil.LogPhoneNumber(userDetails.PhoneProCan));
      }
      else if (!string.IsNullOrEmpty(userDetails.PhonePro))
      {
        phoneList.Add(new ThisAddIn.Phone(userDetails.PhonePro, ThisAddIn.DeviceType.BusinessPhone));
        log.DebugFormat("[BuildPhoneList] PhonePro:[{0}]", ToolboxUtil.LogPhoneNumber(userDetails.PhonePro));
      }
      if (!string.IsNullOrEmpty(userDetails.PhonePersoCan))
      {
        phoneList.Add(new ThisAddIn.Phone(userDetails.PhonePersoCan, ThisAddIn.DeviceType.HomePhone));
        log.DebugFormat("[BuildPhoneList] PhonePersoCan:[{0}]", ToolboxUtil.LogPhoneNumber(userDetails.PhonePersoCan));
      }
      else if (!string.IsNullOrEmpty(userDetails.PhonePerso))
      {
        phoneList.Add(new ThisAddIn.Phone(userDetails.PhonePerso, ThisAddIn.DeviceType.HomePhone));
        log.DebugFormat("[BuildPhoneList] PhonePerso:[{0}]", ToolboxUtil.LogPhoneNumber(userDetails.PhonePerso));
      }
      if (!string.IsNullOrEmpty(userDetails.MobileProCan))
      {
        phoneList.Add(new ThisAddIn.Phone(userDetails.MobileProCan, ThisAddIn.DeviceType.MobilePhone));
        log.DebugFormat("[BuildPhoneList] MobileProCan:[{0}]", ToolboxUtil.LogPhoneNumber(userDetails.MobileProCan));
      }
      else if (!string.IsNullOrEmpty(userDetails.MobilePro))
      {
        phoneList.Add(new ThisAddIn.Phone(userDetails.MobilePro, ThisAddIn.DeviceType.MobilePhone));
        log.DebugFormat("[BuildPhoneList] MobilePro:[{0}]", ToolboxUtil.LogPhoneNumber(userDetails.MobilePro));
      }
      if (!string.IsNullOrEmpty(userDetails.MobilePersoCan))
      {
        phoneList.Add(new ThisAddIn.Phone(userDetails.MobilePersoCan, ThisAddIn.DeviceType.MobilePhone));
        log.DebugFormat("[BuildPhoneList] MobilePersoCan:[{0}]", ToolboxUtil.LogPhoneNumber(userDetails.MobilePersoCan));
      }
      else if (!string.IsNullOrEmpty(userDetails.MobilePerso))
      {
        phoneList.Add(new ThisAddIn.Phone(userDetails.MobilePerso, ThisAddIn.DeviceType.MobilePhone));
        log.DebugFormat("[BuildPhoneList] MobilePerso:[{0}]", ToolboxUtil.LogPhoneNumber(userDetails.MobilePerso));
      }
      // The internal number has no alternative field and is added whenever it is non-empty.
      if (!string.IsNullOrEmpty(userDetails.PhoneInternalNumber))
      {
        phoneList.Add(new ThisAddIn.Phone(userDetails.PhoneInternalNumber, ThisAddIn.DeviceType.InternalPhone));
        log.DebugFormat("[BuildPhoneList] PhoneInternalNumber:[{0}]", ToolboxUtil.LogPhoneNumber(userDetails.PhoneInternalNumber));
      }
      return phoneList;
    }


    public int Count()
    {
      return usersList.Count();
    }


    public UserDetails GetUserDetailsBasedOnId(string id)
    {
      UserDetails userDetails;
      // The emptiness check runs first because Dictionary.TryGetValue throws on a null key; a
      // null, empty or unknown id gives null.
      if (!string.IsNullOrEmpty(id) && usersList.TryGetValue(id, out userDetails))
        return userDetails;

      return null;
    }
    /********************** Private functions ********************************/

    // Allow A/V call for the user with a compatible status
    private bool WebRtcAudioAndVideoAllowed(string status)
    {
      // Lowercasing makes the test case-insensitive: any status starting with "online", such as
      // "Online-Busy", or exactly "away" qualifies, while "Away-Long" does not.
      var s = status.ToLower();
      return s.StartsWith("online") || s == "away";
    }

    // Sharing allowed for the user with a compatible status
    private bool SharingAllowed(string status)
    {
      // Same rule as WebRtcAudioAndVideoAllowed, so both permissions always agree for a given
      // status.
      var s = status.ToLower();
      return s.StartsWith("online") || s == "away";
    }

    // Return the ID of the user based on its email or null if email not found
    private string GetUserIDBasedOnEmail(string email)
    {
      // Lowercases before the lookup so callers may pass any casing; an empty or unindexed address
      // returns null.
      if (!string.IsNullOrEmpty(email))
      {
        email = email.ToLower();
        string id;
        if (usersEmailList.TryGetValue(email, out id))
          return id;
      }

      return null;
    }

    private void AddEmailsBasedOnUserDetails(UserDetails userDetails)
    {
      var userId = userDetails.Id;
      // A record without an id adds no addresses.
      if (!string.IsNullOrEmpty(userId))
      {
        // Add emails in the list
        AddEmailToList(userDetails.LoginEmail, userId);
        AddEmailToList(userDetails.EmailPro, userId);
        AddEmailToList(userDetails.EmailPerso, userId);
      }
    }

    private void AddEmailToList(string email, string id)
    {
      if (!string.IsNullOrEmpty(email))
      {
        email = email.ToLower();
        if (!usersEmailList.ContainsKey(email))
          usersEmailList.Add(email, id);
      }
    }

    private void RemoveEmailsBasedOnUserDetails(UserDetails userDetails)
    {
      // Remove emails from the list
      RemoveEmailFromList(userDetails.LoginEmail, userDetails.Id);
      RemoveEmailFromList(userDetails.EmailPro, userDetails.Id);
      RemoveEmailFromList(userDetails.EmailPerso, userDetails.Id);
    }

    private void RemoveEmailFromList(string email, string id)
    {
      if (!string.IsNullOrEmpty(email))
      {
        email = email.ToLower();
        // Removes the address only while it maps to this user, so an address that another user
        // added first stays his.
        string mappedId;
        if (usersEmailList.TryGetValue(email, out mappedId) && mappedId == id)
          usersEmailList.Remove(email);
      }
    }
  }//End class UsersPool
}
