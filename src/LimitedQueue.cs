using System.Collections.Generic;

namespace OutlookAddIn2010
{
    /// <summary>
    /// Limit Que class override Queue<T>
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class LimitedQueue<T> : Queue<T>
    {

        #region constructor

        /// <summary>
        /// Adds no behaviour over Queue&lt;T&gt;, so the queue is unbounded like the base class.
        /// </summary>
        public LimitedQueue()
        {
        }

        #endregion
    }
}
