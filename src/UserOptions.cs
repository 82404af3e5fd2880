/*
 * Holds two user settings: whether to start automatically, and a phone number rule kept as a
 * string.
 */
using System.Runtime.CompilerServices;

namespace OutlookAddIn2010 {
    public class UserOptions {
        public UserOptions() {
        }

        public bool StartAutomatically { get; set; }
        public string PhoneNumberRule { get; set; }
    }
}
