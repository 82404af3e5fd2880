using System.Drawing;

namespace OutlookExtensions.Properties
{
    /// <summary>
    /// The add-in's images. The artwork is not in the project: each one is a blank placeholder of
    /// the size its name gives (16 pixels when it names none).
    /// </summary>
    internal static class Resources
    {
        private static Bitmap Blank(int size)
        {
            return new Bitmap(size, size);
        }

        internal static Bitmap imgConnect { get { return Blank(32); } }
        internal static Bitmap imgCall20 { get { return Blank(20); } }
        internal static Bitmap imgPhoneHome20 { get { return Blank(20); } }
        internal static Bitmap imgPhoneMobile20 { get { return Blank(20); } }
        internal static Bitmap imgPhoneOther20 { get { return Blank(20); } }
        internal static Bitmap imgHeadset20 { get { return Blank(20); } }
        internal static Bitmap imgHeadset { get { return Blank(32); } }
        internal static Bitmap imgVideoCall20 { get { return Blank(20); } }
        internal static Bitmap imgIM20 { get { return Blank(20); } }
        internal static Bitmap imgSharing20 { get { return Blank(20); } }
        internal static Bitmap imgHangUp { get { return Blank(32); } }
        internal static Bitmap imgBubble20 { get { return Blank(20); } }
        internal static Bitmap imgBubbles32 { get { return Blank(32); } }
        internal static Bitmap logoRainbow57 { get { return Blank(57); } }
    }
}
