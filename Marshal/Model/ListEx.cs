using System.Collections.ObjectModel;

namespace Marshal.Model
{
	/// <summary>
	/// Raised when a model element changes, with the name of the change and the element.
	/// </summary>
	public delegate void UpdateFormHandler(string action, object sender);

	/// <summary>
	/// A list that raises ItemAdded when an item is added or inserted and ItemRemoved when one is
	/// removed.
	/// </summary>
	public class ListEx<T> : Collection<T>
	{
		public event UpdateFormHandler ItemAdded;
		public event UpdateFormHandler ItemRemoved;

		protected override void InsertItem(int index, T item)
		{
			base.InsertItem(index, item);
			if (ItemAdded != null)
				ItemAdded("ListEx.ItemAdded", item);
		}

		protected override void RemoveItem(int index)
		{
			T old = this[index];
			base.RemoveItem(index);
			if (ItemRemoved != null)
				ItemRemoved("ListEx.ItemRemoved", old);
		}
	}
}
