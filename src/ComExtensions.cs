using System.Runtime.InteropServices;

namespace OutlookAddIn2010
{
    public static class ComExtensions
    {
        /// <summary>
        /// Releases a COM reference. Null and non-COM objects are left alone, so it can be called in
        /// finally blocks on variables that were never assigned.
        /// </summary>
        public static void ReleaseComObject<T>(this T comObject) where T : class
        {
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                Marshal.ReleaseComObject(comObject);
            }
        }
    }
}
