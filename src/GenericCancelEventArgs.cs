/*
 * Adds a settable Cancel flag, false by default, to event arguments that carry a typed value.
 */
namespace OutlookAddIn2010
{
    public class GenericCancelEventArgs<T> : GenericEventArgs<T>
	{
		public GenericCancelEventArgs(T value)
			: base(value)
		{
		}

		public bool Cancel
		{
			get;
			set;
		}
	}
}
