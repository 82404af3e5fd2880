/*
 * Event arguments carrying one value of any type, set in the constructor and replaceable later.
 */
using System;
namespace OutlookAddIn2010
{
	public class GenericEventArgs<T>: EventArgs
	{
		public GenericEventArgs(T value)
		{
			Value = value;
		}


		public T Value
		{
			get;
			set;

		}

	}
}
