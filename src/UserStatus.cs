/*
 * Holds one user's permission flags, current call states and the list of mail domains they may
 * reach. AddDomains loads the list from a semicolon-separated string, GetDomains formats it for
 * display, and IsInDomain checks an address's domain against it unless DomainRestriction is off.
 * Both restriction flags start true, and the constructor clears the permissions and starts with an
 * empty domain list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace OutlookAddIn2010
{
    public class UserStatus
    {
        static readonly ILog log = LogManager.GetLogger(typeof(UserStatus));

        private bool pabxCall;
        private bool call;
        private bool videoCall;
        private bool im;
        private bool hangup;
        private bool createBubble;
        /// <summary>
        /// Never null after construction; AddDomains replaces the list rather than appending to it.
        /// </summary>
        private List<String> domains;
        private bool inAudioWebRTCCall;
        private bool inVideoWebRTCCall;
        private bool inPabxCall;
        private bool inConferenceWebRTCCall;

        private bool domainRestriction = true;
        private bool userRestriction = true;

        public UserStatus()
        {
            ResetPermission();
            ResetDomains();
        }

        /// <summary>
        /// Keeps domains non-null, which GetDomains and IsInDomain rely on.
        /// </summary>
        public void ResetDomains()
        {
            if (domains == null)
            {
                domains = new List<string>();
            }
            else
            {
                domains.Clear();
            }
        }

        /// <summary>
        /// Replaces the whole list with the distinct parts of str split on ';', so
        /// "a.com;b.com;a.com" gives a.com and b.com. Duplicates are removed with case-sensitive
        /// comparison, and empty parts are kept. A null or empty str leaves the list unchanged.
        /// </summary>
        public void AddDomains(String str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                domains = new List<String>(str.Split(';')).Distinct().ToList();
            }
        }

        /// <summary>
        /// Joins with a comma and a space, for example "a.com, b.com"; an empty list gives an empty
        /// string.
        /// </summary>
        public String GetDomains()
        {
            if (domains.Count > 0)
            {
                return string.Join(", ", domains.ToArray());
            }
            return "";
        }

        public Boolean IsInDomain(String smtpAddress)
        {
            Boolean bResult = false;

            if (!string.IsNullOrEmpty(smtpAddress))
            {
                if (!domainRestriction)
                {
                    return true;
                }

                int iIndex = smtpAddress.IndexOf('@');

                if (iIndex > 0)
                {
                    if (iIndex + 1 < smtpAddress.Length)
                    {
                        String domainName = smtpAddress.Substring(iIndex + 1);

                        foreach (String domain in domains)
                        {
                            if (domain.Equals(domainName, StringComparison.InvariantCultureIgnoreCase) == true)
                            {
                                bResult = true;
                                break;
                            }
                        }

                        log.DebugFormat("[IsInDomain] - smtpAddress:[{0}] - domain:[{1}]",
                                        ToolboxUtil.LogEmail(smtpAddress),
                                        domainName);
                    }
                }
            }

            log.DebugFormat("[IsInDomain] - result:[{0}]", bResult);
            return bResult;
        }

        /// <summary>
        /// Clears only Call, VideoCall, Im and Hangup. PabxCall, CreateBubble, the restriction
        /// flags and the call states keep their values.
        /// </summary>
        public void ResetPermission()
        {
            call = videoCall = im = hangup = false;
        }

        public bool PabxCall
        {
            get { return pabxCall; }
            set { pabxCall = value; }
        }

        public bool Call
        {
            get { return call; }
            set { call = value; }
        }

        public bool VideoCall
        {
            get { return videoCall; }
            set { videoCall = value; }
        }

        public bool Im
        {
            get { return im; }
            set { im = value; }
        }

        public bool Hangup
        {
            get { return hangup; }
            set { hangup = value; }
        }

        public bool CreateBubble
        {
            get { return createBubble; }
            set { createBubble = value; }
        }

        public bool DomainRestriction
        {
            get { return domainRestriction; }
            set { domainRestriction = value; }
        }

        public bool UserRestriction
        {
            get { return userRestriction; }
            set { userRestriction = value; }
        }

        public bool InAudioWebRTCCall
        {
            get { return inAudioWebRTCCall; }
            set { inAudioWebRTCCall = value; }
        }

        public bool InVideoWebRTCCall
        {
            get { return inVideoWebRTCCall; }
            set { inVideoWebRTCCall = value; }
        }

        /// <summary>
        /// Backed by the inPabxCall field.
        /// </summary>
        public bool InAudioCall
        {
            get { return inPabxCall; }
            set { inPabxCall = value; }
        }

        public bool InConferenceWebRTCCall
        {
            get { return inConferenceWebRTCCall; }
            set { inConferenceWebRTCCall = value; }
        }
    }
}
