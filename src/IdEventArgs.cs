/*
 * Event arguments carrying a single string identifier, fixed at construction and exposed read-only
 * through ID.
 */
using System;
using System.Runtime.CompilerServices;

namespace OutlookAddIn2010
{
    public class IdEventArgs : EventArgs
    {
        private string m_ID;
        public IdEventArgs(string ID)
        {
            m_ID = ID;
        }

        public string ID { get { return m_ID; } }


    }
}
